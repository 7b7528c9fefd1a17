/*
 * Declares one-way operations sent to a receiver: saving bytes to a path, and starting a
 * QuickBooks catalog import, export, purchase order import or estimate import.
 */
using TalraVan.Models;
using System.ServiceModel;

namespace TalraVan.DataContract
{
    public interface ICallbackContract
    {
        /// <summary>
        /// One-way: the sender does not wait for a reply and does not learn of a failure.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void SaveFile(byte[] file, string path);

        [OperationContract(IsOneWay = true)]
        void DoQuickBooksCatalogImport(QBCatalogImportRequest request);

        [OperationContract(IsOneWay = true)]
        void DoQuickBooksExport(QBExportRequest request);

        [OperationContract(IsOneWay = true)]
        void DoQuickBooksPOImport(QBPOImportRequest request);

        [OperationContract(IsOneWay = true)]
        void DoQuickBooksEstimateImport(QBEstimateImportRequest request);
    }
}

/*
 * Declares a factory that creates two disposable objects: a connector wrapper, made with no
 * arguments, and a data provider bound to a connection string. The wrapper instead takes a
 * connection string on each call, offering next-number lookups alongside transaction entity
 * creation. The provider checks for duplicate invoices, checks that vendors and GL codes exist,
 * attaches documents and reads PO data.
 */
using Connector;
using Connector.Interfaces;
using TalraVan.DataContract;
using System;
using System.Collections.Generic;

namespace ZenleMex.ImportExport
{
	public interface IGPConnectorWrapper : IDisposable
	{
		GP_NextVoucherResult GetPMNextVoucherNumber(string connectionString);
		GP_ProviderResult CreatePMTransactionEntity(string connectionString, GP_PMTransactionType transaction);
		GP_NextReceiptResult GetNextPOPReceiptNumber(string connectionString);
		GP_ProviderResult CreateMatchInvoiceTransactionEntity(string connectionString, GP_POPEnterMatchInvoiceType transaction);
	}
	public interface IeConnectDataProvider : IDisposable
	{
		string CheckInvoiceDuplication(GP_PMTransactionInsert pmTransaction, string dateFormat);
		/// <summary>
		/// CheckStatus has aliases, where Found equals Active and NotActive equals Inactive, so
		/// comparing a result against either name gives the same outcome.
		/// </summary>
		CheckStatus CheckVendorExists(string vendor);
		CheckStatus CheckGLCodeExists(string glcode);
		void AttachDocument(string docNumber, string fileName, byte[] fileData);
		GPPOInfo FindPOByNumber(string poNumber);
		List<GPPOLineItem> GetReceiptPOItems(string poNumber);
	}
	public interface IeConnectExporterFactory
	{
		IGPConnectorWrapper CreateGPConnector();
		IeConnectDataProvider CreateEConnectDataProvider(string connectionString);
	}
}

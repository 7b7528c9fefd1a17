/*
 * Converts the data-contract SAP connection settings into the connector's own settings type and
 * pairs them with a proxy from ConnectorFactory. The resulting wrapper sends every call to the
 * proxy's Connector with those same stored settings. Disposing the wrapper disposes the proxy, so
 * callers open it in a using block for each use.
 */
using Connector.Client;
using Connector.Interfaces;
using TalraVan.DataContract;
using System;

namespace ZenleMex.ImportExport
{
	public class DefaultSAPExporterFactory : ISAPExporterFactory
	{
		public ISAPProviderWrapper CreateSAPProvider(TalraVan.DataContract.SAPConnectionSettings settings)
		{
			// Fields are copied one by one, so a field added to either settings type reaches the
			// connector unset unless it is also mapped here.
			var sapSettings = new Connector.Interfaces.SAPConnectionSettings
			{
				UserLogin = settings.UserLogin,
				UserPassword = settings.UserPassword,
				ClientId = settings.ClientId,
				SystemId = settings.SystemId,
				Server = settings.Server,
				InstanceNo = settings.InstanceNo,
				CompanyCode = settings.CompanyCode
			};
			var proxy = ConnectorFactory.CreateProxy<ISAPProviderAsync>();
			return new SAPProviderWrapper(sapSettings, proxy);
		}
	}

	public class SAPProviderWrapper : ISAPProviderWrapper, IDisposable
	{
		private readonly Connector.Interfaces.SAPConnectionSettings settings;
		private readonly ConnectorProxy<ISAPProviderAsync> proxy;

		public SAPProviderWrapper(Connector.Interfaces.SAPConnectionSettings settings, ConnectorProxy<ISAPProviderAsync> proxy)
		{
			// Both arguments are checked here, so a null fails at construction rather than at the
			// first SAP call.
			this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
			this.proxy = proxy ?? throw new ArgumentNullException(nameof(proxy));
		}

		public SAP_PostInvoiceResult PostInvoice(SAPInvoice invoice, bool requestLogging)
		{
			return proxy.Connector.PostInvoice(settings, invoice, requestLogging);
		}

		public SAP_PurchaseOrderResult GetPurchaseOrder(string poNumber, bool matchMultipleGRDocs)
		{
			return proxy.Connector.GetPurchaseOrder(settings, poNumber, matchMultipleGRDocs);
		}

		public SAP_GoodsReceiptResult GetGoodsReceiptForPO(string poNumber)
		{
			return proxy.Connector.GetGoodsReceiptForPO(settings, poNumber);
		}

		public SAP_PaymentStatusResult GetPaymentStatus(string accountingDocNumber, string companyCode)
		{
			return proxy.Connector.GetPaymentStatus(settings, accountingDocNumber, companyCode);
		}

		public void Dispose()
		{
			// Ends the proxy passed to the constructor; the wrapper must not be used afterwards.
			proxy.Dispose();
		}
	}
}

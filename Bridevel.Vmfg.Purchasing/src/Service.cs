/*
 * Business document for a service record: a SERVICE row keyed by ID, with SERVICE_SITE,
 * SERVICE_BINARY and SERVICE_UNIT_CONV child rows. Browse, Load, Find, Exists and Save pass their
 * arguments to the base Invoke methods, which use ServiceDataDocument through
 * ServiceServicedComponent. The New...Row helpers add a row with its key columns set and return it
 * for the caller to complete.
 */
#region Using Directives
using System;
using System.IO;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Data;

#endregion

namespace Bridevel.Vmfg.Purchasing
{
	[Serializable]
	public class Service : BusinessDocument
	{
		#region Constructors
		public Service() : base()
		{
		}

		public Service(string databaseInstanceName) : base( databaseInstanceName )
		{
		}
		#endregion

		#region Component Properties

		public override Type DataObjectType
		{
			get
			{
				return typeof(ServiceDataDocument);
			}
		}

		public override Type ServicedComponentType
		{
			get
			{
				return typeof(ServiceServicedComponent);
			}
		}
		#endregion

		#region Methods
		/// <summary>
		/// Passes 0 for both startRecord and maxRecords to the same call the paging overload makes.
		/// </summary>
		public virtual DataSet Browse (string columnNames, string searchCondition, string sortColumns)
		{
			return InvokeBrowse( columnNames, searchCondition, sortColumns, 0, 0 );
		}

		public virtual DataSet Browse (string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
		{
			return InvokeBrowse( columnNames, searchCondition, sortColumns, startRecord, maxRecords );
		}

		public virtual void Load(string serviceID
			)
		{
			InvokeLoad(serviceID
			);
		}

		public virtual void Load(Stream stream
			, string serviceID
			)
		{
			base.InvokeLoad(stream
			, serviceID
			);
		}

		public virtual void Find(string serviceID
			)
		{
			InvokeFind(serviceID
			);
		}

		public virtual bool Exists(string serviceID
			)
		{
			return InvokeExists(serviceID
			);
		}

		public virtual void Save()
		{
			InvokeSave();
		}

		public virtual void Save(Stream stream)
		{
			InvokeSave(stream);
		}

		public virtual DataRow NewServiceRow(string serviceID
			)
		{
			DataRow dataRow = (DataRow)Tables["SERVICE"].NewRow();

			// The service's key column is ID here, while every child table refers to it as
			// SERVICE_ID.
			dataRow["ID"] = serviceID;
			Tables["SERVICE"].Rows.Add(dataRow);
			return dataRow;
		}

		public virtual DataRow NewServiceSiteRow(string serviceID
			, string siteID
			)
		{
			DataRow dataRow = (DataRow)Tables["SERVICE_SITE"].NewRow();

			dataRow["SERVICE_ID"] = serviceID;
			dataRow["SITE_ID"] = siteID;
			Tables["SERVICE_SITE"].Rows.Add(dataRow);
			return dataRow;
		}

		/// <summary>
		/// Each binary row is keyed by service and TYPE, as declared in ServiceDataDocument.
		/// </summary>
		public virtual DataRow NewServiceBinaryRow(string serviceID
			, string binaryType
			)
		{
			DataRow dataRow = (DataRow)Tables["SERVICE_BINARY"].NewRow();

			dataRow["SERVICE_ID"] = serviceID;
			dataRow["TYPE"] = binaryType;
			Tables["SERVICE_BINARY"].Rows.Add(dataRow);
			return dataRow;
		}

		/// <summary>
		/// A conversion row is keyed by both units, in from-then-to order, plus the service ID.
		/// </summary>
		public virtual DataRow NewServiceUnitConvRow(string serviceID
			, string fromUM
			, string toUM
			)
		{
			DataRow dataRow = (DataRow)Tables["SERVICE_UNIT_CONV"].NewRow();

			dataRow["SERVICE_ID"] = serviceID;
			dataRow["FROM_UM"] = fromUM;
			dataRow["TO_UM"] = toUM;
			Tables["SERVICE_UNIT_CONV"].Rows.Add(dataRow);
			return dataRow;
		}

		#endregion
	}
}

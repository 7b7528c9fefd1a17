/*
 * Reads and writes VMFG.PROJECT_INFO rows keyed by ID. ProjectInfo forwards Browse, Load, Find,
 * Exists and Save, including the stream forms, to the base Invoke methods, which work through
 * ProjectInfoDataDocument; NewProjectInfoRow appends a row with only ID set. The data document
 * checks each code column against its lookup table and sets defaults and allowed values on three
 * flag columns after each load. On save, it rejects new or modified rows that lack PROJECT_TYPE or
 * SITE_ID.
 */
using System;
using System.IO;

using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{
	// BUSINESS DOCUMENT

	[Serializable]
	public class ProjectInfo : BusinessDocument
	{
		// constructors

		public ProjectInfo() : base()
		{
		}

		public ProjectInfo(string databaseInstanceName) : base(databaseInstanceName)
		{
		}


		// virtuals

		public override Type DataObjectType
		{
			get
			{
				return typeof(ProjectInfoDataDocument);
			}
		}

		public override Type ServicedComponentType
		{
			get
			{
				return typeof(ProjectInfoServicedComponent);
			}
		}


		// business methods

		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
		{
			// Forwards with 0 for both startRecord and maxRecords.
			return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
		}

		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
		{
			return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
		}

		public virtual void Load()
		{
			InvokeLoad();
		}

		public virtual void Load(string id)
		{
			InvokeLoad(id);
		}

		public virtual void Load(Stream stream, string id)
		{
			InvokeLoad(stream, id);
		}

		public virtual void Find(string id)
		{
			InvokeFind(id);
		}

		public virtual bool Exists(string id)
		{
			return InvokeExists(id);
		}

		public virtual void Save()
		{
			InvokeSave();
		}

		public virtual void Save(Stream stream)
		{
			InvokeSave(stream);
		}

		/// <summary>
		/// Needs the PROJECT_INFO table to be present in this document's Tables. The row is added
		/// with just ID, so PROJECT_TYPE and SITE_ID must be set before Save, or
		/// FinalizeProjectInfo rejects it.
		/// </summary>
		public Bridevel.Data.DataRow NewProjectInfoRow(string id)
		{
			Bridevel.Data.DataRow newProjectInfoRow = (Bridevel.Data.DataRow)this.Tables["PROJECT_INFO"].NewRow();

			newProjectInfoRow["ID"] = id;

			this.Tables["PROJECT_INFO"].Rows.Add(newProjectInfoRow);

			return newProjectInfoRow;
		}

	}

	// SERVICED COMPONENT

	public class ProjectInfoServicedComponent : ServicedDocument
	{
		// virtual properties

		public override Type DataObjectType
		{
			get
			{
				return typeof(ProjectInfoDataDocument);
			}
		}


		// constructors

		public ProjectInfoServicedComponent() : base()
		{
		}
	}

	// DATA DOCUMENT

	public class ProjectInfoDataDocument : DataDocument
	{
		// constructors


		public ProjectInfoDataDocument() : base()
		{
			TableDefinition projectInfo;

			projectInfo = DeclareTable("VMFG", "PROJECT_INFO", "ID");

			{
				// This AddRelatedTable form takes the lookup schema and table, then the
				// PROJECT_INFO column, then the lookup column it must match. Here PROJECT_TYPE
				// must match PROJECT_TYPE.CODE, and a miss reports ProjectTypeNotFound.
				RelatedTableDefinition projectTypeTable = projectInfo.AddRelatedTable(null, "VMFG", "PROJECT_TYPE", "PROJECT_TYPE", "CODE");

				projectTypeTable.NotFoundErrorMessageName = "ProjectTypeNotFound";
			}

			{
				RelatedTableDefinition siteIdTable = projectInfo.AddRelatedTable(null, "VMFG", "SITE", "SITE_ID", "ID");

				siteIdTable.NotFoundErrorMessageName = "SiteNotFound";
			}

			{
				RelatedTableDefinition currencyIdTable = projectInfo.AddRelatedTable(null, "VMFG", "CURRENCY", "CURRENCY_ID", "ID");

				currencyIdTable.NotFoundErrorMessageName = "CurrencyNotFound";
			}

			{
				// FIXED_RATE_CO_ID is checked against CUSTOMER_ORDER.ID.
				RelatedTableDefinition customerOrderIdTable = projectInfo.AddRelatedTable(null, "VMFG", "CUSTOMER_ORDER", "FIXED_RATE_CO_ID", "ID");

				customerOrderIdTable.NotFoundErrorMessageName = "CustOrderNotFound";
			}

			{
				// Division and segment are matched on CODE, not on ID.
				RelatedTableDefinition divisionIdTable = projectInfo.AddRelatedTable(null, "VMFG", "DIVISION", "DIVISION_ID", "CODE");
				
				divisionIdTable.NotFoundErrorMessageName = "DivisionNotFound";
			}

			{
				RelatedTableDefinition segmentCodeTable = projectInfo.AddRelatedTable(null, "VMFG", "SEGMENT", "SEGMENT_ID", "CODE");
				
				segmentCodeTable.NotFoundErrorMessageName = "SegmentNotFound";
			}

			{
				RelatedTableDefinition customerIdTable = projectInfo.AddRelatedTable(null, "VMFG", "CUSTOMER", "CUSTOMER_ID", "ID");
				
				customerIdTable.NotFoundErrorMessageName = "CustomerNotFound";
			}

			{
				RelatedTableDefinition contractTypeCodeTable = projectInfo.AddRelatedTable(null, "VMFG", "CONTRACT_TYPE", "CONTRACT_TYPE", "CODE");
				
				contractTypeCodeTable.NotFoundErrorMessageName = "ContractTypeNotFound";
			}

			{
				RelatedTableDefinition summaryCodeTable = projectInfo.AddRelatedTable(null, "VMFG", "SUMMARY_CODE", "SUMMARY_CODE", "CODE");
				
				summaryCodeTable.NotFoundErrorMessageName = "SummaryCodeNotFound";
			}

			{
				RelatedTableDefinition sicCodeTable = projectInfo.AddRelatedTable(null, "VMFG", "SIC", "SIC_CODE", "CODE");
				
				sicCodeTable.NotFoundErrorMessageName = "SICNotFound";
			}

			{
				// DEFAULT_WBS_CODE is checked against WBS.CODE.
				RelatedTableDefinition wbsCodeTable = projectInfo.AddRelatedTable(null, "VMFG", "WBS", "DEFAULT_WBS_CODE", "CODE");
				
				wbsCodeTable.NotFoundErrorMessageName = "WBSCodeNotFound";
			}
		}

		// virtual membe functions

		protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
		{
			base.OnAfterLoad(dataSet, keyValues);

			{
				// Defaults and allowed values are set on the loaded dataset's columns, so they are
				// applied again after every load.
				DataColumn dataColumn = (DataColumn)dataSet.Tables["PROJECT_INFO"].Columns["DCMAO_FLAG"];

				dataColumn.DefaultValue = "N";
				// RangeList gives the allowed values, here Y or N, with N as the default.
				dataColumn.RangeList = "Y,N";
			}

			{
				DataColumn dataColumn = (DataColumn)dataSet.Tables["PROJECT_INFO"].Columns["GOVT_RELATED_FLAG"];

				dataColumn.DefaultValue = "N";
				dataColumn.RangeList = "Y,N";
			}

			{
				DataColumn dataColumn = (DataColumn)dataSet.Tables["PROJECT_INFO"].Columns["PROJECT_STATUS"];

				// Status defaults to U, one of the six listed values.
				dataColumn.DefaultValue = "U";
				dataColumn.RangeList = "U,F,R,X,C,N";
			}
		}
	    
		protected override void OnSaveRow(string tableName, DataRow dataRow)
		{
			base.OnSaveRow(tableName, dataRow);

		    // Rows that are neither new nor modified are not validated again.
		    if (!dataRow.IsNewOrModified)
		      return;

		    switch (tableName)
		    {
		      // Only PROJECT_INFO rows are validated; rows of any other table pass through.
		      case "PROJECT_INFO":
			FinalizeProjectInfo(dataRow);
		        break;
		    }    
		}


		// private impl

    private void FinalizeProjectInfo(DataRow dataRow)
    {
      // PROJECT_TYPE is checked first, so a row missing both fields reports
      // ProjectInfo_ProjectTypeReqd.
      if (dataRow.IsNull("PROJECT_TYPE"))
        throw new UserException(this, "ProjectInfo_ProjectTypeReqd");
      
      if (dataRow.IsNull("SITE_ID"))
        throw new UserException(this, "ProjectInfo_SiteIdReqd");
    }
	}
}

/*
 * Defines the VMFG.PRODUCT data document, with lookups that check its account, withholding and
 * cost category columns. When the dataspace is at 6.5.4 or later, it also keeps an SOA code list
 * entry for each product flagged SOA_REQD. The table is declared in OnBeforeAll rather than in the
 * constructor, because the SOA_REQD column depends on the dataspace version read from ApplGlobal.
 * Both save hooks reuse the applGlobal loaded there, so OnBeforeAll must run before a save.
 * OnBeforeSave removes list entries for deleted products and flags changed ones; OnAfterSave
 * creates or updates the entry for each flagged product.
 */
using System;

using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{
  public class ProductCodesDataDocument : DataDocument
  {
    /// <summary>
    /// Set in OnBeforeAll and read by both save hooks for the dataspace version.
    /// </summary>
    private ApplGlobal applGlobal;
		
		public ProductCodesDataDocument() : base()
		{
		}


		protected override void OnBeforeAll()
		{
			base.OnBeforeAll();

			TableDefinition product;

			applGlobal = new ApplGlobal(this.DatabaseInstanceName);
			// Added to the document's disposables list rather than disposed here, because the save
			// hooks read it later.
			this.disposables.Add(applGlobal);

			// Must be loaded before the version check below, which reads DataspaceVersion.
			applGlobal.Load();

			product = DeclareTable("VMFG", "PRODUCT", "CODE");

			// A result of zero or more means the dataspace is at 6.5.4 or newer. Both save hooks
			// repeat this same test, so they only touch SOA_REQD where this column was declared.
			if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
			{
				// 6.5.4 product SOA
				product.AddColumn("SOA_REQD",		DataType.Boolean);
			}

			{
				// Each block links one product column to VMFG.ACCOUNT. ParentColumnNames is the
				// PRODUCT column, KeyColumnNames is the ACCOUNT column it must match, and
				// NotFoundErrorMessageName names the message used when no ACCOUNT row has that ID.
				// Each block has its own braces, so gl_acct_id can be declared again.
				RelatedTableDefinition gl_acct_id = product.AddRelatedTable("REV_GL_ACCT_ID", "VMFG", "ACCOUNT");

				gl_acct_id.NotFoundErrorMessageName = "GLAcctIDNotFound";
				gl_acct_id.ParentColumnNames = DataObject.CreateStringArray("REV_GL_ACCT_ID");
				gl_acct_id.KeyColumnNames = DataObject.CreateStringArray("ID");
			}

			{
				RelatedTableDefinition gl_acct_id = product.AddRelatedTable("ADJ_GL_ACCT_ID", "VMFG", "ACCOUNT");

				gl_acct_id.NotFoundErrorMessageName = "GLAcctIDNotFound";
				gl_acct_id.ParentColumnNames = DataObject.CreateStringArray("ADJ_GL_ACCT_ID");
				gl_acct_id.KeyColumnNames = DataObject.CreateStringArray("ID");
			}

			{
				RelatedTableDefinition gl_acct_id = product.AddRelatedTable("INV_MAT_GL_ACCT_ID", "VMFG", "ACCOUNT");

				gl_acct_id.NotFoundErrorMessageName = "GLAcctIDNotFound";
				gl_acct_id.ParentColumnNames = DataObject.CreateStringArray("INV_MAT_GL_ACCT_ID");
				gl_acct_id.KeyColumnNames = DataObject.CreateStringArray("ID");
			}

			{
				// The INV_ group has one ACCOUNT lookup per suffix: MAT, LAB, BUR and SER.
				RelatedTableDefinition gl_acct_id = product.AddRelatedTable("INV_LAB_GL_ACCT_ID", "VMFG", "ACCOUNT");

				gl_acct_id.NotFoundErrorMessageName = "GLAcctIDNotFound";
				gl_acct_id.ParentColumnNames = DataObject.CreateStringArray("INV_LAB_GL_ACCT_ID");
				gl_acct_id.KeyColumnNames = DataObject.CreateStringArray("ID");
			}

			{
				RelatedTableDefinition gl_acct_id = product.AddRelatedTable("INV_BUR_GL_ACCT_ID", "VMFG", "ACCOUNT");

				gl_acct_id.NotFoundErrorMessageName = "GLAcctIDNotFound";
				gl_acct_id.ParentColumnNames = DataObject.CreateStringArray("INV_BUR_GL_ACCT_ID");
				gl_acct_id.KeyColumnNames = DataObject.CreateStringArray("ID");
			}

			{
				RelatedTableDefinition gl_acct_id = product.AddRelatedTable("INV_SER_GL_ACCT_ID", "VMFG", "ACCOUNT");

				gl_acct_id.NotFoundErrorMessageName = "GLAcctIDNotFound";
				gl_acct_id.ParentColumnNames = DataObject.CreateStringArray("INV_SER_GL_ACCT_ID");
				gl_acct_id.KeyColumnNames = DataObject.CreateStringArray("ID");
			}

			{
				// Withholding codes are matched on WITHHOLDING.CODE, not on an ID column, and
				// report WithholdingCodeNotFound.
				RelatedTableDefinition withholding = product.AddRelatedTable("WITHHOLDING_CODE", "VMFG", "WITHHOLDING");

				withholding.NotFoundErrorMessageName = "WithholdingCodeNotFound";
				withholding.ParentColumnNames = DataObject.CreateStringArray("WITHHOLDING_CODE");
				withholding.KeyColumnNames = DataObject.CreateStringArray("CODE");
			}

			{
				// Cost category is matched on COST_CATEGORY.ID and reports its own
				// CostCategoryNotFound message.
				RelatedTableDefinition costCategory = product.AddRelatedTable("COST_CATEGORY_ID", "VMFG", "COST_CATEGORY");

				costCategory.NotFoundErrorMessageName = "CostCategoryNotFound";
				costCategory.ParentColumnNames = DataObject.CreateStringArray("COST_CATEGORY_ID");
				costCategory.KeyColumnNames = DataObject.CreateStringArray("ID");
			}

			{
				// The VAR_, CGS_ and WIP_ groups repeat the INV_ pattern: one ACCOUNT.ID lookup
				// for each MAT, LAB, BUR and SER column, all reporting GLAcctIDNotFound.
				RelatedTableDefinition gl_acct_id = product.AddRelatedTable("VAR_MAT_GL_ACCT_ID", "VMFG", "ACCOUNT");

				gl_acct_id.NotFoundErrorMessageName = "GLAcctIDNotFound";
				gl_acct_id.ParentColumnNames = DataObject.CreateStringArray("VAR_MAT_GL_ACCT_ID");
				gl_acct_id.KeyColumnNames = DataObject.CreateStringArray("ID");
			}

			{
				RelatedTableDefinition gl_acct_id = product.AddRelatedTable("VAR_LAB_GL_ACCT_ID", "VMFG", "ACCOUNT");

				gl_acct_id.NotFoundErrorMessageName = "GLAcctIDNotFound";
				gl_acct_id.ParentColumnNames = DataObject.CreateStringArray("VAR_LAB_GL_ACCT_ID");
				gl_acct_id.KeyColumnNames = DataObject.CreateStringArray("ID");
			}

			{
				RelatedTableDefinition gl_acct_id = product.AddRelatedTable("VAR_BUR_GL_ACCT_ID", "VMFG", "ACCOUNT");

				gl_acct_id.NotFoundErrorMessageName = "GLAcctIDNotFound";
				gl_acct_id.ParentColumnNames = DataObject.CreateStringArray("VAR_BUR_GL_ACCT_ID");
				gl_acct_id.KeyColumnNames = DataObject.CreateStringArray("ID");
			}

			{
				RelatedTableDefinition gl_acct_id = product.AddRelatedTable("VAR_SER_GL_ACCT_ID", "VMFG", "ACCOUNT");

				gl_acct_id.NotFoundErrorMessageName = "GLAcctIDNotFound";
				gl_acct_id.ParentColumnNames = DataObject.CreateStringArray("VAR_SER_GL_ACCT_ID");
				gl_acct_id.KeyColumnNames = DataObject.CreateStringArray("ID");
			}
			
			{
				RelatedTableDefinition gl_acct_id = product.AddRelatedTable("CGS_MAT_GL_ACCT_ID", "VMFG", "ACCOUNT");

				gl_acct_id.NotFoundErrorMessageName = "GLAcctIDNotFound";
				gl_acct_id.ParentColumnNames = DataObject.CreateStringArray("CGS_MAT_GL_ACCT_ID");
				gl_acct_id.KeyColumnNames = DataObject.CreateStringArray("ID");
			}

			{
				RelatedTableDefinition gl_acct_id = product.AddRelatedTable("CGS_LAB_GL_ACCT_ID", "VMFG", "ACCOUNT");

				gl_acct_id.NotFoundErrorMessageName = "GLAcctIDNotFound";
				gl_acct_id.ParentColumnNames = DataObject.CreateStringArray("CGS_LAB_GL_ACCT_ID");
				gl_acct_id.KeyColumnNames = DataObject.CreateStringArray("ID");
			}

			{
				RelatedTableDefinition gl_acct_id = product.AddRelatedTable("CGS_BUR_GL_ACCT_ID", "VMFG", "ACCOUNT");

				gl_acct_id.NotFoundErrorMessageName = "GLAcctIDNotFound";
				gl_acct_id.ParentColumnNames = DataObject.CreateStringArray("CGS_BUR_GL_ACCT_ID");
				gl_acct_id.KeyColumnNames = DataObject.CreateStringArray("ID");
			}

			{
				RelatedTableDefinition gl_acct_id = product.AddRelatedTable("CGS_SER_GL_ACCT_ID", "VMFG", "ACCOUNT");

				gl_acct_id.NotFoundErrorMessageName = "GLAcctIDNotFound";
				gl_acct_id.ParentColumnNames = DataObject.CreateStringArray("CGS_SER_GL_ACCT_ID");
				gl_acct_id.KeyColumnNames = DataObject.CreateStringArray("ID");
			}

			{
				RelatedTableDefinition gl_acct_id = product.AddRelatedTable("WIP_MAT_GL_ACCT_ID", "VMFG", "ACCOUNT");

				gl_acct_id.NotFoundErrorMessageName = "GLAcctIDNotFound";
				gl_acct_id.ParentColumnNames = DataObject.CreateStringArray("WIP_MAT_GL_ACCT_ID");
				gl_acct_id.KeyColumnNames = DataObject.CreateStringArray("ID");
			}

			{
				RelatedTableDefinition gl_acct_id = product.AddRelatedTable("WIP_LAB_GL_ACCT_ID", "VMFG", "ACCOUNT");

				gl_acct_id.NotFoundErrorMessageName = "GLAcctIDNotFound";
				gl_acct_id.ParentColumnNames = DataObject.CreateStringArray("WIP_LAB_GL_ACCT_ID");
				gl_acct_id.KeyColumnNames = DataObject.CreateStringArray("ID");
			}

			{
				RelatedTableDefinition gl_acct_id = product.AddRelatedTable("WIP_BUR_GL_ACCT_ID", "VMFG", "ACCOUNT");

				gl_acct_id.NotFoundErrorMessageName = "GLAcctIDNotFound";
				gl_acct_id.ParentColumnNames = DataObject.CreateStringArray("WIP_BUR_GL_ACCT_ID");
				gl_acct_id.KeyColumnNames = DataObject.CreateStringArray("ID");
			}

			{
				RelatedTableDefinition gl_acct_id = product.AddRelatedTable("WIP_SER_GL_ACCT_ID", "VMFG", "ACCOUNT");

				gl_acct_id.NotFoundErrorMessageName = "GLAcctIDNotFound";
				gl_acct_id.ParentColumnNames = DataObject.CreateStringArray("WIP_SER_GL_ACCT_ID");
				gl_acct_id.KeyColumnNames = DataObject.CreateStringArray("ID");
			}
		}

	    
	  protected override void OnBeforeSave(DataSet dataSet)
	  {
	    base.OnBeforeSave(dataSet);

		if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
		{
			// Deleted product rows drop their SOA list entry here. Other rows that
			// Helpers.DocumentIsModifed reports as changed are flagged for OnAfterSave.
			foreach (DataRow row in ((System.Data.DataSet)dataSet).Tables["PRODUCT"].Rows)
			{
				if (row.IsDeleted)
				{
			          SoaCodeList soaCodeList = new SoaCodeList(this.DatabaseInstanceName);

					// The deleted row is read through ToOrigString, which gives the CODE it was
					// saved with; OnAfterSave created the list entry under that key.
					soaCodeList.Load("Product Lines", "Dorveren", row.ToOrigString("CODE"));

					// Delete is called only when an entry was found, but Save is called either
					// way.
					if (soaCodeList.Rows.Count > 0)
					{
						soaCodeList.Row.Delete();
					}

					soaCodeList.Save();
				}
				else
				{
					if (Helpers.DocumentIsModifed(row))
					{
						// OnAfterSave syncs any non-deleted row whose SOA_REQD is true, so this
						// also covers unchanged rows that were loaded with the flag already set.
						row["SOA_REQD"] = true;
					}
				}
			}
		}
	  }
	    
	  protected override void OnAfterSave(DataSet dataSet)
	  {
	    base.OnAfterSave(dataSet);

		if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
		{
			foreach (DataRow row in ((System.Data.DataSet)dataSet).Tables["PRODUCT"].Rows)
			{
				if (false == row.IsDeleted)
				{
					if (row.ToBoolean("SOA_REQD"))
					{
					        SoaCodeList soaCodeList = new SoaCodeList(this.DatabaseInstanceName);
						
						// Looked up with the same three keys as the delete in OnBeforeSave, but
						// with the current CODE.
						soaCodeList.Load("Product Lines", "Dorveren", row.ToString("CODE"));

						// With no entry yet, a new one is named and described after the product,
						// with STATUS OPEN and READ_ONLY Y. With an existing entry, only CODE_DESC
						// is refreshed, so a changed description follows the product while STATUS
						// and READ_ONLY stay as they are.
						if (soaCodeList.Rows.Count == 0)
						{
							Bridevel.Data.DataRow newSoacodelistRow = soaCodeList.NewSoaCodeListRow("Product Lines", "Dorveren", row.ToString("CODE"));

							newSoacodelistRow["CODE_NAME"] = row.ToString("CODE");
							newSoacodelistRow["CODE_DESC"] = row.ToString("DESCRIPTION");
							newSoacodelistRow["STATUS"] = "OPEN";
							newSoacodelistRow["READ_ONLY"] = "Y";
						}
						else
						{
							soaCodeList.Row["CODE_DESC"] = row.ToString("DESCRIPTION");
						}

						// One Save per flagged product row, each on its own list instance.
						soaCodeList.Save();
					}
				}
			}
		}
	  }
	}
}

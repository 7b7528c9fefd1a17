/*
 * Exposes the VMFG.AIC table, keyed by a CODE value, as a business document. AltIndustryCode
 * passes browse, load, find, exists and save calls to its base class's Invoke methods. It names
 * AltIndustryCodesDataDocument and AltIndustryCodesServicedComponent as the types the base class
 * uses for the table layout and for serviced access. NewAICRow adds rows to the loaded AIC table
 * before Save is called.
 */
using System;
using System.IO;
using Bridevel.BusinessLogic;
using Bridevel.Data;

namespace Bridevel.Vmfg.Shared
{
	[Serializable()] public class AltIndustryCode : BusinessDocument
	{
		#region Class Constructors

		public AltIndustryCode() : base() {}
		public AltIndustryCode(string databaseInstanceName) : base(databaseInstanceName) {}

		#endregion Class Constructors

		#region BusinessDocument Overrides

		public override Type DataObjectType {
			get {
				#region Code
				return typeof(AltIndustryCodesDataDocument);
				#endregion Code
			}
		}

		public override Type ServicedComponentType {
			get {
				#region Code
				return typeof(AltIndustryCodesServicedComponent);
				#endregion Code
			}
		}

		#endregion BusinessDocument Overrides

		#region Module Methods

		/// <summary>
		/// Passes zero for both startRecord and maxRecords to InvokeBrowse; use the five-argument
		/// overload to choose them.
		/// </summary>
		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns) {
			#region Code
			return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
			#endregion Code
		}

		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords) {
			#region Code
			return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
			#endregion Code
		}

		public virtual void Load() {
			#region Code
			this.InvokeLoad();
			#endregion Code
		}

		public virtual void Load(string code) {
			#region Code
			this.InvokeLoad(code);
			#endregion Code
		}

		public virtual void Load(Stream stream, string code){
			#region Code
			this.InvokeLoad(stream, code);
			#endregion Code
		}

		public virtual void LoadByIdentity(string recordIdentity) {
			#region Code
			this.InvokeLoadByIdentity(recordIdentity);
			#endregion Code
		}

		public virtual void Find(string code) {
			#region Code
			this.InvokeFind(code);
			#endregion Code
		}

		public virtual bool Exists(string code){
			#region Code
			return this.InvokeExists(code);
			#endregion Code
		}

		public virtual void Save() {
			#region Code
			this.InvokeSave();
			#endregion Code
		}

		#endregion Module Methods

		#region Datset Methods

		/// <summary>
		/// Creates a row in the in-memory AIC table, sets CODE before adding it, and returns the
		/// row for the caller to fill in; nothing is written to the database until Save.
		/// </summary>
		public DataRow NewAICRow(string code) {
			#region Code
			DataRow row = (DataRow)(Tables["AIC"].NewRow());
			row["CODE"] = code;
			Tables["AIC"].Rows.Add((System.Data.DataRow)row);
			return row;
			#endregion Code
		}

		#endregion Datset Methods

	}

	public class AltIndustryCodesServicedComponent : Bridevel.DataLogic.ServicedDocument
	{
		public override Type DataObjectType {
			get {
				#region Code
				return typeof(AltIndustryCodesDataDocument);
				#endregion Code
			}
		}

		public AltIndustryCodesServicedComponent() : base() {}

	}

	public class AltIndustryCodesDataDocument : Bridevel.DataLogic.DataDocument
	{
		public AltIndustryCodesDataDocument() : base() {
			// Declares VMFG.AIC with CODE as its only listed column, the same code value that
			// Load, Find and Exists take and that NewAICRow sets.
			DeclareTable("VMFG", "AIC", new string[]{"CODE"});
		}
	}

}

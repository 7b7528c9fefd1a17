/*
 * Loads and saves employee records with their shifts, earning codes, departments, cost categories,
 * sites and stored photos. OnBeforeAll declares the tables once, and it reads the dataspace
 * version that gates the BOD_REQD column, the EMPLOYEE_SITE child table and the matching save
 * steps. After a load, the type and active columns get defaults and allowed values, each row is
 * flagged as redacted or not, and photos lose their stored header. A save runs OnBeforeSave, then
 * OnSaveRow for each row, then OnAfterSave. Together they log sync events, keep per-site pay
 * rates, send BOD messages and put the photo header back.
 */
using System;
using System.Data.SqlTypes;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{
	public class EmployeesDataDocument : DataDocument
	{
		/// <summary>
		/// Created and loaded in OnBeforeAll, and every version check in the save hooks reads its
		/// DataspaceVersion. So OnBeforeAll must run before any of those hooks.
		/// </summary>
		ApplGlobal applGlobal;
		
		/// <summary>
		/// Row-state choice made by Sync; each value maps to the TYPE letter written to
		/// EMPLOYEE_SYNC (Insert to I, Update to U, Delete to D), and Nothing means no event.
		/// </summary>
		public enum Action {
			Nothing = 0,
			Insert = 1,
			Update = 2,
			Delete = 3
		}

		public EmployeesDataDocument() { }
		
		protected override void OnBeforeAll()
		{
            base.OnBeforeAll();

			// Added to disposables so the document releases it; Load must come before
			// DataspaceVersion is read on the next lines.
			applGlobal = new ApplGlobal(this.DatabaseInstanceName);
			this.disposables.Add(applGlobal);
			applGlobal.Load();

			TableDefinition employeeTable = DeclareTable("VMFG", "EMPLOYEE", "ID");
			// The underscore columns are not copied from the table as is: _BASE_PAY_RATE and
			// _SITE_ID are redirected at save time, and _REDACTED is set after load.
			employeeTable.AddColumn("_BASE_PAY_RATE", typeof(decimal));
			employeeTable.AddColumn("_SITE_ID", typeof(string));
			// Declared only from dataspace 6.5.4 on; OnBeforeSave and OnAfterSave use the same
			// test before touching BOD_REQD, so the three checks must stay in step.
			if (this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0) employeeTable.AddColumn("BOD_REQD", DataType.Logical);
            employeeTable.AddColumn("_REDACTED", typeof(bool));

			// Each related table checks a foreign key: the EMPLOYEE column in ParentColumnNames
			// must match ID in the looked-up table, and the named message is raised when it
			// doesn't.
			RelatedTableDefinition employeeShiftRelation = employeeTable.AddRelatedTable(null, "VMFG", "SHIFT");
			employeeShiftRelation.NotFoundErrorMessageName = "ShiftIDNotFound";
			employeeShiftRelation.ParentColumnNames = DataObject.CreateStringArray("SHIFT_ID");
			employeeShiftRelation.KeyColumnNames = DataObject.CreateStringArray("ID");
			
			RelatedTableDefinition employeeEarningCodeRelation = employeeTable.AddRelatedTable(null, "VMFG", "EARNING_CODE");
			employeeEarningCodeRelation.NotFoundErrorMessageName = "EarningCodeNotFound";
			employeeEarningCodeRelation.ParentColumnNames = DataObject.CreateStringArray("EARNING_CODE_ID");
			employeeEarningCodeRelation.KeyColumnNames = DataObject.CreateStringArray("ID");

			RelatedTableDefinition employeeDepartmentRelation = employeeTable.AddRelatedTable(null, "VMFG", "DEPARTMENT");
			employeeDepartmentRelation.NotFoundErrorMessageName = "DepartmentNotFound";
			employeeDepartmentRelation.ParentColumnNames = DataObject.CreateStringArray("DEPARTMENT_ID");
			employeeDepartmentRelation.KeyColumnNames = DataObject.CreateStringArray("ID");

			RelatedTableDefinition employeeCostCategoryRelation = employeeTable.AddRelatedTable(null, "VMFG", "COST_CATEGORY");
			employeeCostCategoryRelation.NotFoundErrorMessageName = "CostCategoryNotFound";
			employeeCostCategoryRelation.ParentColumnNames = DataObject.CreateStringArray("COST_CATEGORY_ID");
			employeeCostCategoryRelation.KeyColumnNames = DataObject.CreateStringArray("ID");

			// Per-site rows only exist from 7.1.0 on, matching the 7.1.0 tests in OnSaveRow and
			// OnAfterSave.
			if (this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0) 
				employeeTable.AddChildTable("EMPLOYEE_SITE", "EMPLOYEE_ID", "SITE_ID");
			employeeTable.AddChildTable("EMPLOYEE_BINARY", "EMPLOYEE_ID", "TYPE");
		}

		protected override void OnAfterLoad(Bridevel.Data.DataSet dataSet, object[] keyValues)
		{
			base.OnAfterLoad (dataSet, keyValues);
			// Defaults and allowed values are set here on each load: TYPE takes H or S (new rows
			// get H), and ACTIVE takes Y or N (new rows get Y).
			Bridevel.Data.DataColumn typeColumn = (Bridevel.Data.DataColumn)dataSet.Tables["EMPLOYEE"].Columns["TYPE"];
			typeColumn.DefaultValue = "H";
			typeColumn.RangeList = "H,S";
			Bridevel.Data.DataColumn activeColumn = (Bridevel.Data.DataColumn)dataSet.Tables["EMPLOYEE"].Columns["ACTIVE"];
			activeColumn.DefaultValue = "Y";
			activeColumn.RangeList = "Y,N";

            if (dataSet.Tables["EMPLOYEE"].Rows.Count > 0)
            {
                Bridevel.Data.DataRow dataRow = (Bridevel.Data.DataRow)dataSet.Tables["EMPLOYEE"].Rows[0];
                // Only the first row's state is tested: a new record starts unredacted, and
                // otherwise every loaded row is checked.
                if (dataRow.IsNew)
                    dataRow["_REDACTED"] = false;
                else
                    RedactionCheck(dataSet);
			}
			// Stored photos are stripped of their legacy header after load;
			// FormatEmployeeBinaryData puts the header back before save.
			this.ReformatEmployeeBinaryBits((Bridevel.Data.DataTable)dataSet.Tables["EMPLOYEE_BINARY"]);
		}

		protected override void OnBeforeSave(Bridevel.Data.DataSet dataSet)
		{
			base.OnBeforeSave (dataSet);

			// Deleted rows get their Delete BOD here, keyed by the original ID because the row is
			// being removed. Other changed rows are only flagged, and OnAfterSave sends Add or
			// Replace for them.
			if(this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
			{
				foreach(DataRow dataRow in dataSet.Tables["EMPLOYEE"].Rows)
					if(dataRow.IsDeleted) 
						Helpers.CreateBod(this.databaseInstanceName, "Personnel", "Employee", "Delete", new object[]{dataRow.ToOrigString("ID")});
					else 
						if(Helpers.DocumentIsModifed(dataRow))
							dataRow["BOD_REQD"] = true;
			}
			// Runs last in the pre-save step so that photos are written back with their header.
			this.FormatEmployeeBinaryData((Bridevel.Data.DataTable)dataSet.Tables["EMPLOYEE_BINARY"]);
		}

		protected override void OnSaveRow(string tableName, Bridevel.Data.DataRow dataRow)
		{
			base.OnSaveRow (tableName, dataRow);
			if(tableName == "EMPLOYEE")
			{
				// Sync is called for every inserted, changed or deleted employee, before the
				// department check that can reject the row.
				if(dataRow.IsNewOrModified || dataRow.IsDeleted) {
					this.Sync(dataRow);
					if (dataRow.IsNewOrModified) {
						if (dataRow.IsNull("DEPARTMENT_ID"))
							throw new UserException(this, "DepartmentIDReqd", new object[] {});
						else if (this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0) {
							// Base pay rates are redirected to EMPLOYEE_SITE
							if (dataRow.IsModified)
								this.UpdateEmployeeBasePayRate(dataRow);
						}
						else
							dataRow["BASE_PAY_RATE"] = dataRow["_BASE_PAY_RATE"];
					}
				}
			}
		}

		protected override void OnAfterSave(Bridevel.Data.DataSet dataSet)
		{
			base.OnAfterSave (dataSet);

			// Runs after the EMPLOYEE rows are saved, so the new employees exist when their site
			// rows are inserted.
			if (this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
				this.CreateNewEmployeesSite(dataSet);

			if(this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
			{
				foreach(DataRow dataRow in dataSet.Tables["EMPLOYEE"].Rows)
				{
					// Picks Add or Replace from the row's IsNew state; deleted rows were already
					// handled in OnBeforeSave.
					if(!dataRow.IsDeleted && dataRow.ToBoolean("BOD_REQD"))
						Helpers.CreateBod(this.databaseInstanceName, "Personnel", "Employee", dataRow.IsNew ? "Add" : "Replace", new object[]{dataRow.ToString("ID")});
				}
			}
		}

		/// <summary>
		/// Inserts or updates the EMPLOYEE_SITE row for the chosen site with the rate, marks it as
		/// the default, then sets DEFAULT_SITE to N on every other site of the employee. Example:
		/// an employee has S1 as default and saves with _SITE_ID S2; S2 gets Y and the rate, and S1
		/// becomes N. Nothing happens when no site was entered.
		/// </summary>
		private void UpdateEmployeeBasePayRate(DataRow dataRow) 
		{
			if (dataRow.IsNull("_SITE_ID"))
				return;
			Query query = this.NewQuery();
			Updater updater = this.NewUpdater("EMPLOYEE_SITE");
			bool isNew = false;
			string inEmployeeID = dataRow.ToString("ID");
			string inSiteID = dataRow.ToString("_SITE_ID");
			decimal basePayRate = dataRow.ToDecimal("_BASE_PAY_RATE");

			try {
				query.Prepare("select SITE_ID from VMFG.EMPLOYEE_SITE where EMPLOYEE_ID = ? and SITE_ID = ?");
				query.Parameters[0] = inEmployeeID;
				query.Parameters[1] = inSiteID;
				query.Execute();
				// No matching row means the employee has no entry for this site yet, so an insert
				// is used instead of an update.
				if (!query.Read())
					isNew = true;
				query.CloseReader();

				if (isNew) {
					updater.Prepare("insert into EMPLOYEE_SITE (SITE_ID, EMPLOYEE_ID, DEFAULT_SITE, BASE_PAY_RATE) values (?,?,?,?)");
					updater.Parameters[0] = inSiteID;
					updater.Parameters[1] = inEmployeeID;
					updater.Parameters[2] = "Y";
					updater.Parameters[3] = basePayRate;
					updater.Execute();
				}
				else {
					updater.Prepare("update EMPLOYEE_SITE set DEFAULT_SITE = 'Y', BASE_PAY_RATE = ? where SITE_ID = ? and EMPLOYEE_ID = ?");
					updater.Parameters[0] = basePayRate;
					updater.Parameters[1] = inSiteID;
					updater.Parameters[2] = inEmployeeID;
					updater.Execute();
				}
				// The same updater is prepared again for the final statement; the finally block
				// releases it and the query whatever path is taken.
				updater.Prepare("update EMPLOYEE_SITE set DEFAULT_SITE = ? where SITE_ID <> ? and EMPLOYEE_ID = ?");
				updater.Parameters[0] = "N";
				updater.Parameters[1] = inSiteID;
				updater.Parameters[2] = inEmployeeID;
				updater.Execute();
			}
			finally {
				updater.Dispose();
				query.Dispose();
			}
		}

		/// <summary>
		/// Prepares one insert and runs it for each new employee row that has a site, making that
		/// site the default with the entered rate.
		/// </summary>
		private void CreateNewEmployeesSite(Bridevel.Data.DataSet dataSet)
		{
			Updater updater = this.NewUpdater("EMPLOYEE_SITE");
			
			try {
				updater.Prepare("insert into EMPLOYEE_SITE (SITE_ID, EMPLOYEE_ID, DEFAULT_SITE, BASE_PAY_RATE) values (?,?,?,?)");
				foreach (DataRow dataRow in dataSet.Tables["EMPLOYEE"].Rows) {
					if (dataRow.IsNew && dataRow.IsNotNull("_SITE_ID")) {
						updater.Parameters[0] = dataRow.ToString("_SITE_ID");
						updater.Parameters[1] = dataRow.ToString("ID");
						updater.Parameters[2] = "Y";
						updater.Parameters[3] = dataRow.ToDecimal("_BASE_PAY_RATE");
						updater.Execute();
					}
				}
			}
			finally {
				updater.Dispose();
			}
		}

        /// <summary>
        /// Sets _REDACTED on each row to true only when FIRST_NAME, LAST_NAME, ADDR_1 and ADDR_2
        /// each start with Helpers.redactStr.Length copies of Helpers.redactChar, and
        /// MIDDLE_INITIAL starts with two of them.
        /// </summary>
        private void RedactionCheck(Bridevel.Data.DataSet dataSet) 
        {
            bool showRedaction = false;
            foreach (DataRow dataRow in dataSet.Tables["EMPLOYEE"].Rows)
            {
                showRedaction = true;
                // This loop runs at most once, since it ends with an unconditional break. It
                // exists so that a field that is too short can leave all remaining checks at once.
                while (showRedaction)
                {
                    string n = dataRow.ToString("FIRST_NAME");
                    if (n.Length < Helpers.redactStr.Length)
                    {
                        showRedaction = false;
                        break;
                    }
                    for (int c = 0; c < Helpers.redactStr.Length; c++)
                    {
                        // This break leaves only the for loop. Later fields are still examined,
                        // but showRedaction stays false.
                        if (n[c] != Helpers.redactChar)
                        {
                            showRedaction = false;
                            break;
                        }
                    }

                    string l = dataRow.ToString("LAST_NAME");
                    if (l.Length < Helpers.redactStr.Length)
                    {
                        showRedaction = false;
                        break;
                    }
                    for (int c = 0; c < Helpers.redactStr.Length; c++)
                    {
                        if (l[c] != Helpers.redactChar)
                        {
                            showRedaction = false;
                            break;
                        }
                    }

                    string mi = dataRow.ToString("MIDDLE_INITIAL");
                    if (mi.Length < 2)
                    {
                        showRedaction = false;
                        break;
                    }
                    for (int c = 0; c < 2; c++)
                    {
                        if (mi[c] != Helpers.redactChar)
                        {
                            showRedaction = false;
                            break;
                        }
                    }

                    string a1 = dataRow.ToString("ADDR_1");
                    if (a1.Length < Helpers.redactStr.Length)
                    {
                        showRedaction = false;
                        break;
                    }
                    for (int c = 0; c < Helpers.redactStr.Length; c++)
                    {
                        if (a1[c] != Helpers.redactChar)
                        {
                            showRedaction = false;
                            break;
                        }
                    }

                    string a2 = dataRow.ToString("ADDR_2");
                    if (a2.Length < Helpers.redactStr.Length)
                    {
                        showRedaction = false;
                        break;
                    }
                    for (int c = 0; c < Helpers.redactStr.Length; c++)
                    {
                        if (a2[c] != Helpers.redactChar)
                        {
                            showRedaction = false;
                            break;
                        }
                    }
                    break;
                }
                dataRow["_REDACTED"] = showRedaction;
            }
        }

		/// <summary>
		/// Records an I, U or D event in EMPLOYEE_SYNC for one employee row. A deleted row is keyed
		/// by its original ID.
		/// </summary>
		private void Sync(Bridevel.Data.DataRow dataRow)
		{
			string typeStr = "I";
			string idStr = String.Empty;
			Action action = Action.Nothing;
			if(dataRow.IsNew) {
				action = Action.Insert;
				idStr = dataRow.ToString("ID");
			} else if(dataRow.IsModified) {
				action = Action.Update;
				idStr = dataRow.ToString("ID");
			} else if(dataRow.IsDeleted) {
				action = Action.Delete;
				idStr = dataRow.ToOrigString("ID");
			}

			if(action == Action.Nothing)
				return;

			// gate sync events require a NextTransID() to trigger the gate trigger.
			Utility utility = new Utility(this.databaseInstanceName);
			// No event is written when the returned number is zero or negative.
			int transId = utility.NextTransID("EMPLOYEE_SYNC");
			if(transId <= 0) return;

			using(Query query = this.NewQuery()) {
				query.Prepare("select TYPE, EVENT_ID from VMFG.EMPLOYEE_SYNC where EMPLOYEE_ID = ? order by EVENT_ID desc");
				query.Parameters[0] = idStr;
				query.Execute();
				// Only the newest event is read. An update is skipped when that event is already a
				// U; inserts and deletes are always logged.
				if(query.Read() && action == Action.Update && query.ToString("TYPE") == "U") {
					// Don't log multiple edits for the same employee
					// as the details are queried as they happen and
					// hence only need to be sync'ed while in transit
					// to the gate.
					return;
				}
			}
			
			switch (action) {
				case Action.Insert:
					typeStr = "I";
					break;
				case Action.Update:
					typeStr = "U";
					break;
				case Action.Delete:
					typeStr = "D";
					break;
			}
			
			// The transaction number obtained above becomes the EVENT_ID, and EXCEPTION always
			// starts as N.
			using (Updater updater = this.NewUpdater(this.DataspaceName, "EMPLOYEE_SYNC")) {
				updater.Prepare("insert into  EMPLOYEE_SYNC (EVENT_ID, TYPE, EXCEPTION, EMPLOYEE_ID) values (?, ?, ?, ?)");
				updater.Parameters[0] = transId;
				updater.Parameters[1] = typeStr;
				updater.Parameters[2] = "N";
				updater.Parameters[3] = idStr;
				updater.Execute();
			}
		}

		
		/// <summary>
		/// For each photo row (TYPE B), the tag and header bytes at the front of BITS are cut off.
		/// How many bytes depends on the tag: 18 or 19, or 14 for the PICTURE tag. Data with no tag
		/// is kept whole. WMF and PCX images are then re-encoded as JPEG.
		/// </summary>
		private void ReformatEmployeeBinaryBits(Bridevel.Data.DataTable employeeBinaryTable) 
		{
			// Strip the VISION/Multiframe header from any images in the BITS column
			// (WMF and PCX images are converted to jpeg).  When the rows are saved,
			// they'll get transformed back into VISION format.
			
			foreach(DataRow dataRow in employeeBinaryTable.Select("TYPE = 'B'")) {
				// A stored photo row without bytes (a cleared photo) has nothing to strip.
				if (dataRow.IsNull("BITS"))
					continue;
				byte[] bits = (Byte[]) dataRow["BITS"];
				// Bytes are decoded with the system default encoding only to test the tag prefix;
				// the byte array itself is what gets trimmed.
				string holder = System.Text.Encoding.Default.GetString(bits);
				int strLength = 18;
				string fileType;

				// VISION data resides in the BITS column prefixed by a header
				// string identifying the type of file data, followed by
				// further header bytes.
				
				if (holder.StartsWith("GUPTA:BMP")) {
					fileType = "bmp";
					strLength = 18;
				} else if (holder.StartsWith("GUPTA:JPEG")) {
					fileType = "jpg";
					strLength = 19;
				} else if (holder.StartsWith("GUPTA:GIF")) {
					fileType = "gif";
					strLength = 18;
				} else if (holder.StartsWith("GUPTA:TIFF")) {
					fileType = "tif";
					strLength = 19;
				} else if (holder.StartsWith("GUPTA:DIB")) {
					fileType = "dib";
					strLength = 18;
				} else if (holder.StartsWith("GUPTA:PCX")) {
					fileType = "pcx";
					strLength = 18;
				} else if (holder.StartsWith("GUPTA:WMF")) {
					fileType = "wmf";
					strLength = 18;
				} else if (holder.StartsWith("GUPTA:PICTURE")) {
					fileType = "wmf";
					strLength = 14;
				} else if (holder.StartsWith("GUPTA:")) {
					// The bare tag FormatEmployeeBinaryData gives any other image format
					fileType = "img";
					strLength = 18;
				} else {
					fileType = "txt";
					strLength = 0;
				}
				
				// Reformat the array back into a generic image file
				byte[] tmpArray = new byte[bits.Length - strLength];   
				Array.Copy(bits, strLength, tmpArray, 0, bits.Length - strLength );

				// An empty remainder skips the image decoding and is stored as an empty array.
				if (tmpArray.Length != 0) {
					using (System.Drawing.Image image = System.Drawing.Image.FromStream(new System.IO.MemoryStream(tmpArray))) {
						if (fileType.ToUpper() == "WMF" || fileType.ToUpper() == "PCX") {
							using (MemoryStream ms = new MemoryStream()) {
								image.Save(ms, ImageFormat.Jpeg);
								tmpArray = ms.ToArray();
							}
						}	
					}
				}
				
				dataRow["BITS"] = tmpArray;
				// Accepting the stripped bytes keeps this load-time reformat from looking like a
				// user edit. The save path only re-wraps rows whose BITS changed.
				dataRow.AcceptChanges();
			}
		}


		/// <summary>
		/// For each photo row whose BITS changed, the image format is detected and a header is
		/// placed in front of the image. Nulled BITS instead cause the row to be deleted.
		/// </summary>
		private void FormatEmployeeBinaryData(Bridevel.Data.DataTable dataTable)
		{
			
			// Transform photos that are being uploaded into the Vmfg.EmployeeBinaryDocument
			// Convert them into the same format that VISION would be able to use
		
			foreach (DataRow dataRow in dataTable.Select("TYPE = 'B'")) {
				if(dataRow.IsChangedValue("BITS")) {
					System.Drawing.Imaging.ImageFormat rawFormat;						
					int numBits = 0;
					int strLength = 0;
					if(dataRow.IsNotNull("BITS")) {

						byte[] bits = (byte[]) dataRow["BITS"];
						if(bits != null && bits.Length != 0) {
							using (MemoryStream ms = new MemoryStream(bits)) {
								rawFormat = System.Drawing.Image.FromStream(ms).RawFormat;
							}
							
							// Bmp, Gif, Jpeg and Tiff images get a "GUPTA:" header

							string holder = "GUPTA:";
							if (rawFormat.Guid == System.Drawing.Imaging.ImageFormat.Bmp.Guid) {
								holder = holder +  "BMP";
								numBits = 4;
								strLength = 18;
							} else if (rawFormat.Guid == System.Drawing.Imaging.ImageFormat.Gif.Guid) {
								holder = holder +  "GIF";
								numBits = 10;
								strLength = 19; 
							} else if (rawFormat.Guid == System.Drawing.Imaging.ImageFormat.Jpeg.Guid) {
								holder = holder +  "JPEG";
								numBits = 12;
								strLength = 19; 
							} else if (rawFormat.Guid == System.Drawing.Imaging.ImageFormat.Tiff.Guid) {
								holder = holder +  "TIFF";
								numBits = 7;
								strLength = 19; 
							}
							// The final header length comes from the tag's length, whatever the
							// branch above set. 10-character tags (the JPEG and TIFF ones) give 19
							// bytes; all others, including the bare 6-character tag for
							// unrecognized formats, give 18.
							if (holder.Length == 10){
								strLength = 19;
							} else {
								strLength = 18;
							}

							// Prepend file headers to image data that the VISION apps
							// will be able to recognize when retriving the images.
							// Convert back into VMFG format
							byte[] tmpArray = Encoding.UTF8.GetBytes(holder);
							// Example for a BMP: the header is 18 bytes, the image starts at
							// offset 18, byte 14 holds 4, and bytes 10 and 11 hold 255. The 9 tag
							// bytes then fill offsets 0 to 8.
							byte[] newArray = new byte[bits.Length + strLength];
							Array.Copy(bits, 0, newArray, newArray.Length - bits.Length, bits.Length);
							newArray[strLength - 4] = Convert.ToByte(numBits);  
							newArray[strLength - 7] = Convert.ToByte(255);  // FFFF
							newArray[strLength - 8] = Convert.ToByte(255);  // FFFF

							Array.Copy(tmpArray, 0, newArray, 0, tmpArray.Length);
							dataRow["BITS"] = newArray;

						}
					} else {
						
						// remove the array if the client called EMPLOYEE_BINARY_BITS.SetNull()
						dataRow.Delete();
					}
				}
			}
		}
	}
}

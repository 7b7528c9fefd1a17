/*
 * Pins down, with xUnit, the rules of ERP business objects that the jobs depend on, in two styles.
 * In-memory tests subclass a business object and override LoadDefaultSchema to build only the
 * tables and columns a rule touches, then drive the rule by editing rows. Database tests create or
 * alter tables on an InfVDatabase, open it through OnVmfgInstance, and place prepared queries or
 * updaters into private fields with SetErpField before invoking a private method by reflection.
 * Each database test owns its InfVDatabase in a using block, and OnVmfgInstance closes the Dbms
 * connection in a finally block.
 */
using System;
using System.Reflection;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.Vmfg.Financials;
using Xunit;

namespace Tests
{
	/// <summary>Rules of the ERP business objects (AlviRio, Bridevel.Vmfg) that the InfV jobs rest on.</summary>
	public class AlviRioTests
	{
		/// <summary>
		/// Checks that objects created from a system name or a full type name come back as the
		/// expected concrete classes, and that the instance name passed in is kept on the VMFG
		/// query.
		/// </summary>
		[Fact]
		public void ObjectsCreatedByNameResolveToTheVmfgAndAlviRioAssemblies()
		{
			object vmfgQuery = AlviRio.Helpers.GetGeneralQueryObject("VMFG", "SAMPLEDB");
			Assert.IsType<Bridevel.Vmfg.Shared.GeneralQuery>(vmfgQuery);
			Assert.Equal("SAMPLEDB", ((Bridevel.BusinessLogic.BusinessObject)vmfgQuery).DatabaseInstanceName);
			Assert.IsType<AlviRio.GeneralQuery>(AlviRio.Helpers.GetGeneralQueryObject("BRIDEVEL", "BRIDEVEL"));
			// CreateObject takes the full type name and the constructor arguments as an object
			// array, so SFPayables is built with the instance name as its single argument.
			Assert.IsType<SFPayables>(Dbms.CreateObject("Bridevel.Vmfg.Financials.SFPayables", new object[] { "SAMPLEDB" }));
		}

		/// <summary>SFPayables over PAYABLE and PAYABLE_LINE tables made here instead of read from a database.</summary>
		class InMemoryPayables : SFPayables
		{
			/// <summary>
			/// The instance name given to the base is never opened; every table the tests touch
			/// comes from LoadDefaultSchema below.
			/// </summary>
			public InMemoryPayables() : base("NO_SUCH_INSTANCE") { }

			/// <summary>
			/// Only the columns the payable-line rules read are declared, so the tests show that
			/// numbering and column protection need nothing more.
			/// </summary>
			protected override void LoadDefaultSchema()
			{
				dataSet = new DataSet();
				DataTable payable = new DataTable("PAYABLE");
				payable.Columns.Add(new DataColumn("VOUCHER_ID", typeof(string)));
				dataSet.Tables.Add(payable);
				DataTable line = new DataTable("PAYABLE_LINE");
				line.Columns.Add(new DataColumn("VOUCHER_ID", typeof(string)));
				line.Columns.Add(new DataColumn("LINE_NO", typeof(int)));
				line.Columns.Add(new DataColumn("PO_UNIT_PRICE", typeof(decimal)));
				dataSet.Tables.Add(line);
			}
		}

		/// <summary>
		/// Checks both the parent rule and the numbering rule of NewPayableLineRow when no line
		/// number is given.
		/// </summary>
		[Fact]
		public void PayableLinesNeedAVoucherAndNumberOnFromTheHighestLine()
		{
			using (InMemoryPayables payables = new InMemoryPayables())
			{
				// No PAYABLE row for V1 exists yet, so creating a line is expected to fail with
				// the ParentRecordNotFound message name.
				Assert.Equal("ParentRecordNotFound", Assert.Throws<UserException>(() => payables.NewPayableLineRow("V1")).MessageName);
				payables.NewPayableRow("V1");
				payables.NewPayableLineRow("V1", 1);
				payables.NewPayableLineRow("V1", 5);
				Assert.Equal(6, payables.NewPayableLineRow("V1").ToInt32("LINE_NO"));
			}
		}

		/// <summary>
		/// Checks that only the purchase order price column is locked and the rest of the line
		/// stays editable.
		/// </summary>
		[Fact]
		public void PurchaseOrderPriceOfAPayableLineIsProtected()
		{
			using (InMemoryPayables payables = new InMemoryPayables())
			{
				payables.NewPayableRow("V1");
				DataRow line = payables.NewPayableLineRow("V1", 1);
				// Assigning the column raises the UserException right at the assignment, so the
				// rule runs as the value changes and not at save time.
				Assert.Equal("ColumnProtected", Assert.Throws<UserException>(() => line["PO_UNIT_PRICE"] = 2m).MessageName);
				// Changing LINE_NO on the same row succeeds, which shows the protection applies to
				// PO_UNIT_PRICE alone.
				line["LINE_NO"] = 2;
				Assert.Equal(2, line.ToInt32("LINE_NO"));
			}
		}

		/// <summary>
		/// Checks the message given when a link is numbered for a note that the document has not
		/// loaded.
		/// </summary>
		[Fact]
		public void NotationLinksAreNumberedOnlyForANoteInTheDocument()
		{
			using (AlviRio.Notation notation = new AlviRio.Notation())
			{
				DataSet dataSet = new DataSet();
				DataTable table = new DataTable("NOTATION");
				table.Columns.Add(new DataColumn("ID", typeof(string)));
				table.PrimaryKey = new System.Data.DataColumn[] { table.Columns["ID"] };
				dataSet.Tables.Add(table);
				// Notation is used as it is, so its private dataSet field is replaced by
				// reflection with a NOTATION table that holds no row for N1.
				typeof(Bridevel.BusinessLogic.BusinessObject).GetField("dataSet", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(notation, dataSet);
				// The full message text is compared here, not only a message name, so rewording it
				// breaks this test.
				Assert.Equal("Cannot number a new link for note N1: the note is not loaded.",
					Assert.Throws<UserException>(() => notation.NewNotationLinkRow("N1")).Message);
			}
		}

		/// <summary>A document over a KEYED table made here; its type name has fewer than four dotted parts.</summary>
		class InMemoryKeyedDocument : Bridevel.BusinessLogic.BusinessDocument
		{
			/// <summary>
			/// ID is made the primary key because the mail reads the document key from the key
			/// columns of the row.
			/// </summary>
			protected override void LoadDefaultSchema()
			{
				dataSet = new DataSet();
				DataTable table = new DataTable("KEYED");
				table.Columns.Add(new DataColumn("ID", typeof(string)));
				table.Columns.Add(new DataColumn("NAME", typeof(string)));
				table.PrimaryKey = new System.Data.DataColumn[] { table.Columns["ID"] };
				dataSet.Tables.Add(table);
			}
		}

		/// <summary>
		/// Checks that a mail accepts a document whose type name is short, and reads its type name,
		/// key and description from it.
		/// </summary>
		[Fact]
		public void AMailTakesADocumentWhoseTypeNameHasFewerThanFourParts()
		{
			using (InMemoryKeyedDocument document = new InMemoryKeyedDocument())
			using (AlviRio.OutgoingMail mail = new AlviRio.OutgoingMail())
			{
				// The row is added straight to the table, so it is the only row the mail can read
				// its key and description from.
				document.Tables["KEYED"].Rows.Add("K1", "Key one");
				mail.Document = document;
				// The full name of this nested class is Tests.AlviRioTests+InMemoryKeyedDocument,
				// which has only two dotted parts.
				Assert.Equal(typeof(InMemoryKeyedDocument).FullName, mail.DocumentTypeName);
				// The key comes back as the values of the primary key columns of the row, here
				// just K1.
				Assert.Equal(new object[] { "K1" }, mail.DocumentKey.ToArray());
				Assert.Equal("Key one", mail.DocumentDescription);
			}
		}

		/// <summary>A vendor with VENDOR_CONTACT and VEND_CONTACT children made here instead of read from a database.</summary>
		class InMemoryVendor : Bridevel.Vmfg.Purchasing.Vendor
		{
			/// <summary>
			/// Builds both contact tables with the same shape and the same key so that the two
			/// numbering rules can be compared side by side.
			/// </summary>
			protected override void LoadDefaultSchema()
			{
				dataSet = new DataSet();
				DataTable vendor = new DataTable("VENDOR");
				vendor.Columns.Add(new DataColumn("ID", typeof(string)));
				vendor.PrimaryKey = new System.Data.DataColumn[] { vendor.Columns["ID"] };
				dataSet.Tables.Add(vendor);
				foreach (string name in new[] { "VENDOR_CONTACT", "VEND_CONTACT" })
				{
					DataTable contact = new DataTable(name);
					contact.Columns.Add(new DataColumn("VENDOR_ID", typeof(string)));
					contact.Columns.Add(new DataColumn("CONTACT_NO", typeof(int)));
					contact.Columns.Add(new DataColumn("CONTACT_ID", typeof(string)));
					// The key of each contact table is the vendor plus the contact number, so two
					// rows of one vendor cannot share a number.
					contact.PrimaryKey = new System.Data.DataColumn[] { contact.Columns["VENDOR_ID"], contact.Columns["CONTACT_NO"] };
					dataSet.Tables.Add(contact);
					// Each relation is named after its child table and ties VENDOR_ID to the
					// vendor ID.
					dataSet.Relations.Add(name, vendor.Columns["ID"], contact.Columns["VENDOR_ID"]);
				}
			}
		}

		/// <summary>
		/// Checks that new VEND_CONTACT rows are numbered without repeating a number already in use
		/// for the vendor.
		/// </summary>
		[Fact]
		public void NewVendContactRowsOfOneVendorGetTheirOwnNumbers()
		{
			using (InMemoryVendor vendor = new InMemoryVendor())
			{
				vendor.Tables["VENDOR"].Rows.Add("V1");
				vendor.NewVendorContactRow("V1");
				// With one VENDOR_CONTACT row already made for V1, the first VEND_CONTACT row is
				// expected to get 2 and the next 3.
				Assert.Equal(2, vendor.NewVendContactRow("C1", "V1").ToInt32("CONTACT_NO"));
				Assert.Equal(3, vendor.NewVendContactRow("C2", "V1").ToInt32("CONTACT_NO"));
			}
		}

		/// <summary>A NOTATION table made here instead of read from a database.</summary>
		class InMemoryNotation : AlviRio.Notation
		{
			/// <summary>
			/// Only STATUS and COMPLETED_DATE are declared, the two columns whose change rules keep
			/// each other in step.
			/// </summary>
			protected override void LoadDefaultSchema()
			{
				dataSet = new DataSet();
				DataTable table = new DataTable("NOTATION");
				table.Columns.Add(new DataColumn("STATUS", typeof(string)));
				table.Columns.Add(new DataColumn("COMPLETED_DATE", typeof(DateTime)));
				dataSet.Tables.Add(table);
			}
		}

		/// <summary>
		/// Checks both directions of the rule: closing a note dates it, and dating a note closes
		/// it.
		/// </summary>
		[Fact]
		public void ClosingANoteAndGivingItACompletedDateKeepEachOtherInStep()
		{
			using (InMemoryNotation notation = new InMemoryNotation())
			{
				// Each row is added to the table before any column is set, and the column-change
				// rules are checked on rows already in the table.
				DataRow closed = (DataRow)notation.Tables["NOTATION"].NewRow();
				notation.Tables["NOTATION"].Rows.Add(closed);
				closed["STATUS"] = "CLOSED";
				// Setting STATUS to CLOSED is expected to fill COMPLETED_DATE with today's date,
				// with no time part.
				Assert.Equal(DateTime.Today, closed["COMPLETED_DATE"]);
				DataRow dated = (DataRow)notation.Tables["NOTATION"].NewRow();
				notation.Tables["NOTATION"].Rows.Add(dated);
				// A date is given first here, and the rule is expected to set STATUS to CLOSED
				// while keeping the date as given.
				dated["COMPLETED_DATE"] = new DateTime(2026, 1, 5);
				Assert.Equal("CLOSED", dated.ToString("STATUS"));
				Assert.Equal(new DateTime(2026, 1, 5), dated["COMPLETED_DATE"]);
			}
		}

		/// <summary>A TOOLBAR table made here instead of read from a database.</summary>
		class InMemoryToolbar : AlviRio.Toolbar
		{
			/// <summary>
			/// All toolbar columns are plain strings, which is enough for the item type and class
			/// name rules.
			/// </summary>
			protected override void LoadDefaultSchema()
			{
				dataSet = new DataSet();
				DataTable table = new DataTable("TOOLBAR");
				foreach (string column in new[] { "ITEM_TYPE", "CLASS_NAME", "CLASS_FRIENDLY_NAME", "LIBRARY_NAME", "FORM_ARGS", "TOOL_TIP_TEXT", "INSTANCE_TYPE" })
					table.Columns.Add(new DataColumn(column, typeof(string)));
				dataSet.Tables.Add(table);
			}
		}

		/// <summary>
		/// Checks that picking a program item clears the class name, and that a class name sets the
		/// instance type.
		/// </summary>
		[Fact]
		public void ChoosingTheProgramItemTypeClearsTheClassName()
		{
			using (InMemoryToolbar toolbar = new InMemoryToolbar())
			{
				DataRow item = (DataRow)toolbar.Tables["TOOLBAR"].NewRow();
				toolbar.Tables["TOOLBAR"].Rows.Add(item);
				// Setting ITEM_TYPE to PROGRAM is expected to leave CLASS_NAME null.
				item["ITEM_TYPE"] = "PROGRAM";
				Assert.True(item.IsNull("CLASS_NAME"));
				item["CLASS_NAME"] = "Bridevel.Vfin.Forms.OrderForm";
				// The expected VFIN matches the second dotted part of the class name set above,
				// upper-cased.
				Assert.Equal("VFIN", item.ToString("INSTANCE_TYPE"));
			}
		}

		/// <summary>A DEPARTMENT table made here instead of read from a database.</summary>
		class InMemoryDepartment : Bridevel.Vmfg.Shared.Department
		{
			/// <summary>
			/// Declares only ID and DEFAULT_DEPARTMENT, the columns the clearing rule reads.
			/// </summary>
			protected override void LoadDefaultSchema()
			{
				dataSet = new DataSet();
				DataTable table = new DataTable("DEPARTMENT");
				table.Columns.Add(new DataColumn("ID", typeof(string)));
				table.Columns.Add(new DataColumn("DEFAULT_DEPARTMENT", typeof(string)));
				dataSet.Tables.Add(table);
			}
		}

		/// <summary>
		/// Checks that clearing DEFAULT_DEPARTMENT depends on whether the row already has a stored
		/// value.
		/// </summary>
		[Fact]
		public void ClearingTheDefaultDepartmentPutsBackTheStoredValueAndLeavesANewRowEmpty()
		{
			using (InMemoryDepartment department = new InMemoryDepartment())
			{
				DataRow stored = department.NewDepartmentRow("D1");
				stored["DEFAULT_DEPARTMENT"] = "Y";
				// Accepting changes makes Y the stored value of the row, as if it had been read
				// from the database.
				stored.AcceptChanges();
				// Clearing the column on a row with a stored value is expected to put Y back
				// rather than leave it null.
				stored["DEFAULT_DEPARTMENT"] = DBNull.Value;
				Assert.Equal("Y", stored.ToString("DEFAULT_DEPARTMENT"));
				DataRow added = department.NewDepartmentRow("D2");
				added["DEFAULT_DEPARTMENT"] = "N";
				// A new row has no stored value, so clearing it after N is expected to leave the
				// column null.
				added["DEFAULT_DEPARTMENT"] = DBNull.Value;
				Assert.True(added.IsNull("DEFAULT_DEPARTMENT"));
			}
		}

		/// <summary>The VAT save rules, run on rows made here.</summary>
		class VatSaveRules : Bridevel.Vmfg.Shared.VatDataDocument
		{
			/// <summary>
			/// Exposes the protected OnSaveRow for the VAT table so the test can run the save rule
			/// on single rows.
			/// </summary>
			public void SaveRow(DataRow row) => OnSaveRow("VAT", row);
		}

		/// <summary>
		/// Checks that saving a VAT rate fills EFFECTIVE_DATE with today only when it is empty.
		/// </summary>
		[Fact]
		public void ANewVatRateKeepsItsEffectiveDateAndGetsTodayOnlyWithoutOne()
		{
			DataSet dataSet = new DataSet();
			DataTable table = new DataTable("VAT");
			table.Columns.Add(new DataColumn("CODE", typeof(string)));
			table.Columns.Add(new DataColumn("EFFECTIVE_DATE", typeof(DateTime)));
			table.Columns.Add(new DataColumn("TAX_PERCENT", typeof(decimal)));
			dataSet.Tables.Add(table);
			DataRow dated = (DataRow)table.NewRow();
			dated["CODE"] = "V20";
			dated["EFFECTIVE_DATE"] = new DateTime(2026, 1, 5);
			dated["TAX_PERCENT"] = 20m;
			table.Rows.Add(dated);
			DataRow undated = (DataRow)table.NewRow();
			undated["CODE"] = "V7";
			undated["TAX_PERCENT"] = 7m;
			table.Rows.Add(undated);
			// The rows live in a table built by the test, not in the document's own data, and the
			// rules act only on the row they are given.
			VatSaveRules rules = new VatSaveRules();
			rules.SaveRow(dated);
			rules.SaveRow(undated);
			Assert.Equal(new DateTime(2026, 1, 5), dated["EFFECTIVE_DATE"]);
			// The undated rate is expected to get today's date, while the dated one keeps the date
			// it was given.
			Assert.Equal(DateTime.Today, undated["EFFECTIVE_DATE"]);
		}

		/// <summary>The employee photo save and load rules, on EMPLOYEE and EMPLOYEE_BINARY tables made here, below dataspace 6.5.4.</summary>
		class EmployeePhotoRules : Bridevel.Vmfg.Shared.EmployeesDataDocument
		{
			/// <summary>
			/// Reports an older dataspace version so that the photo rules run on their older path.
			/// </summary>
			class OldApplGlobal : Bridevel.Vmfg.Shared.ApplGlobal
			{
				protected override void LoadDefaultSchema()
				{
					dataSet = new DataSet();
					dataSet.DataspaceVersion = "6.5.0";
				}
			}

			/// <summary>
			/// Holds the EMPLOYEE and EMPLOYEE_BINARY tables passed to the save and load rules; it
			/// is separate from the document's own dataSet.
			/// </summary>
			readonly DataSet data = new DataSet();

			public EmployeePhotoRules()
			{
				// The private applGlobal field is declared on EmployeesDataDocument, so it is set
				// through that type, and it must be in place before any rule runs.
				typeof(Bridevel.Vmfg.Shared.EmployeesDataDocument).GetField("applGlobal", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(this, new OldApplGlobal());
				DataTable employee = new DataTable("EMPLOYEE");
				employee.Columns.Add(new DataColumn("TYPE", typeof(string)));
				employee.Columns.Add(new DataColumn("ACTIVE", typeof(string)));
				data.Tables.Add(employee);
				DataTable binary = new DataTable("EMPLOYEE_BINARY");
				binary.Columns.Add(new DataColumn("EMPLOYEE_ID", typeof(string)));
				binary.Columns.Add(new DataColumn("TYPE", typeof(string)));
				binary.Columns.Add(new DataColumn("BITS", typeof(byte[])));
				data.Tables.Add(binary);
			}

			/// <summary>
			/// Adds a photo row for one employee and accepts it, so it looks like a row already
			/// stored and later edits show as changes.
			/// </summary>
			public DataRow StoredPhoto(string employeeId, byte[] bits)
			{
				DataRow row = (DataRow)data.Tables["EMPLOYEE_BINARY"].NewRow();
				row["EMPLOYEE_ID"] = employeeId;
				row["TYPE"] = "B";
				// A null array is stored as DBNull, which lets a test make a stored row that has
				// no bytes.
				row["BITS"] = bits == null ? (object)DBNull.Value : bits;
				data.Tables["EMPLOYEE_BINARY"].Rows.Add(row);
				row.AcceptChanges();
				return row;
			}

			/// <summary>
			/// Hands the test tables to the protected save and load hooks; AfterLoad passes an
			/// empty argument array.
			/// </summary>
			public void BeforeSave() => OnBeforeSave(data);
			public void AfterLoad() => OnAfterLoad(data, new object[0]);
		}

		/// <summary>
		/// Encodes a 2 by 2 bitmap in the given format and returns the encoded bytes, so each test
		/// gets a real image of a known type.
		/// </summary>
		static byte[] Picture(System.Drawing.Imaging.ImageFormat format)
		{
			using (System.Drawing.Bitmap image = new System.Drawing.Bitmap(2, 2))
			using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
			{
				image.Save(stream, format);
				return stream.ToArray();
			}
		}

		/// <summary>
		/// Checks the two save cases on stored rows: new bytes are wrapped before writing, and
		/// bytes set to null cause the row to be deleted.
		/// </summary>
		[Fact]
		public void AnUploadedPhotoIsWrappedAndAClearedOneDroppedBeforeTheRowsAreWritten()
		{
			EmployeePhotoRules rules = new EmployeePhotoRules();
			byte[] photo = Picture(System.Drawing.Imaging.ImageFormat.Bmp);
			// This row is stored without bytes and then given the photo, so its change is an
			// upload.
			DataRow uploaded = rules.StoredPhoto("E1", null);
			uploaded["BITS"] = photo;
			// This row is stored with the photo and then cleared, so its change is a removal.
			DataRow cleared = rules.StoredPhoto("E2", photo);
			cleared["BITS"] = DBNull.Value;
			rules.BeforeSave();
			Assert.StartsWith("GUPTA:BMP", System.Text.Encoding.ASCII.GetString((byte[])uploaded["BITS"]));
			Assert.Equal(photo.Length + 18, ((byte[])uploaded["BITS"]).Length);
			// The cleared row is expected to be marked deleted instead of being written with null
			// bytes.
			Assert.Equal(System.Data.DataRowState.Deleted, cleared.RowState);
		}

		/// <summary>
		/// Checks that bytes wrapped on save are unwrapped on load into the same bytes that were
		/// uploaded.
		/// </summary>
		[Fact]
		public void APhotoStoredUnderTheBareTagLoadsBackAsTheUploadedPicture()
		{
			EmployeePhotoRules rules = new EmployeePhotoRules();
			byte[] photo = Picture(System.Drawing.Imaging.ImageFormat.Png);
			DataRow row = rules.StoredPhoto("E1", null);
			row["BITS"] = photo;
			rules.BeforeSave();
			// Accepting changes stands for the write, so the wrapped bytes become the stored value
			// that the load rule reads.
			row.AcceptChanges();
			// The load rule is expected to strip the wrapping and leave exactly the PNG bytes.
			rules.AfterLoad();
			Assert.Equal(photo, (byte[])row["BITS"]);
		}

		/// <summary>
		/// Checks that loading does not fail on a stored photo row whose BITS is null, and leaves
		/// it null.
		/// </summary>
		[Fact]
		public void AnEmployeeWithAStoredPhotoRowWithoutBytesLoads()
		{
			EmployeePhotoRules rules = new EmployeePhotoRules();
			DataRow row = rules.StoredPhoto("E1", null);
			rules.AfterLoad();
			Assert.True(row.IsNull("BITS"));
		}

		/// <summary>Sets a private field of an ERP object, found on its own class or a base class.</summary>
		static void SetErpField(object target, string name, object value)
		{
			// Walks from the runtime type up through each base type, because a private field
			// declared on a base class is not returned by GetField on a derived type.
			for (Type type = target.GetType(); type != null; type = type.BaseType)
			{
				// DeclaredOnly limits the lookup to fields declared on the type being checked, so
				// the first match is the one nearest the runtime type.
				FieldInfo field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
				if (field != null)
				{
					field.SetValue(target, value);
					return;
				}
			}
			// Thrown only when no type in the chain declares the field, naming the runtime type
			// and the field.
			throw new MissingFieldException(target.GetType().Name, name);
		}

		/// <summary>Opens the test database as the ORACLE instance of its name, runs the test on it and closes it.</summary>
		static void OnVmfgInstance(InfVDatabase db, Action<string> test)
		{
			// The database name serves both as the Dbms instance name and as the database part of
			// the connection target.
			var settings = db.Settings();
			Dbms.OpenDirect(settings.DatabaseName, "ORACLE", "", settings.Server + "/" + settings.DatabaseName, settings.OwnerUser, settings.OwnerPassword);
			// The instance is closed in finally, so a failing assertion still leaves no open
			// instance behind for the next test.
			try
			{
				test(settings.DatabaseName);
			}
			finally
			{
				Dbms.Close(settings.DatabaseName);
			}
		}

		/// <summary>The receipt check of an inventory transaction, with its work order and engineering change queries on a test database.</summary>
		[Fact]
		public void AReceiptIsNotRefusedForAPendingEngineeringChangeThatLocksNothing()
		{
			using (var db = new InfVDatabase())
			{
				// The only ECN is pending but its single detail has LOCK_NOTIFY N, so it locks
				// nothing for operation 10, piece 1.
				db.Run("SET ROLE " + InfVDatabase.Owner, "ALTER TABLE work_order ADD part_id varchar(30), ADD desired_qty numeric(20,8), ADD received_qty numeric(20,8), ADD warehouse_id varchar(30)",
					"CREATE TABLE ecn (id varchar(30) PRIMARY KEY, workorder_type varchar(1), workorder_base_id varchar(30), workorder_lot_id varchar(3), workorder_split_id varchar(3), workorder_sub_id varchar(3), status varchar(1))",
					"CREATE TABLE ecn_detail (ecn_id varchar(30), workorder_sub_id varchar(3), operation_seq_no integer, piece_no integer, lock_notify varchar(1))",
					"CREATE TABLE demand_supply_link (id integer PRIMARY KEY, supply_type varchar(2), supply_base_id varchar(30), supply_lot_id varchar(3), supply_split_id varchar(3), supply_sub_id varchar(3), supply_part_id varchar(30), demand_type varchar(2), allocated_qty numeric(20,8), issued_qty numeric(20,8))",
					"INSERT INTO work_order (type, base_id, lot_id, split_id, sub_id, part_id, desired_qty, received_qty, warehouse_id) VALUES ('W', 'WO1', '1', '0', '0', 'P1', 10, 0, 'MAIN')",
					"INSERT INTO ecn VALUES ('E1', 'W', 'WO1', '1', '0', '0', 'P')",
					"INSERT INTO ecn_detail VALUES ('E1', '0', 10, 1, 'N')");
				// Runs the check against the instance opened on the test database, passing its
				// name in as instance.
				OnVmfgInstance(db, instance =>
				{
					var transaction = new Bridevel.Vmfg.Inventory.InventoryTransactionDataTransaction();
					// The transaction is made with no arguments, so its instance name and working
					// data set are set by reflection.
					SetErpField(transaction, "databaseInstanceName", instance);
					SetErpField(transaction, "workDataSet", new DataSet());
					Query workOrder = transaction.NewQuery(), ecn = transaction.NewQuery(), ecnDetail = transaction.NewQuery();
					// These prepared queries are placed in the transaction's private fields below;
					// the ECN detail query matches only rows with LOCK_NOTIFY Y.
					workOrder.Prepare("select PART_ID, DESIRED_QTY, RECEIVED_QTY, WAREHOUSE_ID from VMFG.WORK_ORDER where TYPE = 'W' and BASE_ID = ? and LOT_ID = ? and SPLIT_ID = ? and SUB_ID = '0'");
					ecn.Prepare("select ID from VMFG.ECN where WORKORDER_TYPE = ? and WORKORDER_BASE_ID = ? and WORKORDER_LOT_ID = ? and WORKORDER_SPLIT_ID = ? and WORKORDER_SUB_ID = '0' and STATUS = 'P'");
					ecnDetail.Prepare("select ECN_ID from VMFG.ECN_DETAIL where ECN_ID = ? and WORKORDER_SUB_ID = ? and OPERATION_SEQ_NO = ? and PIECE_NO = ? and LOCK_NOTIFY = 'Y'");
					SetErpField(transaction, "workOrderQuery", workOrder);
					SetErpField(transaction, "ecnQuery", ecn);
					SetErpField(transaction, "ecnDetailQuery", ecnDetail);

					DataTable input = new DataTable("INVENTORY_TRANS");
					foreach (string column in new[] { "WORKORDER_BASE_ID", "WORKORDER_LOT_ID", "WORKORDER_SPLIT_ID", "WORKORDER_SUB_ID", "PART_ID", "TO_WAREHOUSE_ID" })
						input.Columns.Add(new DataColumn(column, typeof(string)));
					input.Columns.Add(new DataColumn("OPERATION_SEQ_NO", typeof(int)));
					input.Columns.Add(new DataColumn("REQ_PIECE_NO", typeof(int)));
					input.Columns.Add(new DataColumn("QTY", typeof(decimal)));
					DataRow receipt = (DataRow)input.NewRow();
					receipt["WORKORDER_BASE_ID"] = "WO1";
					receipt["WORKORDER_LOT_ID"] = "1";
					receipt["WORKORDER_SPLIT_ID"] = "0";
					receipt["WORKORDER_SUB_ID"] = "0";
					receipt["OPERATION_SEQ_NO"] = 10;
					receipt["REQ_PIECE_NO"] = 1;
					receipt["QTY"] = 4m;
					input.Rows.Add(receipt);

					// ValidateReceipt is private and is invoked by reflection; any UserException
					// it raises would reach the test wrapped in a TargetInvocationException.
					typeof(Bridevel.Vmfg.Inventory.InventoryTransactionDataTransaction).GetMethod("ValidateReceipt", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(transaction, new object[] { receipt });
					// Besides not refusing the receipt, the check is expected to fill PART_ID and
					// TO_WAREHOUSE_ID from work order WO1.
					Assert.Equal("P1", receipt.ToString("PART_ID"));
					Assert.Equal("MAIN", receipt.ToString("TO_WAREHOUSE_ID"));
				});
			}
		}

		/// <summary>
		/// Checks that a warehouse WIP VAS row takes any ID found in the service table and refuses
		/// one that is not there.
		/// </summary>
		[Fact]
		public void AWarehouseServiceRowTakesAnyServiceOfTheServiceTable()
		{
			using (var db = new InfVDatabase())
			{
				// Warehouse W1 is the only row given in its tables; the service table is not
				// created here, only given a PAINT row.
				db.Run("SET ROLE " + InfVDatabase.Owner,
					"CREATE TABLE warehouse (id varchar(30) PRIMARY KEY, site_id varchar(30), region_id varchar(30), country_id varchar(30), customer_id varchar(30), vendor_id varchar(30), def_lbl_format_id varchar(30), independent varchar(1), vdw_installed varchar(1), inv_not_shared varchar(1), mrp_exempt varchar(1), wip_vas varchar(1), consigned_type varchar(1))",
					"CREATE TABLE location (warehouse_id varchar(30), id varchar(30), type varchar(1), customer_id varchar(30), vendor_id varchar(30), PRIMARY KEY (warehouse_id, id))",
					"CREATE TABLE transit_time (from_warehouse_id varchar(30), to_warehouse_id varchar(30), days integer, PRIMARY KEY (from_warehouse_id, to_warehouse_id))",
					"CREATE TABLE warehouse_wip_vas (warehouse_id varchar(30), part_id varchar(30), wip_vas_id varchar(30), unit_price numeric(20,8), PRIMARY KEY (warehouse_id, part_id, wip_vas_id))",
					"CREATE TABLE region (id varchar(30) PRIMARY KEY)",
					"CREATE TABLE country (id varchar(30) PRIMARY KEY)",
					"INSERT INTO warehouse (id, site_id) VALUES ('W1', 'S1')",
					"INSERT INTO service (id, description) VALUES ('PAINT', 'Painting')");
				OnVmfgInstance(db, instance =>
				{
					var warehouse = new Bridevel.Vmfg.Inventory.Warehouse(instance);
					warehouse.Load("W1");
					// PAINT exists in the service table, so the row is created and keeps it as
					// WIP_VAS_ID.
					Assert.Equal("PAINT", warehouse.NewWarehouseWipVasRow("W1", "P1", "PAINT").ToString("WIP_VAS_ID"));
					// NOPE is in no table, so creating the row is expected to fail with
					// WipVasIDNotFound.
					Assert.Equal("WipVasIDNotFound", Assert.Throws<UserException>(() => warehouse.NewWarehouseWipVasRow("W1", "P1", "NOPE")).MessageName);
				});
			}
		}

		/// <summary>
		/// Checks that a receipt on a work order writes one distribution row for the demand link
		/// that the work order supplies.
		/// </summary>
		[Fact]
		public void AWorkOrderReceiptIsDistributedToTheDemandLinksItSupplies()
		{
			using (var db = new InfVDatabase())
			{
				// Link 5 has work order WO1 lot 1 as its supply and a requirement of WO2 as its
				// demand, with 6 allocated and nothing received yet.
				db.Run("SET ROLE " + InfVDatabase.Owner,
					"CREATE TABLE demand_supply_link (id integer PRIMARY KEY, supply_type varchar(2), supply_base_id varchar(30), supply_lot_id varchar(3), supply_split_id varchar(3), supply_sub_id varchar(3), supply_part_id varchar(30), supply_mode varchar(1), demand_type varchar(2), demand_base_id varchar(30), demand_lot_id varchar(3), demand_split_id varchar(3), demand_sub_id varchar(3), demand_seq_no integer, demand_no integer, demand_part_id varchar(30), allocated_qty numeric(20,8), received_qty numeric(20,8), issued_qty numeric(20,8))",
					"CREATE TABLE requirement (workorder_type varchar(1), workorder_base_id varchar(30), workorder_lot_id varchar(3), workorder_split_id varchar(3), workorder_sub_id varchar(3), operation_seq_no integer, piece_no integer, required_date timestamp, warehouse_id varchar(30), length numeric(20,8), width numeric(20,8), height numeric(20,8), calc_qty numeric(20,8), issued_qty numeric(20,8), allocated_qty numeric(20,8), fulfilled_qty numeric(20,8), part_id varchar(30), status varchar(1))",
					"CREATE TABLE operation (workorder_type varchar(1), workorder_base_id varchar(30), workorder_lot_id varchar(3), workorder_split_id varchar(3), workorder_sub_id varchar(3), sequence_no integer, sched_finish_date timestamp, calc_end_qty numeric(20,8), completed_qty numeric(20,8), allocated_qty numeric(20,8), fulfilled_qty numeric(20,8), service_part_id varchar(30), status varchar(1))",
					"CREATE TABLE customer_order (id varchar(30) PRIMARY KEY, desired_ship_date timestamp)",
					"CREATE TABLE cust_order_line (cust_order_id varchar(30), line_no integer, desired_ship_date timestamp, order_qty numeric(20,8), total_shipped_qty numeric(20,8), allocated_qty numeric(20,8), fulfilled_qty numeric(20,8), line_status varchar(1), part_id varchar(30))",
					"CREATE TABLE cust_line_del (cust_order_id varchar(30), cust_order_line_no integer, del_sched_line_no integer, desired_ship_date timestamp, order_qty numeric(20,8), shipped_qty numeric(20,8), allocated_qty numeric(20,8), fulfilled_qty numeric(20,8))",
					"CREATE TABLE ibt (id varchar(30) PRIMARY KEY, desired_recv_date timestamp)",
					"CREATE TABLE ibt_line (ibt_id varchar(30), line_no integer, order_qty numeric(20,8), received_qty numeric(20,8), dem_allocated_qty numeric(20,8), dem_fulfilled_qty numeric(20,8), line_status varchar(1), part_id varchar(30))",
					"ALTER TABLE part_warehouse ADD available_qty numeric(20,8), ADD committed_co numeric(20,8), ADD committed_ibt numeric(20,8), ADD committed_req numeric(20,8)",
					"CREATE TABLE inv_receipt_dist (inv_trans_id integer, demand_supply_id integer, qty numeric(20,8))",
					"INSERT INTO requirement (workorder_type, workorder_base_id, workorder_lot_id, workorder_split_id, workorder_sub_id, operation_seq_no, piece_no, required_date, part_id, status) VALUES ('W', 'WO2', '1', '0', '0', 10, 1, '2026-02-01', 'P1', 'R')",
					"INSERT INTO demand_supply_link VALUES (5, 'WO', 'WO1', '1', '0', '0', 'P1', 'A', 'RQ', 'WO2', '1', '0', '0', 10, 1, 'P1', 6, 0, 0)");
				OnVmfgInstance(db, instance =>
				{
					var transaction = new Bridevel.Vmfg.Inventory.InventoryTransactionDataTransaction();
					SetErpField(transaction, "databaseInstanceName", instance);
					// The demand-supply link helper is prepared on the instance and placed in the
					// private dsl field before the distribution runs.
					var links = new Bridevel.Vmfg.Shared._DemandSupplyLink(instance);
					links.Prepare();
					SetErpField(transaction, "dsl", links);
					// The updater for INV_RECEIPT_DIST is prepared here and placed in a private
					// field, and the distribution rows are written through it.
					Updater receiptDist = Dbms.Updater(instance, "VMFG", "INV_RECEIPT_DIST");
					receiptDist.Prepare("insert into INV_RECEIPT_DIST (INV_TRANS_ID,DEMAND_SUPPLY_ID, QTY)");
					SetErpField(transaction, "updaterInvReceiptDist", receiptDist);

					DataTable inventory = new DataTable("_INVENTORY");
					foreach (string column in new[] { "WORKORDER_BASE_ID", "WORKORDER_LOT_ID", "WORKORDER_SPLIT_ID", "WORKORDER_SUB_ID" })
						inventory.Columns.Add(new DataColumn(column, typeof(string)));
					inventory.Columns.Add(new DataColumn("QTY", typeof(decimal)));
					inventory.Columns.Add(new DataColumn("TRANSACTION_ID", typeof(int)));
					// The receipt is for 4 units of WO1, under transaction ID 77.
					inventory.Rows.Add("WO1", "1", "0", "0", 4m, 77);

					typeof(Bridevel.Vmfg.Inventory.InventoryTransactionDataTransaction).GetMethod("UpdateDemandSupplyLinkReceipt", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(transaction, new object[] { inventory.Rows[0] });
					// Exactly one row is expected: transaction 77, link 5, quantity 4, so the
					// whole receipt goes to link 5, which has 6 allocated.
					Assert.Equal("77 5 4", string.Join(" ", Assert.Single(db.Rows("SELECT inv_trans_id, demand_supply_id, qty::int FROM inv_receipt_dist"))));
				});
			}
		}

		/// <summary>
		/// Checks that an IBT shipment writes a transfer distribution row for the supply link of
		/// its line, with the shipped quantity.
		/// </summary>
		[Fact]
		public void AnIbtShipmentDistributesToEachSupplyLinkItsAssignedQuantity()
		{
			using (var db = new InfVDatabase())
			{
				db.Run("SET ROLE " + InfVDatabase.Owner,
					"ALTER TABLE work_order ADD sched_finish_date timestamp, ADD desired_want_date timestamp, ADD part_id varchar(30), ADD desired_qty numeric(20,8), ADD received_qty numeric(20,8), ADD allocated_qty numeric(20,8), ADD fulfilled_qty numeric(20,8)",
					"CREATE TABLE co_product (workorder_type varchar(1), workorder_base_id varchar(30), workorder_lot_id varchar(3), workorder_split_id varchar(3), workorder_sub_id varchar(3), part_id varchar(30), desired_qty numeric(20,8), received_qty numeric(20,8), allocated_qty numeric(20,8), fulfilled_qty numeric(20,8), line_status varchar(1))",
					"ALTER TABLE purc_order_line ADD desired_recv_date timestamp, ADD allocated_qty numeric(20,8), ADD fulfilled_qty numeric(20,8)",
					"ALTER TABLE purc_line_del ADD desired_recv_date timestamp, ADD order_qty numeric(20,8), ADD received_qty numeric(20,8), ADD allocated_qty numeric(20,8), ADD fulfilled_qty numeric(20,8)",
					"CREATE TABLE ibt (id varchar(30) PRIMARY KEY, from_whse_id varchar(30), desired_recv_date timestamp)",
					"CREATE TABLE ibt_line (ibt_id varchar(30), line_no integer, part_id varchar(30), order_qty numeric(20,8), received_qty numeric(20,8), sup_allocated_qty numeric(20,8), sup_fulfilled_qty numeric(20,8), line_status varchar(1))",
					"ALTER TABLE part_warehouse ADD available_qty numeric(20,8), ADD committed_co numeric(20,8), ADD committed_req numeric(20,8), ADD committed_ibt numeric(20,8)",
					"CREATE TABLE demand_supply_link (id integer PRIMARY KEY, supply_type varchar(2), supply_base_id varchar(30), supply_lot_id varchar(3), supply_split_id varchar(3), supply_sub_id varchar(3), supply_seq_no integer, supply_no integer, supply_part_id varchar(30), demand_type varchar(2), demand_base_id varchar(30), demand_seq_no integer, allocated_qty numeric(20,8), received_qty numeric(20,8), issued_qty numeric(20,8))",
					"CREATE TABLE inv_trans_dist (in_trans_id integer, out_trans_id integer, dist_qty numeric(20,8), demand_supply_id integer)",
					"INSERT INTO part_warehouse (part_id, warehouse_id, available_qty) VALUES ('P1', 'W1', 5)",
					"INSERT INTO demand_supply_link (id, supply_type, supply_base_id, supply_part_id, demand_type, demand_base_id, demand_seq_no, allocated_qty, received_qty, issued_qty) VALUES (7, 'I', 'W1', 'P1', 'WH', 'T1', 1, 5, 5, 0)");
				OnVmfgInstance(db, instance =>
				{
					var transaction = new Bridevel.Vmfg.Inventory.IbtShipmentDataTransaction();
					SetErpField(transaction, "databaseInstanceName", instance);
					// The in and out transaction IDs are set directly; they are expected back in
					// the distribution row as 21 and 20.
					SetErpField(transaction, "inTransID", 21);
					SetErpField(transaction, "outTransID", 20);

					// One row serves as both the shipment line (IBT_LINE_NO, STOCK_QTY) and its IBT line (LINE_NO).
					DataTable line = new DataTable("IBT_SHIPMENT_LINE");
					line.Columns.Add(new DataColumn("IBT_ID", typeof(string)));
					line.Columns.Add(new DataColumn("IBT_LINE_NO", typeof(int)));
					line.Columns.Add(new DataColumn("LINE_NO", typeof(int)));
					line.Columns.Add(new DataColumn("STOCK_QTY", typeof(decimal)));
					line.Rows.Add("T1", 1, 1, 3m);

					typeof(Bridevel.Vmfg.Inventory.IbtShipmentDataTransaction).GetMethod("DoDemandSupplyLink", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(transaction, new object[] { line.Rows[0], line.Rows[0] });
					// The single row expected holds in transaction 21, out transaction 20,
					// quantity 3 and link 7, so 3 of the 5 allocated go to link 7.
					Assert.Equal("21 20 3 7", string.Join(" ", Assert.Single(db.Rows("SELECT in_trans_id, out_trans_id, dist_qty::int, demand_supply_id FROM inv_trans_dist"))));
				});
			}
		}

		/// <summary>
		/// Checks that the save rule for a deleted IBT traceability row leaves the demand-supply
		/// link of its line in place.
		/// </summary>
		[Fact]
		public void DeletingAnIbtTraceabilityRowKeepsTheSourcingLinksOfItsLine()
		{
			using (var db = new InfVDatabase())
			{
				db.Run("SET ROLE " + InfVDatabase.Owner,
					"CREATE TABLE demand_supply_link (id integer PRIMARY KEY, supply_type varchar(2), supply_base_id varchar(30), supply_seq_no integer, demand_type varchar(2), demand_base_id varchar(30), demand_seq_no integer)",
					"INSERT INTO demand_supply_link VALUES (7, 'I', 'W1', null, 'WH', 'T1', 1)");
				OnVmfgInstance(db, instance =>
				{
					var document = new Bridevel.Vmfg.Inventory.IbtDataDocument();
					SetErpField(document, "databaseInstanceName", instance);
					DataTable traceability = new DataTable("IBT_LINE_TRC_CTL");
					traceability.Columns.Add(new DataColumn("IBT_ID", typeof(string)));
					traceability.Columns.Add(new DataColumn("IBT_LINE_NO", typeof(int)));
					traceability.Rows.Add("T1", 1);
					// Accepting first makes the row a stored one, so the Delete below marks it
					// deleted while its values stay readable for the save rule.
					traceability.AcceptChanges();
					traceability.Rows[0].Delete();

					// OnSaveRow is invoked by reflection on the deleted row, just as a save would
					// pass it.
					typeof(Bridevel.Vmfg.Inventory.IbtDataDocument).GetMethod("OnSaveRow", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(document, new object[] { "IBT_LINE_TRC_CTL", traceability.Rows[0] });
					// Link 7 is expected to be the only row left, so the deletion did not remove
					// the sourcing link.
					Assert.Single(db.Rows("SELECT id FROM demand_supply_link"));
				});
			}
		}

		/// <summary>Currency profile saves of an order in the system currency: without a currency linked to its entity, then with it tracked.</summary>
		[Fact]
		public void ACurrencyProfileRebuildsTheDetailOfAnOrderFromTheCurrenciesOfItsEntityAndFailsWithoutThem()
		{
			using (var db = new InfVDatabase())
			{
				// The order detail starts with one US row of amount 50 for CO1, and no link
				// between US and entity E1 exists yet.
				db.Run("SET ROLE " + InfVDatabase.Owner,
					"CREATE TABLE cust_order_curr (cust_order_id varchar(30), currency_id varchar(30), sell_rate numeric(20,8), buy_rate numeric(20,8), amount numeric(20,8))",
					"CREATE TABLE currency_exchange (currency_id varchar(30), effective_date timestamp, sell_rate numeric(20,8), buy_rate numeric(20,8))",
					"INSERT INTO cust_order_curr VALUES ('CO1', 'US', 1, 1, 50)");
				OnVmfgInstance(db, instance =>
				{
					// Builds a fresh prepared profile on each call, so a failed save leaves
					// nothing for the next attempt to reuse.
					void Save()
					{
						var profile = new Bridevel.Vmfg.Shared._CurrencyProfile(instance);
						profile.Prepare();
						DataRow entry = profile.NewInputRow(1);
						entry["DOCUMENT_TYPE"] = "CUSTOMER_ORDER";
						entry["DOCUMENT_ID"] = "CO1";
						entry["DOCUMENT_CURR_ID"] = "US";
						entry["DOCUMENT_DATE"] = new DateTime(2026, 1, 10);
						entry["DOCUMENT_AMOUNT"] = 100m;
						entry["ENTITY_ID"] = "E1";
						profile.Save();
					}
					// Returns the single detail row of CO1 as currency and whole amount;
					// Assert.Single fails if the save left zero rows or more than one.
					string Detail() => string.Join(" ", Assert.Single(db.Rows("SELECT currency_id, amount::int FROM cust_order_curr WHERE cust_order_id = 'CO1'")));

					// Without US linked to E1, saving is expected to fail with CurrencyNotFound.
					Assert.Equal("CurrencyNotFound", Assert.Throws<UserException>(() => Save()).MessageName);
					// The failed save leaves the old US 50 detail as it was.
					Assert.Equal("US 50", Detail());
					db.Run("INSERT INTO currency_entity VALUES ('US', 'E1', 'Y')");
					Save();
					// With the link in place the detail is rebuilt from the order amount of 100,
					// replacing the old 50 rather than adding a row.
					Assert.Equal("US 100", Detail());
				});
			}
		}

		/// <summary>
		/// Runs the same rate check for the payable and the receivable reporting documents.
		/// </summary>
		[Theory]
		[InlineData("VrPayable")]
		[InlineData("VrReceivable")]
		public void AForeignInvoiceForReportingIsRefusedWithoutARateOnOrBeforeItsInvoiceDate(string document)
		{
			using (var db = new InfVDatabase())
			{
				// The only EUR rate for E1 takes effect after the invoice date used below, so no
				// rate is on or before that date.
				db.Run("SET ROLE " + InfVDatabase.Owner,
					"CREATE TABLE currency_exchange (currency_id varchar(30), entity_id varchar(30), effective_date timestamp, buy_rate numeric(20,8), sell_rate numeric(20,8))",
					"INSERT INTO currency_exchange VALUES ('EUR', 'E1', '2026-03-01', 1.1, 1.1)");
				OnVmfgInstance(db, instance =>
				{
					// The document type is found by name in the assembly that holds SFPayables,
					// built from the document name and the DataDocument suffix.
					Type type = typeof(SFPayables).Assembly.GetType("Bridevel.Vmfg.Financials." + document + "DataDocument");
					var rules = (DataDocument)Activator.CreateInstance(type);
					SetErpField(rules, "databaseInstanceName", instance);
					var applGlobal = new Bridevel.Vmfg.Shared.ApplGlobal(instance);
					applGlobal.Load();
					// ApplGlobal is loaded from the test database and set on the document, as the
					// rate lookup reads from it.
					SetErpField(rules, "applGlobal", applGlobal);
					Query rates = rules.NewQuery();
					// The rate query matches rates on or before the given date for the entity,
					// newest first.
					rates.Prepare("select SELL_RATE from VMFG.CURRENCY_EXCHANGE where CURRENCY_ID = ? and EFFECTIVE_DATE <= ? and ENTITY_ID = ? order by EFFECTIVE_DATE DESC");
					SetErpField(rules, "convToSysCurrQuery", rates);

					DataTable header = new DataTable("VR_PAYABLE_HDR");
					header.Columns.Add(new DataColumn("CURRENCY_ID", typeof(string)));
					header.Columns.Add(new DataColumn("INVOICE_DATE", typeof(DateTime)));
					header.Columns.Add(new DataColumn("ENTITY_ID", typeof(string)));
					header.Columns.Add(new DataColumn("SELL_RATE", typeof(decimal)));
					// The header is in EUR for entity E1, with a sell rate of 1 already set.
					header.Rows.Add("EUR", new DateTime(2026, 2, 1), "E1", 1m);

					// Reflection wraps the exception thrown by LookupSellRate in a
					// TargetInvocationException, so the UserException is read from InnerException.
					var error = Assert.Throws<TargetInvocationException>(() => type.GetMethod("LookupSellRate", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(rules, new object[] { header.Rows[0] }));
					// The message name starts with the document name, such as
					// VrPayable_ExchangeRateNotFound.
					Assert.Equal(document + "_ExchangeRateNotFound", Assert.IsType<UserException>(error.InnerException).MessageName);
				});
			}
		}

		/// <summary>
		/// Checks that saving a payable line tied to a received purchase order keeps the GL account
		/// entered on the line.
		/// </summary>
		[Fact]
		public void APayableLineOnAPurchaseOrderKeepsItsGLAccount()
		{
			using (var db = new InfVDatabase())
			{
				db.Run("SET ROLE " + InfVDatabase.Owner, "ALTER TABLE payable_line ADD po_recv_qty numeric(20,8), ADD po_unit_price numeric(20,8), ADD po_disc_percent numeric(20,8)");
				db.Run(InfVTests.ReceivedPurchaseOrderLine);
				OnVmfgInstance(db, instance =>
				{
					// Payables is created by its full type name on the opened instance and used
					// only through reflection.
					var payables = (Bridevel.BusinessLogic.BusinessDocument)Dbms.CreateObject("Bridevel.Vmfg.Financials.Payables", new object[] { instance });
					// Call picks the overload by the runtime types of its arguments, so the
					// arguments cannot be null, and 1 as an int selects the number overload.
					object Call(string method, params object[] args) => payables.GetType().GetMethod(method, Array.ConvertAll(args, a => a.GetType())).Invoke(payables, args);
					Call("Load", "");
					var header = (DataRow)Call("NewPayableRow", "V9");
					header["VENDOR_ID"] = "V1";
					header["INVOICE_ID"] = "PO-INV";
					header["TYPE"] = "I";
					header["INVOICE_DATE"] = header["POSTING_DATE"] = new DateTime(2026, 1, 12);
					header["PAY_STATUS"] = "H";
					header["TOTAL_AMOUNT"] = 100m;
					header["SITE_ID"] = "S1";
					header["ENTITY_ID"] = "E1";
					header["PAYB_GL_ACCT_ID"] = "2000";
					header["CURRENCY_ID"] = "US";
					var line = (DataRow)Call("NewPayableLineRow", "V9", 1);
					line["AMOUNT"] = 100m;
					line["GL_ACCOUNT_ID"] = "5200";
					line["PURC_ORDER_ID"] = "PO1";
					line["PURC_ORDER_LINE_NO"] = 1;
					line["RECEIVER_ID"] = "RC1";
					line["RECEIVER_LINE_NO"] = 1;
					Call("Save");
					// The one stored payable line is expected to keep 5200, the account entered,
					// after the save.
					Assert.Equal("5200", Assert.Single(db.Rows("SELECT gl_account_id FROM payable_line"))[0]);
				});
			}
		}
	}
}

using System;
using System.Reflection;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.Vmfg.Financials;
using Xunit;

namespace Tests
{
	/// <summary>Rules of the ERP business objects (013 AlviRio, 020-023 Vmfg) that the InfV jobs rest on.</summary>
	public class AlviRioTests
	{
		[Fact]
		public void ObjectsCreatedByNameResolveToTheVmfgAndAlviRioAssemblies()
		{
			object vmfgQuery = AlviRio.Helpers.GetGeneralQueryObject("VMFG", "SAMPLEDB");
			Assert.IsType<Bridevel.Vmfg.Shared.GeneralQuery>(vmfgQuery);
			Assert.Equal("SAMPLEDB", ((Bridevel.BusinessLogic.BusinessObject)vmfgQuery).DatabaseInstanceName);
			Assert.IsType<AlviRio.GeneralQuery>(AlviRio.Helpers.GetGeneralQueryObject("BRIDEVEL", "BRIDEVEL"));
			Assert.IsType<SFPayables>(Dbms.CreateObject("Bridevel.Vmfg.Financials.SFPayables", new object[] { "SAMPLEDB" }));
		}

		/// <summary>SFPayables over PAYABLE and PAYABLE_LINE tables made here instead of read from a database.</summary>
		class InMemoryPayables : SFPayables
		{
			public InMemoryPayables() : base("NO_SUCH_INSTANCE") { }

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

		[Fact]
		public void PayableLinesNeedAVoucherAndNumberOnFromTheHighestLine()
		{
			using (InMemoryPayables payables = new InMemoryPayables())
			{
				Assert.Equal("ParentRecordNotFound", Assert.Throws<UserException>(() => payables.NewPayableLineRow("V1")).MessageName);
				payables.NewPayableRow("V1");
				payables.NewPayableLineRow("V1", 1);
				payables.NewPayableLineRow("V1", 5);
				Assert.Equal(6, payables.NewPayableLineRow("V1").ToInt32("LINE_NO"));
			}
		}

		[Fact]
		public void PurchaseOrderPriceOfAPayableLineIsProtected()
		{
			using (InMemoryPayables payables = new InMemoryPayables())
			{
				payables.NewPayableRow("V1");
				DataRow line = payables.NewPayableLineRow("V1", 1);
				Assert.Equal("ColumnProtected", Assert.Throws<UserException>(() => line["PO_UNIT_PRICE"] = 2m).MessageName);
				line["LINE_NO"] = 2;
				Assert.Equal(2, line.ToInt32("LINE_NO"));
			}
		}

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
				typeof(Bridevel.BusinessLogic.BusinessObject).GetField("dataSet", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(notation, dataSet);
				Assert.Equal("Cannot number a new link for note N1: the note is not loaded.",
					Assert.Throws<UserException>(() => notation.NewNotationLinkRow("N1")).Message);
			}
		}

		/// <summary>A NOTATION table made here instead of read from a database.</summary>
		class InMemoryNotation : AlviRio.Notation
		{
			protected override void LoadDefaultSchema()
			{
				dataSet = new DataSet();
				DataTable table = new DataTable("NOTATION");
				table.Columns.Add(new DataColumn("STATUS", typeof(string)));
				table.Columns.Add(new DataColumn("COMPLETED_DATE", typeof(DateTime)));
				dataSet.Tables.Add(table);
			}
		}

		[Fact]
		public void ClosingANoteAndGivingItACompletedDateKeepEachOtherInStep()
		{
			using (InMemoryNotation notation = new InMemoryNotation())
			{
				DataRow closed = (DataRow)notation.Tables["NOTATION"].NewRow();
				notation.Tables["NOTATION"].Rows.Add(closed);
				closed["STATUS"] = "CLOSED";
				Assert.Equal(DateTime.Today, closed["COMPLETED_DATE"]);
				DataRow dated = (DataRow)notation.Tables["NOTATION"].NewRow();
				notation.Tables["NOTATION"].Rows.Add(dated);
				dated["COMPLETED_DATE"] = new DateTime(2026, 1, 5);
				Assert.Equal("CLOSED", dated.ToString("STATUS"));
				Assert.Equal(new DateTime(2026, 1, 5), dated["COMPLETED_DATE"]);
			}
		}

		/// <summary>A TOOLBAR table made here instead of read from a database.</summary>
		class InMemoryToolbar : AlviRio.Toolbar
		{
			protected override void LoadDefaultSchema()
			{
				dataSet = new DataSet();
				DataTable table = new DataTable("TOOLBAR");
				foreach (string column in new[] { "ITEM_TYPE", "CLASS_NAME", "CLASS_FRIENDLY_NAME", "LIBRARY_NAME", "FORM_ARGS", "TOOL_TIP_TEXT", "INSTANCE_TYPE" })
					table.Columns.Add(new DataColumn(column, typeof(string)));
				dataSet.Tables.Add(table);
			}
		}

		[Fact]
		public void ChoosingTheProgramItemTypeClearsTheClassName()
		{
			using (InMemoryToolbar toolbar = new InMemoryToolbar())
			{
				DataRow item = (DataRow)toolbar.Tables["TOOLBAR"].NewRow();
				toolbar.Tables["TOOLBAR"].Rows.Add(item);
				item["ITEM_TYPE"] = "PROGRAM";
				Assert.True(item.IsNull("CLASS_NAME"));
				item["CLASS_NAME"] = "Bridevel.Vfin.Forms.OrderForm";
				Assert.Equal("VFIN", item.ToString("INSTANCE_TYPE"));
			}
		}
	}
}

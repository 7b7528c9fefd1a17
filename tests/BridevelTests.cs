using System;
using System.Globalization;
using System.Reflection;
using Bridevel.Data;
using Xunit;
using BridevelExpression = Bridevel.Expression.ExpressionProcessor;
using MathExpression = Bridevel.Math.Expression;

namespace Tests
{
	/// <summary>Rules of the ERP data layer (012 Bridevel) that the InfV jobs rest on.</summary>
	public class BridevelTests
	{
		static string[] Tokens(Lex lex)
		{
			var list = new System.Collections.Generic.List<string>();
			for (string t = lex.Next(); t.Length > 0; t = lex.Next())
				list.Add(t);
			return list.ToArray();
		}

		[Fact]
		public void SqlLexerSplitsOperatorsUppercasesWordsAndKeepsQuotedText()
		{
			string[] tokens = Tokens(new Lex("select id,name from vmfg.vendor where active_flag>='Y' and name = N'O''Neil'"));
			Assert.Equal(new[] { "SELECT", "ID", ",", "NAME", "FROM", "VMFG.VENDOR", "WHERE", "ACTIVE_FLAG", ">=", "'Y'", "AND", "NAME", "=", "N'O''Neil'" }, tokens);
		}

		[Fact]
		public void SqlLexerSeparatesDotsAndStripsQuotesWhenAsked()
		{
			Lex lex = new Lex("vmfg.payable_line; 'abc' N'x' count(*)") { DotIsSeparator = true, SemiColonIsSeparator = true, StripQuotesFromToken = true };
			Assert.Equal(new[] { "VMFG", ".", "PAYABLE_LINE", ";", "abc", "x", "COUNT(*)" }, Tokens(lex));
		}

		/// <summary>A query bound to an instance of the given provider and data source, without a connection.</summary>
		static Query QueryFor(string provider, string dataSource)
		{
			Instance instance = new Instance("TEST");
			typeof(Instance).GetField("provider", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(instance, provider);
			typeof(Instance).GetField("dataSource", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(instance, dataSource);
			typeof(Instance).GetMethod("SetConnectionString", BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null).Invoke(instance, null);
			return new Query(instance);
		}

		[Fact]
		public void ServerSlashDatabaseDataSourceSelectsLegacyDialect()
		{
			Assert.Equal(DbmsType.SqlServerLegacy, QueryFor("SQLSERVER", "srv/SAMPLEDB").Instance.DbmsType);
			Assert.Equal(DbmsType.OracleLegacy, QueryFor("ORACLE", "srv/ORCL").Instance.DbmsType);
			Assert.Throws<TargetInvocationException>(() => QueryFor("POSTGRES", "srv/db"));
		}

		[Fact]
		public void TranslatorWritesNullFunctionAndJoinsPerDialect()
		{
			const string sql = "select ifnull(p.TOTAL_AMOUNT, 0) from VMFG.PAYABLE p left outer join VMFG.VENDOR v on v.ID = p.VENDOR_ID where p.VOUCHER_ID = ?";
			string sqlServer = new StatementTranslator(QueryFor("SQLSERVER", "srv/db"), sql).TranslateStatement();
			string oracle = new StatementTranslator(QueryFor("ORACLE", "srv/db"), sql).TranslateStatement();

			Assert.Contains("ISNULL(P.TOTAL_AMOUNT, 0)", sqlServer);
			Assert.Contains("LEFT OUTER JOIN", sqlServer);
			Assert.Contains(" AS P", sqlServer);
			Assert.Contains("NVL(P.TOTAL_AMOUNT, 0)", oracle);
			Assert.DoesNotContain("JOIN", oracle);
			Assert.Contains("V.ID(+)", oracle);
			Assert.DoesNotContain(" AS P", oracle);
		}

		[Fact]
		public void CatalogTypesBindAsMatchingParameterTypes()
		{
			Assert.Equal(System.Data.DbType.Int64, Domain.ToDbType(DataType.Bigint));
			Assert.Equal(typeof(long), Domain.ToType(DataType.Bigint));
			Assert.Equal(System.Data.DbType.Int32, Domain.ToDbType(DataType.Boolean));
			Assert.Equal(DataType.Character, Domain.ToDataType("unknown"));
		}

		[Fact]
		public void MathExpressionHonoursPrecedenceAndAsksForUnknownSymbols()
		{
			MathExpression e = new MathExpression("2 + 3 * QTY ** 2");
			e.UnknownSymbol += (s, a) => a.SymbolValue = 4m;
			Assert.Equal(50m, e.Execute());
			Assert.Equal(20m, new MathExpression("(2 + 3) * 4").Execute());
		}

		[Fact]
		public void MathExpressionReportsASyntaxErrorInPlainWords()
		{
			DataManagerException ex = Assert.Throws<DataManagerException>(() => new MathExpression("(7 - ").Execute());
			Assert.Equal("The expression has a syntax error.", ex.Message);
		}

		[Fact]
		public void ExpressionProcessorComparesColumnValues()
		{
			BridevelExpression p = new BridevelExpression("AMOUNT > 100");
			p.UnknownSymbol += (s, a) => a.SymbolValue = a.SymbolName == "AMOUNT" ? 150m : null;
			object result = p.Execute();
			Assert.True(result is bool ? (bool)result : Convert.ToDecimal(result) != 0m);
		}

		[Fact]
		public void CurrencyAmountsRoundToTheCurrencyScaleAwayFromZero()
		{
			CultureInfo en = CultureInfo.GetCultureInfo("en-US");
			Assert.Equal(2, CurrencyInfo.GetScale("USD", en));
			Assert.Equal(0, CurrencyInfo.GetScale("XXX", en));
			Assert.Equal(2.35m, DataRow.DecimalRound(2.345m, CurrencyInfo.GetScale("USD", en)));
			Assert.Equal(-2.35m, DataRow.DecimalRound(-2.345m, CurrencyInfo.GetScale("EUR", en)));
			Assert.Throws<DataManagerException>(() => new CurrencyInfo("XXX", en));
		}

		static DataRow LoadedRow(decimal amount)
		{
			DataTable table = new DataTable("PAYABLE");
			table.Columns.Add(new DataColumn("VOUCHER_ID", typeof(string)));
			table.Columns.Add(new DataColumn("TOTAL_AMOUNT", typeof(decimal)));
			DataRow row = (DataRow)table.NewRow();
			row["VOUCHER_ID"] = "V1";
			row["TOTAL_AMOUNT"] = amount;
			table.Rows.Add(row);
			table.AcceptChanges();
			return row;
		}

		[Fact]
		public void DataRowTracksChangesAgainstTheOriginalValue()
		{
			DataRow row = LoadedRow(100m);
			Assert.True(row.IsUnchanged);
			Assert.False(row.IsChangedValue("TOTAL_AMOUNT"));

			row["TOTAL_AMOUNT"] = 150m;
			Assert.True(row.IsModified);
			Assert.True(row.IsChangedValue("TOTAL_AMOUNT"));
			Assert.False(row.IsChangedValue("VOUCHER_ID"));
			Assert.Equal(50m, row.ChangeInValue("TOTAL_AMOUNT"));
			Assert.Equal("100", row.ToOrigString("TOTAL_AMOUNT"));

			row["TOTAL_AMOUNT"] = 100m;
			Assert.False(row.IsChangedValue("TOTAL_AMOUNT"));
		}

		[Fact]
		public void NewDataRowCountsWholeValueAsChange()
		{
			DataTable table = LoadedRow(1m).Table as DataTable;
			DataRow row = (DataRow)table.NewRow();
			row["VOUCHER_ID"] = "V2";
			row["TOTAL_AMOUNT"] = 150m;
			table.Rows.Add(row);
			Assert.True(row.IsNew);
			Assert.True(row.IsChangedValue("TOTAL_AMOUNT"));
			Assert.Equal(150m, row.ChangeInValue("TOTAL_AMOUNT"));
		}
	}
}

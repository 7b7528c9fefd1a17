/*
 * Tests the Bridevel data layer one behaviour at a time, mostly in memory. Covered are the SQL
 * lexer and per-provider statement translation, copying a DataSet through BinaryFormatter, catalog
 * type mapping, both expression evaluators, range phrases, currency rounding and row change
 * tracking. QueryFor builds a Query without a connection by setting private Instance fields
 * through reflection. Two tests open a real connection through OpenDirect or a Database.config
 * file, and they set and restore ORACLE_HOME around it.
 */
using System;
using System.Globalization;
using System.Reflection;
using Bridevel.Data;
using Xunit;
using BridevelExpression = Bridevel.Expression.ExpressionProcessor;
using MathExpression = Bridevel.Math.Expression;

namespace Tests
{
	/// <summary>Rules of the ERP data layer (Bridevel) that the InfV jobs rest on.</summary>
	public class BridevelTests
	{
		/// <summary>
		/// Reads tokens until Next returns one of zero length, which this loop takes as the end of
		/// input, so the arrays below hold every token in order.
		/// </summary>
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
			// Default settings are used here. The expected tokens show that words are uppercased,
			// ">=" stays one token and a dotted name stays whole. Quoted text keeps its case, its
			// N prefix and its doubled quote.
			string[] tokens = Tokens(new Lex("select id,name from vmfg.vendor where active_flag>='Y' and name = N'O''Neil'"));
			Assert.Equal(new[] { "SELECT", "ID", ",", "NAME", "FROM", "VMFG.VENDOR", "WHERE", "ACTIVE_FLAG", ">=", "'Y'", "AND", "NAME", "=", "N'O''Neil'" }, tokens);
		}

		[Fact]
		public void SqlLexerSeparatesDotsAndStripsQuotesWhenAsked()
		{
			// With all three flags set, dots and semicolons become tokens of their own, and the
			// quotes and N prefix are removed from literals. COUNT(*) still comes back as one
			// uppercased token.
			Lex lex = new Lex("vmfg.payable_line; 'abc' N'x' count(*)") { DotIsSeparator = true, SemiColonIsSeparator = true, StripQuotesFromToken = true };
			Assert.Equal(new[] { "VMFG", ".", "PAYABLE_LINE", ";", "abc", "x", "COUNT(*)" }, Tokens(lex));
		}

		/// <summary>A query bound to an instance of the given provider and data source, without a connection.</summary>
		static Query QueryFor(string provider, string dataSource)
		{
			Instance instance = new Instance("TEST");
			// Both private fields must be set before SetConnectionString runs, so that the call
			// works from the given provider and data source and no connection is opened.
			typeof(Instance).GetField("provider", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(instance, provider);
			typeof(Instance).GetField("dataSource", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(instance, dataSource);
			// Type.EmptyTypes picks the parameterless overload. Invoke wraps anything the method
			// throws in TargetInvocationException, which the dialect test relies on.
			typeof(Instance).GetMethod("SetConnectionString", BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null).Invoke(instance, null);
			return new Query(instance);
		}

		[Fact]
		public void ServerSlashDatabaseDataSourceSelectsLegacyDialect()
		{
			// A "server/database" data source gives the legacy dialect for both SQLSERVER and
			// ORACLE. An unsupported provider fails inside SetConnectionString, so it surfaces as
			// the reflection wrapper exception.
			Assert.Equal(DbmsType.SqlServerLegacy, QueryFor("SQLSERVER", "srv/SAMPLEDB").Instance.DbmsType);
			Assert.Equal(DbmsType.OracleLegacy, QueryFor("ORACLE", "srv/ORCL").Instance.DbmsType);
			Assert.Throws<TargetInvocationException>(() => QueryFor("POSTGRES", "srv/db"));
		}

		[Fact]
		public void TranslatorWritesNullFunctionAndJoinsPerDialect()
		{
			// One statement exercises the null function, an outer join with table aliases and a
			// "?" parameter, so that the two dialect outputs can be compared side by side.
			const string sql = "select ifnull(p.TOTAL_AMOUNT, 0) from VMFG.PAYABLE p left outer join VMFG.VENDOR v on v.ID = p.VENDOR_ID where p.VOUCHER_ID = ?";
			string sqlServer = new StatementTranslator(QueryFor("SQLSERVER", "srv/db"), sql).TranslateStatement();
			string oracle = new StatementTranslator(QueryFor("ORACLE", "srv/db"), sql).TranslateStatement();

			// SQLSERVER keeps the ANSI join and writes aliases with AS. ORACLE has no JOIN
			// keyword: it marks the joined table's column with (+) and writes no AS.
			Assert.Contains("ISNULL(P.TOTAL_AMOUNT, 0)", sqlServer);
			Assert.Contains("LEFT OUTER JOIN", sqlServer);
			Assert.Contains(" AS P", sqlServer);
			Assert.Contains("NVL(P.TOTAL_AMOUNT, 0)", oracle);
			Assert.DoesNotContain("JOIN", oracle);
			Assert.Contains("V.ID(+)", oracle);
			Assert.DoesNotContain(" AS P", oracle);
		}

		[Fact]
		public void TranslatorTakesBracketedTermsHavingConditionsUnionAfterGroupAndSysdateInConditions()
		{
			Query sqlServer = QueryFor("SQLSERVER", "srv/db");
			// Spaces are placed inside brackets, so "(p.PAID_AMOUNT + p.DISCOUNT_TAKEN)" becomes
			// "( P.PAID_AMOUNT + P.DISCOUNT_TAKEN )".
			Assert.Contains("P.TOTAL_AMOUNT - ( P.PAID_AMOUNT + P.DISCOUNT_TAKEN )", new StatementTranslator(sqlServer,
				"select p.TOTAL_AMOUNT - (p.PAID_AMOUNT + p.DISCOUNT_TAKEN) from VMFG.PAYABLE p").TranslateStatement());
			// Three SELECTs are joined by UNION. The first has GROUP BY and a two-part HAVING, the
			// second only GROUP BY. This checks that UNION is still recognised after each of these
			// clauses.
			string grouped = new StatementTranslator(sqlServer, "select p.VENDOR_ID from VMFG.PAYABLE p group by p.VENDOR_ID having count(*) > 1 and sum(p.TOTAL_AMOUNT) > 0 union select v.ID from VMFG.VENDOR v group by v.ID union select r.VENDOR_ID from VMFG.RECEIVER r").TranslateStatement();
			// SUM is written with spaced brackets, while COUNT(*) stays exactly as lexed, as one
			// token.
			Assert.Contains("HAVING COUNT(*) > 1 AND SUM ( P.TOTAL_AMOUNT ) > 0 UNION SELECT V.ID", grouped);
			Assert.Contains("GROUP BY V.ID UNION SELECT R.VENDOR_ID", grouped);
			// SYSDATE in the select list becomes GETDATE() AS SYSDATE, so the column keeps its
			// name. In the WHERE clause it becomes bare GETDATE(). The VMFG schema prefix is
			// dropped from the table name.
			Assert.Equal("SELECT GETDATE() AS SYSDATE FROM PAYABLE AS P WHERE P.INVOICE_DATE < GETDATE()", new StatementTranslator(sqlServer,
				"select SYSDATE from VMFG.PAYABLE p where p.INVOICE_DATE < SYSDATE").TranslateStatement());
		}

		[Fact]
		public void DataSetCopyKeepsDeletedParentsAndDecimalsAcrossCultures()
		{
			DataSet dataSet = new DataSet();
			DataTable payable = new DataTable("PAYABLE"), line = new DataTable("PAYABLE_LINE");
			payable.Columns.Add(new DataColumn("VOUCHER_ID", typeof(string)));
			line.Columns.Add(new DataColumn("VOUCHER_ID", typeof(string)));
			line.Columns.Add(new DataColumn("AMOUNT", typeof(decimal)));
			dataSet.Tables.Add(payable);
			dataSet.Tables.Add(line);
			// The final true asks System.Data to create the constraints, so the child gets a
			// foreign key whose default delete rule cascades to the line rows.
			payable.ChildRelations.Add(new System.Data.DataRelation("PAYABLE_LINE", payable.Columns["VOUCHER_ID"], line.Columns["VOUCHER_ID"], true));
			foreach (string voucher in new[] { "V1", "V2" })
			{
				payable.Rows.Add(voucher);
				line.Rows.Add(voucher, 12.5m);
			}
			// AcceptChanges makes every row Unchanged first. Otherwise deleting an Added row would
			// remove it outright instead of leaving a Deleted row for the copy to keep.
			dataSet.AcceptChanges();
			// Deleting parent V1 cascades to line row 0, which the copy must still show as
			// Deleted.
			payable.Rows[0].Delete();

			var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
			var stream = new System.IO.MemoryStream();
			CultureInfo culture = CultureInfo.CurrentCulture;
			try
			{
				// The data is written under a culture with a decimal comma and read back under one
				// with a decimal dot. 12.5 only survives if the format does not depend on culture.
				CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
				formatter.Serialize(stream, dataSet);
				CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
				stream.Position = 0;
				DataSet copy = (DataSet)formatter.Deserialize(stream);
				Assert.Equal(System.Data.DataRowState.Deleted, copy.Tables["PAYABLE_LINE"].Rows[0].RowState);
				Assert.Equal(12.5m, copy.Tables["PAYABLE_LINE"].Rows[1]["AMOUNT"]);
				Assert.NotNull(copy.Relations["PAYABLE_LINE"].ChildKeyConstraint);
			}
			finally
			{
				// The thread culture is restored even when an assertion fails, so later tests run
				// under the original culture.
				CultureInfo.CurrentCulture = culture;
			}
		}

		[Fact]
		public void ExchangeQueryManagerRaisesAFailedQueryInsteadOfReturningAnEmptyTable()
		{
			// An ORACLE instance goes through the Oracle stand-in to the PostgreSQL database postgres at localhost;
			// an Oracle home without TNSNAMES.ORA keeps the data source as given.
			string oracleHome = Environment.GetEnvironmentVariable("ORACLE_HOME");
			// The previous ORACLE_HOME is kept in oracleHome and put back in finally, so other
			// tests see the original environment.
			Environment.SetEnvironmentVariable("ORACLE_HOME", System.IO.Path.GetTempPath());
			try
			{
				// Registers the instance name with the ORACLE provider, an empty driver, the given
				// data source, user and empty password. The name is then closed again in finally.
				Dbms.OpenDirect("EXCHANGE_QUERY_TEST", "ORACLE", "", "127.0.0.1/postgres", "postgres", "");
				using (var qm = new Bridevel.DataLogic.ExchangeQueryManager("EXCHANGE_QUERY_TEST", "", ""))
				{
					// The NATIVE_SYNTAX: prefix is part of the text handed to GetTable. The
					// trivial select must come back as exactly one row.
					Assert.Equal(1, qm.GetTable("NATIVE_SYNTAX:select 1 as ONE").Rows.Count);
					// A query against a missing table must throw a provider DbException. An empty
					// table would hide the failure.
					Assert.ThrowsAny<System.Data.Common.DbException>(() => qm.GetTable("NATIVE_SYNTAX:select ID from NO_SUCH_TABLE"));
				}
			}
			finally
			{
				Dbms.Close("EXCHANGE_QUERY_TEST");
				Environment.SetEnvironmentVariable("ORACLE_HOME", oracleHome);
			}
		}

		[Fact]
		public void OpenDbAsRemoteOutsideAComPlusContextWorksAsTheDbUser()
		{
			string oracleHome = Environment.GetEnvironmentVariable("ORACLE_HOME");
			string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RemoteOpenTest");
			System.IO.Directory.CreateDirectory(folder);
			// The instance is declared in the "_default" group of a Database.config written to a
			// private temp folder, which the Instance constructor below is given.
			System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "Database.config"), "<Configuration><InstanceGroup name=\"_default\"><Instance name=\"REMOTE_TEST\" provider=\"ORACLE\" driver=\"\" datasource=\"127.0.0.1/postgres\" user=\"postgres\" password=\"\" /></InstanceGroup></Configuration>");
			Environment.SetEnvironmentVariable("ORACLE_HOME", System.IO.Path.GetTempPath());
			Instance instance = new Instance("REMOTE_TEST", folder);
			try
			{
				// This is called on a plain test thread, outside any COM+ context, so the
				// connection must fall back to the configured database user.
				instance.OpenDbAsRemote();
				Assert.Equal("postgres", instance.LocalUserID);
			}
			finally
			{
				instance.CloseDb();
				Environment.SetEnvironmentVariable("ORACLE_HOME", oracleHome);
				// CloseDb runs before the folder is deleted, and ORACLE_HOME is restored even when
				// opening failed.
				System.IO.Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void CatalogTypesBindAsMatchingParameterTypes()
		{
			// Bigint maps to Int64 and long, and Boolean binds as Int32. A type name the catalog
			// does not know falls back to Character.
			Assert.Equal(System.Data.DbType.Int64, Domain.ToDbType(DataType.Bigint));
			Assert.Equal(typeof(long), Domain.ToType(DataType.Bigint));
			Assert.Equal(System.Data.DbType.Int32, Domain.ToDbType(DataType.Boolean));
			Assert.Equal(DataType.Character, Domain.ToDataType("unknown"));
		}

		[Fact]
		public void MathExpressionHonoursPrecedenceAndAsksForUnknownSymbols()
		{
			// ** binds tighter than *, which binds tighter than +. With QTY = 4: 4 ** 2 = 16, 3 *
			// 16 = 48, 2 + 48 = 50.
			MathExpression e = new MathExpression("2 + 3 * QTY ** 2");
			// The handler answers every undefined symbol, and QTY is the only one here.
			e.UnknownSymbol += (s, a) => a.SymbolValue = 4m;
			Assert.Equal(50m, e.Execute());
			// The brackets override precedence: (2 + 3) * 4 = 20, where 2 + 3 * 4 would give 14.
			Assert.Equal(20m, new MathExpression("(2 + 3) * 4").Execute());
		}

		[Fact]
		public void MathExpressionReportsASyntaxErrorInPlainWords()
		{
			// An unclosed bracket and a missing operand surface as DataManagerException with a
			// readable message, not a parser exception.
			DataManagerException ex = Assert.Throws<DataManagerException>(() => new MathExpression("(7 - ").Execute());
			Assert.Equal("The expression has a syntax error.", ex.Message);
		}

		[Fact]
		public void ExpressionProcessorComparesColumnValues()
		{
			BridevelExpression p = new BridevelExpression("AMOUNT > 100");
			// Only AMOUNT gets a value, 150. Any other symbol is given null.
			p.UnknownSymbol += (s, a) => a.SymbolValue = a.SymbolName == "AMOUNT" ? 150m : null;
			object result = p.Execute();
			// The comparison may return a bool or a number, so either form is accepted, with any
			// non-zero number counting as true.
			Assert.True(result is bool ? (bool)result : Convert.ToDecimal(result) != 0m);
			// The assignment chains: A and B both become 2. Statements are separated by ";", and
			// the last one gives the result, 2 + 2 = 4.
			Assert.Equal(4m, Convert.ToDecimal(new BridevelExpression("A = B = 2; A + B").Execute()));
		}

		[Fact]
		public void TruncCutsNegativeValuesTowardZero()
		{
			// Truncating -2.567 to two places keeps -2.56. Rounding down would give -2.57 instead.
			// Both evaluators must agree.
			Assert.Equal(-2.56m, new MathExpression("TRUNC(0 - 2.567, 2)").Execute());
			Assert.Equal(-2.56m, Convert.ToDecimal(new BridevelExpression("TRUNC(0 - 2.567, 2)").Execute()));
		}

		[Fact]
		public void RangeExpressionJoinsRangesAndSingleValues()
		{
			// "+" joins the ends of a range and "," separates items. The range comes first in the
			// phrase whichever order the input lists them in.
			Assert.Equal(" (C between 'A' and 'C' or C = 'X')", new Bridevel.DataLogic.RangeParser("C", "A+C,X").WherePhrase);
			Assert.Equal(" (C between 'A' and 'C' or C = 'X')", new Bridevel.DataLogic.RangeParser("C", "X,A+C").WherePhrase);
		}

		[Fact]
		public void CurrencyAmountsRoundToTheCurrencyScaleAwayFromZero()
		{
			CultureInfo en = CultureInfo.GetCultureInfo("en-US");
			// USD has two decimals. XXX has a scale of 0 here, yet the constructor below rejects
			// it.
			Assert.Equal(2, CurrencyInfo.GetScale("USD", en));
			Assert.Equal(0, CurrencyInfo.GetScale("XXX", en));
			// 2.345 at scale 2 goes to 2.35 and -2.345 to -2.35, away from zero. Rounding half to
			// even would give 2.34.
			Assert.Equal(2.35m, DataRow.DecimalRound(2.345m, CurrencyInfo.GetScale("USD", en)));
			Assert.Equal(-2.35m, DataRow.DecimalRound(-2.345m, CurrencyInfo.GetScale("EUR", en)));
			Assert.Throws<DataManagerException>(() => new CurrencyInfo("XXX", en));
		}

		/// <summary>
		/// AcceptChanges leaves the returned row Unchanged, with the given amount as its original
		/// value, which the change checks compare against.
		/// </summary>
		static DataRow LoadedRow(decimal amount)
		{
			DataTable table = new DataTable("PAYABLE");
			table.Columns.Add(new DataColumn("VOUCHER_ID", typeof(string)));
			table.Columns.Add(new DataColumn("TOTAL_AMOUNT", typeof(decimal)));
			// NewRow is cast to the Bridevel DataRow, because the change-tracking members used
			// below belong to that type.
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
			// The change is the current minus the original value: 150 - 100 = 50.
			Assert.Equal(50m, row.ChangeInValue("TOTAL_AMOUNT"));
			// The original value is still 100 after the edit and is formatted without decimals.
			Assert.Equal("100", row.ToOrigString("TOTAL_AMOUNT"));

			// Setting the original value back makes the column unchanged again, because the check
			// compares values, not the row state.
			row["TOTAL_AMOUNT"] = 100m;
			Assert.False(row.IsChangedValue("TOTAL_AMOUNT"));
		}

		[Fact]
		public void NewDataRowCountsWholeValueAsChange()
		{
			// Reuses the table of a loaded row, so the new row sits next to an Unchanged one.
			DataTable table = LoadedRow(1m).Table as DataTable;
			DataRow row = (DataRow)table.NewRow();
			row["VOUCHER_ID"] = "V2";
			row["TOTAL_AMOUNT"] = 150m;
			table.Rows.Add(row);
			Assert.True(row.IsNew);
			Assert.True(row.IsChangedValue("TOTAL_AMOUNT"));
			// A new row has no original value, so its whole value counts as the change: 150.
			Assert.Equal(150m, row.ChangeInValue("TOTAL_AMOUNT"));
		}
	}
}

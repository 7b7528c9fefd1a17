/*
 * Checks catalog sync from start to finish through a ServiceHarness, then adds two unit checks on
 * row hashing and CSV column parsing. The first test builds three sources: a CSV file in a fresh
 * folder, and a PostgreSQL and a MariaDB database prepared by ImportTests.Database. It registers
 * one catalog per source, changes the sources, and polls the harness's cloud state until the
 * expected rows appear. Catalog and Rows read that cloud JSON, and Exec runs one SQL statement
 * against a source over ODBC.
 */
using System;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using TalraVan.Models;
using TalraVan.Odbc;
using Xunit;

/// <summary>
/// Catalog sync (CatalogManager, on its timer) from a CSV file and from ODBC queries on PostgreSQL and
/// MariaDB, run by the service as the program starts it (ServiceHarness) against the cloud stand-in;
/// then the rules change detection rests on.
/// </summary>
public class CatalogTests
{
    /// <summary>
    /// Finds a catalog by Name in the cloud state's Catalogs array. FirstOrDefault gives null while
    /// the catalog has not arrived yet, so a poll sees null rather than an exception. Rows builds
    /// on this: items holding [P2, Nut] and [P1, Bolt] read as "P1|Bolt P2|Nut", and a missing
    /// catalog or item list reads as an empty string.
    /// </summary>
    private static JObject Catalog(ServiceHarness h, string name) =>
        (JObject)h.CloudState()["Catalogs"].FirstOrDefault(c => (string)c["Name"] == name);

    /// <summary>The stand-in's rows of a catalog, "key|value|...", sorted.</summary>
    private static string Rows(ServiceHarness h, string name) =>
        string.Join(" ", (Catalog(h, name)?["Items"] ?? new JArray()).Select(i => string.Join("|", i["Values"])).OrderBy(s => s));

    /// <summary>
    /// Opens a fresh connection for each statement and disposes it straight away, so no connection
    /// of the test stays open while the service reads the source.
    /// </summary>
    private static void Exec(string cs, string sql)
    {
        using (var c = new OdbcConnection(cs)) { c.Open(); using (var cmd = new OdbcCommand(sql, c)) cmd.ExecuteNonQuery(); }
    }

    [Fact]
    public void CsvPostgresAndMariaDbCatalogs_AreCreated_AndFollowAddedChangedAndRemovedRows_WhileAutoSyncIsOn()
    {
        // The GUID makes a new folder for each run, so the text driver's DBQ folder holds only
        // this file and nothing from earlier runs.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "catalog-csv-" + Guid.NewGuid().ToString("N"))).FullName;
        var csv = Path.Combine(dir, "vendors.csv");
        // The file has three columns but the query selects two. The catalog's Columns should
        // therefore be Code and Name only, as checked below.
        File.WriteAllText(csv, "Code,Name,City\nV1,First,Oslo\nV2,Second,Rome\n");
        // ImportTests.Database runs the given statements and returns the connection string used
        // both for the catalog and for Exec.
        var pg = ImportTests.Database(ImportTests.Pg, "catalog_pg", "CREATE TABLE items(code varchar(10), name varchar(50))",
            "INSERT INTO items VALUES ('P1','Bolt'),('P2','Nut')");
        var my = ImportTests.Database(ImportTests.My, "catalog_my", "CREATE TABLE items(code varchar(10), name varchar(50))",
            "INSERT INTO items VALUES ('M1','Oak'),('M2','Pine')");
        using (var h = new ServiceHarness())
        {
            // The client creates one catalog at a time: a new catalog waits for its Id before the next.
            h.Service.ChangeCatalogSyncSettings(new Catalog { Name = "CSV vendors", Driver = OdbcDriver.CSV, AutoSync = true,
                ConnectionString = $"Driver={{Microsoft Text Driver (*.txt; *.csv)}};DBQ={dir};File=vendors.csv", Query = "select [Code],[Name] from vendors.csv" });
            // Each WaitFor polls the condition with a limit of 40. The next catalog is registered
            // only after this one shows up, which keeps the one-at-a-time rule above.
            Assert.True(ServiceHarness.WaitFor(() => Rows(h, "CSV vendors") == "V1|First V2|Second", 40));
            h.Service.ChangeCatalogSyncSettings(new Catalog { Name = "PG items", Driver = OdbcDriver.PostgreSQL, AutoSync = true, ConnectionString = pg, Query = "select code, name from items" });
            Assert.True(ServiceHarness.WaitFor(() => Rows(h, "PG items") == "P1|Bolt P2|Nut", 40));
            h.Service.ChangeCatalogSyncSettings(new Catalog { Name = "MariaDB items", Driver = OdbcDriver.MySql, AutoSync = true, ConnectionString = my, Query = "select code, name from items" });
            Assert.True(ServiceHarness.WaitFor(() => Rows(h, "MariaDB items") == "M1|Oak M2|Pine", 40));
            // Columns follow the query's select list, not the file header, so City is absent.
            Assert.Equal(new[] { "Code", "Name" }, Catalog(h, "CSV vendors")["Columns"].Select(c => (string)c));

            // With auto sync off the source's changes stay local.
            var myId = (int)Catalog(h, "MariaDB items")["Id"];
            // Only the MariaDB catalog is switched off. The other two stay on, so the wait below
            // shows that syncing still runs while MariaDB's new row M3 is held back.
            h.Service.ChangeCatalogAutoSyncSettings(myId, false);
            Exec(my, "INSERT INTO items VALUES ('M3','Elm')");
            // The rewrite renames V1, removes V2 and adds V3: one changed, one removed and one
            // added row.
            File.WriteAllText(csv, "Code,Name,City\nV1,Primary,Oslo\nV3,Third,Paris\n");
            Exec(pg, "UPDATE items SET name = 'Washer' WHERE code = 'P2'");
            Assert.True(ServiceHarness.WaitFor(() => Rows(h, "CSV vendors") == "V1|Primary V3|Third" && Rows(h, "PG items") == "P1|Bolt P2|Washer", 40));
            // This is checked once, right after the other catalogs caught up, which gives the
            // timer time in which M3 would otherwise have been sent.
            Assert.Equal("M1|Oak M2|Pine", Rows(h, "MariaDB items"));

            // Switching sync back on must carry both the held-back insert of M3 and the new delete
            // of M1, giving "M2|Pine M3|Elm".
            h.Service.ChangeCatalogAutoSyncSettings(myId, true);
            Exec(my, "DELETE FROM items WHERE code = 'M1'");
            Assert.True(ServiceHarness.WaitFor(() => Rows(h, "MariaDB items") == "M2|Pine M3|Elm", 40));
            // CatalogStatus is keyed by the catalog Id as a string. The null-conditional chain
            // keeps the poll false until an entry with success exists.
            Assert.True(ServiceHarness.WaitFor(() => h.CloudState()["CatalogStatus"][myId.ToString()]?["success"]?.Value<bool>() == true, 40));

            // A query naming no columns fails the sync: logged, and a failure status reaches the cloud.
            var csvId = (int)Catalog(h, "CSV vendors")["Id"];
            // Takes the service's own copy of the catalog, so the update keeps its Id and settings
            // and changes only the query.
            var broken = h.Service.GetItems().Catalogs.Single(c => c.Id == csvId);
            // "select *" names no bracketed column, so no columns are parsed and the sync is
            // expected to fail.
            broken.Query = "select * from vendors.csv";
            h.Service.ChangeCatalogSyncSettings(broken);
            Assert.True(ServiceHarness.WaitFor(() => h.CloudState()["CatalogStatus"][csvId.ToString()]?["success"]?.Value<bool>() == false, 40));
            Assert.Contains($"Catalog {csvId} 'CSV vendors': Failed with error", h.ServiceLog());
            // A failed sync leaves the rows already in the cloud as they were.
            Assert.Equal("V1|Primary V3|Third", Rows(h, "CSV vendors"));
        }
    }

    [Fact]
    public void RowHash_SeparatesValuesByPosition_SoMovedTextCountsAsAChange()
    {
        // Both ["ab", "c"] and ["a", "bc"] join to the text "abc", yet the checks below expect
        // different hashes. A trailing empty value must change the hash as well.
        var a = new CatalogItem { Values = new[] { "ab", "c" } }.CalculateHash();

        Assert.Equal(a, new CatalogItem { Values = new[] { "ab", "c" } }.CalculateHash());
        Assert.NotEqual(a, new CatalogItem { Values = new[] { "a", "bc" } }.CalculateHash());
        Assert.NotEqual(a, new CatalogItem { Values = new[] { "ab", "c", "" } }.CalculateHash());
    }

    [Fact]
    public void CsvCatalog_TakesTheBracketedColumnsInQueryOrder_IgnoringHeaderCase_AndBlanksMissingOnes()
    {
        var file = Path.Combine(Path.GetTempPath(), $"catalog-{Guid.NewGuid():N}.csv");
        File.WriteAllText(file, "code,Name,City\nV1,First,Oslo\n");
        // Only bracketed names count, in query order. Zip does not exist in the file.
        var columns = CsvDataSourceHelper.ParseQueryColumns("SELECT [City], [Code], [Zip] FROM vendors.csv");

        // The asserts expect one column per requested name, in request order.
        var table = CsvDataSourceHelper.ReadData(file, columns).ToDataTable();

        Assert.Equal(new[] { "City", "Code", "Zip" }, columns);
        // Headers match without regard to case ("code" in the file, Code in the query), and a
        // missing column gives an empty string, not DBNull.
        Assert.Equal(new object[] { "Oslo", "V1", "" }, table.Rows[0].ItemArray);
        Assert.Empty(CsvDataSourceHelper.ParseQueryColumns("select code, name from vendors.csv"));
        // An empty file, with no header line, makes ReadData return null rather than an empty
        // table.
        File.WriteAllText(file, "");
        Assert.Null(CsvDataSourceHelper.ReadData(file, columns));
    }
}

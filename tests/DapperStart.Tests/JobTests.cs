/*
 * Drives the web app end to end, one test per page or form. The constructor builds a Server on a
 * fresh SQLite file and points the app's DefaultConnection at it through WebApplicationFactory.
 * Redirects and Page make the request, sending a GET, or a form POST when a form is given, and
 * check the answer. Sql and the helpers built on it seed and read tables over their own
 * SqlConnection, outside the app. xUnit makes a new instance for every test, so no file, server or
 * app is shared between tests, and Dispose deletes the file afterwards.
 */
using System.Data.SqlClient;
using System.Net;
using System.Text.RegularExpressions;
using Dapper;
using DapperStart.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using SqlServerStandIn;
using Xunit;

namespace DapperStart.Tests;

/// <summary>
/// One test a job of ../shared/jobs.md, each through the app as Program.cs joins it, against a new
/// database in the SQL Server stand-in made from src/schema.sql.
/// </summary>
public class JobTests : IDisposable
{
    /// <summary>
    /// The GUID makes each file name unique. Server runs schema.sql only on a file that does not
    /// exist yet, so every test starts from a freshly scripted database.
    /// </summary>
    readonly string database = Path.Combine(Path.GetTempPath(), $"dapperstart-{Guid.NewGuid()}.db");
    readonly string connectionString;
    readonly WebApplicationFactory<Program> app;
    readonly HttpClient client;

    public JobTests()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "src", "schema.sql"))) root = Path.GetDirectoryName(root)!;
        // Port 0 lets the listener take a free port, which Port reads back for the connection
        // string, so tests running side by side don't clash.
        var server = new Server(database, 0, Path.Combine(root, "src", "schema.sql"));
        // Server's login never reads the user, password or database, so these values only need to
        // be well formed for SqlClient.
        connectionString = $"Server=127.0.0.1,{server.Port};Database=DapperStart;User Id=dapper;Password=dapper";
        // UseSetting overrides ConnectionStrings:DefaultConnection, the key inside the section
        // that Program.cs binds into Connections, so the app's queries reach this server.
        app = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseSetting("ConnectionStrings:DefaultConnection", connectionString));
        // Redirects are not followed, so Redirects can assert the 302 itself and read its Location
        // header.
        client = app.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
    }

    public void Dispose()
    {
        app.Dispose();
        File.Delete(database);
    }

    /// <summary>
    /// A null form means GET; any array, even an empty one, means POST. Each entry is split at '='
    /// into key and value, so "Salary=" posts an empty value and "a=b=c" posts only "b". An entry
    /// with no '=' throws.
    /// </summary>
    Task<HttpResponseMessage> Send(string url, string[]? form) => form == null ? client.GetAsync(url)
        : client.PostAsync(url, new FormUrlEncodedContent(form.Select(f => f.Split('=')).Select(f => new KeyValuePair<string, string>(f[0], f[1]))));

    async Task Redirects(string url, string to = "/", string[]? form = null)
    {
        var response = await Send(url, form);
        // The response body becomes the failure message, so a failed redirect shows the app's
        // error page.
        Assert.True(response.StatusCode == HttpStatusCode.Redirect, await response.Content.ReadAsStringAsync());
        // Location is compared exactly as sent, so the app must answer with a relative path such
        // as /School/ReadSSD.
        Assert.Equal(to, response.Headers.Location?.OriginalString);
    }

    async Task<string> Page(string url, HttpStatusCode status = HttpStatusCode.OK, string[]? form = null)
    {
        var response = await Send(url, form);
        Assert.Equal(status, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Each call opens its own connection to the same server, independent of the app's connections,
    /// for seeding rows and checking results.
    /// </summary>
    List<T> Sql<T>(string sql)
    {
        using var connection = new SqlConnection(connectionString);
        return connection.Query<T>(sql).ToList();
    }

    void Sql(string sql)
    {
        using var connection = new SqlConnection(connectionString);
        connection.Execute(sql);
    }

    int Count(string table) => Sql<int>($"SELECT COUNT(*) FROM {table}").Single();

    /// <summary>
    /// Maps each row through show and joins the results with ';'. A query with no rows gives an
    /// empty string, which the delete test expects in the end.
    /// </summary>
    string Rows<T>(string sql, Func<T, string> show) => string.Join(";", Sql<T>(sql).Select(show));

    /// <summary>
    /// The where text is pasted into the SQL. The default 1 = 1 keeps every row, while Id &gt; 3
    /// keeps only rows added after the three that a new database holds.
    /// </summary>
    string Inventory(string where = "1 = 1") => Rows<Inventory>($"SELECT * FROM Inventory WHERE {where} ORDER BY Id", i => $"{i.Name} {i.Price} {i.Quantity}");

    string Teachers() => Rows<Teacher>("SELECT * FROM Teacher ORDER BY Id", t => $"{t.SchoolId} {t.Name} {t.Address} {t.Qualification} {t.Salary}");

    // Two schools: North with a detail and two teachers, South with neither.
    void Schools() => Sql(@"INSERT INTO School (Name, City) VALUES ('North', 'Oslo'), ('South', 'Bergen');
        INSERT INTO SchoolDetail VALUES (1, 'Ann', 1990, 'Main St', 'High', '555', 300);
        INSERT INTO Teacher (SchoolId, Name, Address, Qualification, Salary) VALUES (1, 'Tom', 'Elm St', 'MSc', 1000), (1, 'Eva', 'Oak St', 'BSc', 900);");

    [Fact]
    public async Task LandingPageLinksEveryDemoAndTheSchoolPages()
    {
        var page = await Page("/");
        // Each space-separated controller/action must appear as an exact href on the landing page.
        foreach (var link in ("Execute/InsertSingle Execute/InsertMultiple Execute/InsertSingleDP Execute/InsertMultipleDP Execute/InsertSingleA "
            + "Execute/InsertSingleSP Execute/InsertMultipleSP Execute/UpdateSingle Execute/UpdateMultiple Execute/DeleteSingle Execute/DeleteMultiple "
            + "Execute/DeleteInCommand Execute/Scalar Execute/Reader Execute/Transaction Read/Query Read/QueryM Read/QueryFD Read/QueryParameter "
            + "Read/QueryParameterA Read/QuerySP Read/QueryMultiple Relation/ReadOneOne Relation/ReadOneMany Seed/Seed "
            + "School/ReadSSD School/ReadST School/Create SchoolDetail/Read Teacher/Read").Split(' '))
            Assert.Contains($"href=\"/{link}\"", page);
    }

    [Fact]
    public async Task InsertsAddTheRowsInTheCode()
    {
        foreach (var action in new[] { "InsertSingle", "InsertMultiple", "InsertSingleDP", "InsertMultipleDP", "InsertSingleA" })
            await Redirects("/Execute/" + action);
        // Seven rows from five actions, in request order: InsertSingle, InsertSingleDP and
        // InsertSingleA add one each, and InsertMultiple and InsertMultipleDP add two each.
        Assert.Equal("Shirts 19 20;Shirts 19 20;Pants 25 30;Shirts 19 20;Shirts 19 20;Pants 25 30;Shoes 99 200", Inventory("Id > 3"));
    }

    [Fact]
    public async Task StoredProcedureInsertsCallCreateInventory()
    {
        await Redirects("/Execute/InsertSingleSP");
        Assert.Equal("Skirts 29 100", Inventory("Id > 3"));
        await Redirects("/Execute/InsertMultipleSP");
        // The second action adds three rows after the first action's one, giving four in all.
        Assert.Equal("Skirts 29 100;Skirts 29 100;Coats 69 200;Caps 9 400", Inventory("Id > 3"));
    }

    [Fact]
    public async Task UpdatesChangeRowsOneAndTwo()
    {
        await Redirects("/Execute/UpdateSingle");
        Assert.Equal("Pants 18 25;Pants 25 30;Coats 69 200", Inventory());
        await Redirects("/Execute/UpdateMultiple");
        // UpdateMultiple leaves row 1 as UpdateSingle set it and changes row 2.
        Assert.Equal("Pants 18 25;Skirts 26 35;Coats 69 200", Inventory());
    }

    [Fact]
    public async Task DeletesRemoveTheirRowsAndPassOverGoneOnes()
    {
        await Redirects("/Execute/DeleteSingle");
        Assert.Equal("Pants 25 30;Coats 69 200", Inventory());
        await Redirects("/Execute/DeleteMultiple");
        Assert.Equal("Coats 69 200", Inventory());
        await Redirects("/Execute/DeleteInCommand");
        Assert.Equal("", Inventory());
    }

    [Fact]
    public async Task ScalarAndReaderRedirectHome()
    {
        await Redirects("/Execute/Scalar");
        await Redirects("/Execute/Reader");
    }

    [Fact]
    public async Task TransactionCommitsItsInsert()
    {
        // The page must report the commit, and its insert must be visible from a separate
        // connection.
        Assert.Contains("committed", await Page("/Execute/Transaction"));
        Assert.Equal("x1 1 2", Inventory("Id > 3"));
    }

    [Fact]
    public async Task InventoryQueriesRedirectHome()
    {
        foreach (var action in new[] { "Query", "QueryM", "QueryFD", "QueryParameter", "QueryParameterA", "QuerySP" })
            await Redirects("/Read/" + action);
    }

    [Fact]
    public async Task QueryMultipleFailsOnceInventoryOneIsGone()
    {
        await Redirects("/Read/QueryMultiple");
        // Removing row 1 outside the app makes the next QueryMultiple fail with a 500 whose body
        // carries the exception message.
        Sql("DELETE FROM Inventory WHERE Id = 1");
        Assert.Contains("Sequence contains no elements", await Page("/Read/QueryMultiple", HttpStatusCode.InternalServerError));
    }

    [Fact]
    public async Task ReadOneOneRedirectsHome() => await Redirects("/Relation/ReadOneOne");

    [Fact]
    public async Task ReadOneManyRedirectsHome() => await Redirects("/Relation/ReadOneMany");

    [Fact]
    public async Task SeedFillsCustomersThenFailsAtItsFirstCreate()
    {
        await Redirects("/Seed/Seed");
        // Rows are read as dynamic, so each row's columns are reached by name.
        Assert.Equal("Name_0 Email_0;Name_1 Email_1;Name_2 Email_2;Name_3 Email_3;Name_4 Email_4", Rows<dynamic>("SELECT * FROM Customer ORDER BY Id", c => $"{c.Name} {c.Email}"));
        // A second run repeats a CREATE on the same database, and Server reports that with SQL
        // Server's "already an object named" text.
        Assert.Contains("There is already an object named", await Page("/Seed/Seed", HttpStatusCode.InternalServerError));
    }

    [Fact]
    public async Task ReadSSDShowsEachSchoolWithItsDetailOrNone()
    {
        Schools();
        var page = await Page("/School/ReadSSD");
        foreach (var part in new[] { "North", "Ann", "1990", "South", "No detail", "href=\"/School/Create\"", "href=\"/School/Update/1\"",
            "href=\"/SchoolDetail/CreateUpdate/2\"", "action=\"/School/Delete/1\"", "action=\"/SchoolDetail/Delete/1\"" })
            Assert.Contains(part, page);
    }

    [Fact]
    public async Task ReadSTListsEachSchoolOnceWithOnlyItsTeachers()
    {
        Schools();
        var page = await Page("/School/ReadST");
        // North has two teachers yet must appear only once, so the page groups teachers under
        // their school rather than repeating the school on each row.
        Assert.Single(Regex.Matches(page, "North"));
        // Two update links for North's two teachers show that South, which has no teachers, adds
        // none.
        Assert.Equal(2, Regex.Matches(page, "href=\"/Teacher/Update/").Count);
        foreach (var part in new[] { "Tom", "Eva", "South", "href=\"/Teacher/Create/2\"", "action=\"/Teacher/Delete/2\"" })
            Assert.Contains(part, page);
    }

    [Fact]
    public async Task CreateSchoolInsertsThePostedSchool()
    {
        Assert.Contains("name=\"City\"", await Page("/School/Create"));
        // Only Name and City are posted; the database assigns the Id.
        await Redirects("/School/Create", "/School/ReadSSD", ["Name=North", "City=Oslo"]);
        Assert.Equal("North Oslo", Rows<School>("SELECT * FROM School", s => $"{s.Name} {s.City}"));
    }

    [Fact]
    public async Task UpdateSchoolChangesThatSchool()
    {
        Schools();
        Assert.Contains("value=\"Oslo\"", await Page("/School/Update/1"));
        await Redirects("/School/Update/1", "/School/ReadSSD", ["Id=1", "Name=North High", "City=Bergen"]);
        Assert.Equal("North High Bergen;South Bergen", Rows<School>("SELECT * FROM School ORDER BY Id", s => $"{s.Name} {s.City}"));
    }

    [Fact]
    public async Task DeleteSchoolRemovesItsDetailAndTeachersToo()
    {
        Schools();
        // The empty array turns the call into a POST with no fields.
        await Redirects("/School/Delete/1", "/School/ReadSSD", []);
        Assert.Equal(["South"], Sql<string>("SELECT Name FROM School"));
        // Both counts must be zero, so North's detail row and its two teachers are all gone.
        Assert.Equal(0, Count("SchoolDetail") + Count("Teacher"));
    }

    [Fact]
    public async Task CreateUpdateDetailInsertsThenUpdatesAndRefusesLetters()
    {
        Sql("INSERT INTO School (Name, City) VALUES ('North', 'Oslo')");
        // A school with no detail yet shows an empty EstablishYear field.
        Assert.Contains("name=\"EstablishYear\" value=\"\"", await Page("/SchoolDetail/CreateUpdate/1"));
        // A year that is not a number keeps the form on the page with status 200 and a model-state
        // message, and nothing is written.
        Assert.Contains("is not valid for EstablishYear", await Page("/SchoolDetail/CreateUpdate/1", form: ["EstablishYear=19x0"]));
        Assert.Equal(0, Count("SchoolDetail"));
        string[] detail = ["PrincipalName=Ann", "EstablishYear=1990", "Address=Main St", "Level=High", "Telephone=555", "TotalStudent=300"];
        await Redirects("/SchoolDetail/CreateUpdate/1", "/School/ReadSSD", detail);
        Assert.Contains("value=\"Ann\"", await Page("/SchoolDetail/CreateUpdate/1"));
        // The same detail, with PrincipalName replaced by Bob; a second post on school 1 must
        // update the row rather than add one.
        await Redirects("/SchoolDetail/CreateUpdate/1", "/School/ReadSSD", ["PrincipalName=Bob", .. detail[1..]]);
        // The single joined row proves there is still one detail row, now holding Bob.
        Assert.Equal("1 Bob 1990 Main St High 555 300", Rows<SchoolDetail>("SELECT * FROM SchoolDetail",
            d => $"{d.SchoolId} {d.PrincipalName} {d.EstablishYear} {d.Address} {d.Level} {d.Telephone} {d.TotalStudent}"));
    }

    [Fact]
    public async Task DeleteDetailRemovesIt()
    {
        Schools();
        await Redirects("/SchoolDetail/Delete/1", "/School/ReadSSD", []);
        Assert.Equal(0, Count("SchoolDetail"));
    }

    [Fact]
    public async Task SchoolDetailPageOpens() => Assert.Contains("href=\"/School/ReadSSD\"", await Page("/SchoolDetail/Read"));

    [Fact]
    public async Task CreateTeacherAddsItToTheSchoolAndRefusesAnEmptySalary()
    {
        Sql("INSERT INTO School (Name, City) VALUES ('North', 'Oslo'), ('South', 'Bergen')");
        Assert.Contains("name=\"Salary\"", await Page("/Teacher/Create/2"));
        // An empty Salary is refused with a model-state message, and the count below confirms no
        // teacher is inserted.
        Assert.Contains("is invalid", await Page("/Teacher/Create/2", form: ["Name=Tom", "Salary="]));
        Assert.Equal(0, Count("Teacher"));
        await Redirects("/Teacher/Create/2", "/School/ReadST", ["Name=Tom", "Address=Elm St", "Qualification=MSc", "Salary=1000"]);
        Assert.Equal("2 Tom Elm St MSc 1000", Teachers());
    }

    [Fact]
    public async Task UpdateTeacherChangesThatTeacher()
    {
        Schools();
        // Teacher 1 is Tom, the first teacher that Schools() inserts.
        Assert.Contains("value=\"Tom\"", await Page("/Teacher/Update/1"));
        await Redirects("/Teacher/Update/1", "/School/ReadST", ["Name=Tim", "Address=Ash St", "Qualification=PhD", "Salary=1100"]);
        // Only teacher 1 changes, and Eva keeps her values.
        Assert.Equal("1 Tim Ash St PhD 1100;1 Eva Oak St BSc 900", Teachers());
    }

    [Fact]
    public async Task DeleteTeacherRemovesIt()
    {
        Schools();
        await Redirects("/Teacher/Delete/1", "/School/ReadST", []);
        // Only Tom, teacher 1, is removed, and Eva of the same school remains.
        Assert.Equal("1 Eva Oak St BSc 900", Teachers());
    }

    [Fact]
    public async Task TeacherPageOpens() => Assert.Contains("href=\"/School/ReadST\"", await Page("/Teacher/Read"));
}

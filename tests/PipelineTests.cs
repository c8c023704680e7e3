/*
 * Runs the RetrieveMultiple pipeline against small in-memory organizations built for each test and
 * checks what the two plug-ins do to the licensing rows that come back. A single stub licensing
 * server is started once for the class on a free loopback port, and it refuses every request, so
 * any test that reaches it sees a 403. The helpers build records from name-value pairs, users that
 * start out enabled, licensing rows for PurchaseOrder, and the same name filter both as a
 * QueryExpression and as FetchXML.
 */
using System;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using EditableGridSettings;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Stubs;
using Xunit;

public class PipelineTests
{
    /// <summary>
    /// A static field initializer runs once for the class, so every test shares one listener, whose
    /// background thread ends with the test process.
    /// </summary>
    private static readonly string LicensingServerAddress = StartLicensingServer();

    private static string StartLicensingServer()
    {
        // Binding to port 0 lets the operating system pick a free port. The probe is stopped at
        // once so that HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string address = "http://127.0.0.1:" + port;
        LicensingServer.Start(address);
        return address;
    }

    private static Organization Contoso(params Entity[] records)
    {
        var organization = new Organization("contoso", Guid.NewGuid());
        foreach (Entity record in records)
            organization.Create(record);
        return organization;
    }

    /// <summary>
    /// Columns alternate name and value, so Record("t", "a", 1, "b", true) sets a to 1 and b to
    /// true. An odd count throws IndexOutOfRangeException when it reads columns[i + 1].
    /// </summary>
    private static Entity Record(string table, params object[] columns)
    {
        var record = new Entity(table);
        for (int i = 0; i < columns.Length; i += 2)
            record[(string)columns[i]] = columns[i + 1];
        return record;
    }

    private static Entity User(string fullname, params object[] columns)
    {
        // Extra columns come after the fullname and isdisabled pairs, and Record assigns them in
        // order, so passing isdisabled again overwrites the default false.
        return Record("systemuser", new object[] { "fullname", fullname, "isdisabled", false }.Concat(columns).ToArray());
    }

    private static Entity Licensing(string key, int licensedUsers)
    {
        // Every licensing row is named PurchaseOrder, and only the key and the licensed user count
        // differ between tests.
        return Record("lantebex_licensing", "lantebex_name", "PurchaseOrder", "lantebex_licensekey", key, "lantebex_licensedusers", licensedUsers);
    }

    private static QueryExpression ByName(string name)
    {
        var query = new QueryExpression("lantebex_licensing") { ColumnSet = new ColumnSet(true) };
        query.Criteria.AddCondition("lantebex_name", ConditionOperator.Equal, name);
        // The stub organization ignores orders, so this only shapes the query that the plug-ins
        // see.
        query.AddOrder("lantebex_name", OrderType.Ascending);
        return query;
    }

    private static string Fetch(string name)
    {
        // The name is pasted into the XML as it is, so callers must pass text without quotes or
        // markup. The eq condition is the FetchXML counterpart of ByName.
        return "<fetch><entity name='lantebex_licensing'><all-attributes /><filter><condition attribute='lantebex_name' operator='eq' value='" + name + "' /></filter></entity></fetch>";
    }

    [Fact]
    public void ExamplePrintsTheSampleRecordWithItsLicenceStatus()
    {
        var output = new StringWriter();
        TextWriter console = Console.Out;
        // Output is captured and then restored in finally, so a failing Main cannot leave later
        // tests writing into this StringWriter.
        Console.SetOut(output);
        int exitCode;
        try
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // Only two arguments are passed, so the pipeline gives EditableGridSetting a null
            // licensing-server configuration. Both XML files are read from the test output folder.
            exitCode = Program.Main(new[] { Path.Combine(folder, "organization.xml"), Path.Combine(folder, "fetch.xml") });
        }
        finally
        {
            Console.SetOut(console);
        }

        Assert.Equal(0, exitCode);
        // The expected name carries the validity suffix with nothing after lantebex_expirydate:,
        // and the same rows also expose a separate isvalid column.
        Assert.Contains("lantebex_name: PurchaseOrder;lantebex_isvalid:false;lantebex_expirydate:" + Environment.NewLine, output.ToString());
        Assert.Contains("lantebex_isvalid: False", output.ToString());
    }

    [Fact]
    public void NameSearchMatchesPartOfTheName()
    {
        Organization organization = Contoso(Licensing("7K2-Q9D-XW4P", 5));

        // Both calls ask for Purchase with an equality condition, and the stub matches that
        // exactly, so getting PurchaseOrder back means PreRetrieveMultiple must widen the name
        // condition. The test expects the validity suffix only on the QueryExpression result,
        // while the FetchXML result keeps the plain name.
        EntityCollection fetched = Pipeline.RetrieveMultiple(organization, new FetchExpression(Fetch("Purchase")), LicensingServerAddress);
        EntityCollection queried = Pipeline.RetrieveMultiple(organization, ByName("Purchase"), LicensingServerAddress);

        Assert.Equal("PurchaseOrder", fetched.Entities.Single()["lantebex_name"]);
        Assert.StartsWith("PurchaseOrder;lantebex_isvalid:false", (string)queried.Entities.Single()["lantebex_name"]);
    }

    [Fact]
    public void QueriesWithoutANameValueAreLeftAsTheyAre()
    {
        Organization organization = Contoso(Licensing("7K2-Q9D-XW4P", 5));
        var notNull = new QueryExpression("lantebex_licensing") { ColumnSet = new ColumnSet(true) };
        notNull.Criteria.AddCondition("lantebex_name", ConditionOperator.NotNull);

        // A query with no name condition, and NotNull conditions that carry no value, whether
        // written as FetchXML or as a QueryExpression, must still return the one row unchanged.
        Assert.Single(Pipeline.RetrieveMultiple(organization, new FetchExpression("<fetch><entity name='lantebex_licensing'><all-attributes /></entity></fetch>"), LicensingServerAddress).Entities);
        Assert.Single(Pipeline.RetrieveMultiple(organization, new FetchExpression("<fetch><entity name='lantebex_licensing'><all-attributes /><filter><condition attribute='lantebex_name' operator='not-null' /></filter></entity></fetch>"), LicensingServerAddress).Entities);
        Assert.Single(Pipeline.RetrieveMultiple(organization, notNull, LicensingServerAddress).Entities);

        // A QueryByAttribute is passed straight to PreRetrieveMultiple rather than through
        // Pipeline, because the stub's ToQueryExpression cannot cast it to a QueryExpression. The
        // test checks that the very same query object stays in the input parameters.
        var byAttribute = new QueryByAttribute("lantebex_licensing");
        byAttribute.AddAttributeValue("lantebex_name", "PurchaseOrder");
        var context = new PluginExecutionContext { MessageName = "RetrieveMultiple", PrimaryEntityName = "lantebex_licensing" };
        context.InputParameters["Query"] = byAttribute;
        var services = new ServiceContainer();
        services.AddService(typeof(IPluginExecutionContext), context);
        services.AddService(typeof(IOrganizationServiceFactory), organization);
        new PreRetrieveMultiple().Execute(services);
        Assert.Same(byAttribute, context.InputParameters["Query"]);
    }

    [Fact]
    public void WithoutALicensingRecordATrialIsAskedForOnlyWithSettings()
    {
        Entity settings = Record("lantebex_licensesettings", "lantebex_name", "Contoso Ltd", "lantebex_email", "it@contoso.example");
        Organization organization = Contoso(settings);

        // With a settings row but no licensing row, the test expects a plug-in exception whose
        // message names PurchaseOrder and the organization id. Without a settings row, the same
        // query just returns no records.
        var refusal = Assert.Throws<InvalidPluginExecutionException>(() => Pipeline.RetrieveMultiple(organization, ByName("PurchaseManager"), LicensingServerAddress));
        Assert.Contains("Name :PurchaseOrder", refusal.Message);
        Assert.Contains(organization.Id.ToString(), refusal.Message);

        Assert.Empty(Pipeline.RetrieveMultiple(Contoso(), ByName("PurchaseManager"), LicensingServerAddress).Entities);
    }

    [Fact]
    public void LicenceKeyOfAnotherOrganizationOrPastItsExpiryIsInvalid()
    {
        DateTime expiry = DateTime.Today.AddYears(1);
        // The key is built for a random organization id, so it does not match contoso. The
        // expected name suffix uses full and the expiry from DateTime.ToString in lower case,
        // which depends on the current culture.
        string otherKey = new LicenseKey().LicensekeyGenerate(Guid.NewGuid(), "fabrikam", 10, expiry, "PurchaseOrder");
        Entity other = Pipeline.RetrieveMultiple(Contoso(Licensing(otherKey, 10)), ByName("PurchaseOrder"), LicensingServerAddress).Entities.Single();
        Assert.Equal(false, other["lantebex_isvalid"]);
        Assert.Equal("PurchaseOrder;lantebex_isvalid:false;lantebex_expirydate:full," + expiry.ToString().ToLower(), other["lantebex_name"]);

        Organization organization = Contoso();
        // This key is for the right organization but expired yesterday, and it must still give
        // isvalid false.
        string expiredKey = new LicenseKey().LicensekeyGenerate(organization.Id, "contoso", 10, DateTime.Today.AddDays(-1), "PurchaseOrder");
        organization.Create(Licensing(expiredKey, 10));
        Assert.Equal(false, Pipeline.RetrieveMultiple(organization, ByName("PurchaseOrder"), LicensingServerAddress).Entities.Single()["lantebex_isvalid"]);
    }

    [Fact]
    public void MoreActiveUsersThanTheKeyHoldsAsksTheServerForTheLicence()
    {
        // The key allows 2 users. The first query must not reach the refusing server, and adding
        // one enabled user must reach it. So the test relies on only Anna Berg and Tom Hale
        // counting as active, with the disabled user, Support User, Delegated Admin, and the users
        // with caltype 1 or accessmode 4 all left out.
        string key = new LicenseKey().LicensekeyGenerate(Guid.NewGuid(), "fabrikam", 2, DateTime.Today.AddYears(1), "PurchaseOrder");
        Organization organization = Contoso(
            Licensing(key, 2),
            User("Anna Berg"),
            User("Tom Hale"),
            User("Support User"),
            User("Delegated Admin"),
            User("Eva Lind", "caltype", new OptionSetValue(1)),
            User("Ole Dahl", "accessmode", new OptionSetValue(4)),
            Record("systemuser", "fullname", "Former Staff", "isdisabled", true));

        Assert.Equal(false, Pipeline.RetrieveMultiple(organization, ByName("PurchaseOrder"), LicensingServerAddress).Entities.Single()["lantebex_isvalid"]);

        organization.Create(User("Kari Moe"));
        // A third counted user against the key's two makes the plug-in ask the licensing server,
        // and its 403 comes out of the pipeline as a WebException.
        var refusal = Assert.Throws<WebException>(() => Pipeline.RetrieveMultiple(organization, ByName("PurchaseOrder"), LicensingServerAddress));
        Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)refusal.Response).StatusCode);
    }
}

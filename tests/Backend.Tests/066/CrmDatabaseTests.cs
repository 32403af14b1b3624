/*
 * Runs the CRM engine's SQL scenarios against local PostgreSQL and MariaDB servers, and its SQL
 * Server and MongoDB clients against a closed port. Before each test, InitializeAsync creates the
 * same uniquely named four-row contacts table in both servers, and DisposeAsync drops it.
 * Processor builds a template whose scenarios query that table, taking the connection from the
 * options through [ConnectionString], and gets its processor from the shared host. Theories run
 * each lookup once per server.
 */
using Integration.Crm.Engine;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;
using Xunit;

namespace Backend.Tests.Part066;

/// <summary>
/// SQL scenarios against the local PostgreSQL (database_single) and MariaDB (crm_contacts) servers,
/// each on a table of contacts the test makes and drops; the SQL Server and MongoDB clients up to
/// the connection to a closed port.
/// </summary>
public class CrmDatabaseTests : IAsyncLifetime
{
    public const string PostgresConnection = "Host=127.0.0.1;Port=5432;Username=phonesystem;Password=phonesystem;Database=database_single";
    public static readonly string MariaDbConnection = Environment.GetEnvironmentVariable("CRM_TEST_MARIADB")
        ?? "Server=127.0.0.1;Port=3306;User ID=phonesystem;Password=phonesystem;Database=crm_contacts";

    /// <summary>
    /// A new name for each test instance. It is interpolated straight into the SQL text and holds
    /// only letters, digits and underscores.
    /// </summary>
    private readonly string _table = "crm_test_contacts_" + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// The service URL points at port 1 on loopback; maxCompareLength is -1 instead of the default
    /// 9.
    /// </summary>
    private readonly MemoryOptions _options = new("http://127.0.0.1:1", maxCompareLength: -1);

    /// <summary>
    /// Literals escape quotes by doubling them, as standard SQL does. O'Hara supplies quotes for
    /// the parameter test. 50% Off and 500 Club both start with 50, but only one holds a literal
    /// percent sign, for the LIKE test.
    /// </summary>
    private static readonly string[] Rows =
    [
        "('1', 'Ann', 'Lee', '+442079460001', 'ann@example.com')",
        "('2', 'Oona', 'O''Hara', '+442079460002', 'o''hara@example.com')",
        "('3', '50% Off', 'Shop', '+442079460003', 'shop@example.com')",
        "('4', '500 Club', 'Bar', '+442079460004', 'club@example.com')",
    ];

    public async Task InitializeAsync()
    {
        var create = $"create table {_table} (id varchar(10), first_name varchar(50), last_name varchar(50), phone varchar(30), email varchar(80))";
        var insert = $"insert into {_table} values " + string.Join(", ", Rows);
        await using (var pg = new NpgsqlConnection(PostgresConnection))
        {
            await pg.OpenAsync();
            await new NpgsqlCommand(create, pg).ExecuteNonQueryAsync();
            await new NpgsqlCommand(insert, pg).ExecuteNonQueryAsync();
        }
        await using (var my = new MySqlConnection(MariaDbConnection))
        {
            await my.OpenAsync();
            await new MySqlCommand(create, my).ExecuteNonQueryAsync();
            // For MariaDB the doubled quotes are rewritten as backslash-escaped quotes before the
            // same insert is sent.
            await new MySqlCommand(insert.Replace("''", "\\'"), my).ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// if exists keeps cleanup from throwing when initialisation failed before a table was created.
    /// </summary>
    public async Task DisposeAsync()
    {
        await using (var pg = new NpgsqlConnection(PostgresConnection))
        {
            await pg.OpenAsync();
            await new NpgsqlCommand($"drop table if exists {_table}", pg).ExecuteNonQueryAsync();
        }
        await using var my = new MySqlConnection(MariaDbConnection);
        await my.OpenAsync();
        await new MySqlCommand($"drop table if exists {_table}", my).ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Shared by every SQL scenario. The id column must be present, the five columns become
    /// variables by their aliased names, and they fill the contact's fields. The id becomes
    /// EntityId, which the lookup test sees as ContactRawData.
    /// </summary>
    private const string Contact = """
          <Rules><Rule Type="Any">id</Rule></Rules>
          <Variables>
            <Variable Name="ContactId" Path="id" />
            <Variable Name="First" Path="first" />
            <Variable Name="Last" Path="last" />
            <Variable Name="Phone" Path="phone" />
            <Variable Name="Mail" Path="email" />
          </Variables>
          <Outputs AllowEmpty="false">
            <Output Type="FirstName" Value="[First]" />
            <Output Type="LastName" Value="[Last]" />
            <Output Type="PhoneBusiness" Value="[Phone]" />
            <Output Type="Email" Value="[Mail]" />
            <Output Type="EntityId" Value="[ContactId]" />
          </Outputs>
    """;

    private ICrmProcessor Processor(string databaseType, string connection)
    {
        _options.SetValue("ConnectionString", connection);
        var columns = $"select id, first_name as first, last_name as last, phone, email from {_table}";
        // MySQL builds the pattern with concat, since there || is logical OR by default;
        // PostgreSQL concatenates with ||.
        var like = databaseType == "MySQL" ? "concat('%', @SearchText, '%')" : "'%' || @SearchText || '%'";
        // With $$, single braces stay literal and {{...}} interpolates. The scenario with the
        // empty Id answers number lookups. In CopyOutLines, &#10; is a line feed inside the
        // attribute, so its statement breaks before to.
        var xml = $$"""
            <?xml version="1.0" encoding="utf-8"?>
            <Crm Country="GB" Name="SqlCrm" Version="1">
              <Number Prefix="AsIs" MaxLength="" />
              <Parameters>
                <Parameter Name="ConnectionString" Type="String" />
                <Parameter Name="MongoUrl" Type="String" />
              </Parameters>
              <Authentication Type="No" />
              <Scenarios>
                <Scenario Id="" Type="SQLDatabase">
                  <Query DatabaseType="{{databaseType}}" ConnectionString="[ConnectionString]" Statement="{{columns}} where phone = @Number" />
            {{Contact}}
                </Scenario>
                <Scenario Id="LookupByEmail" Type="SQLDatabase">
                  <Query DatabaseType="{{databaseType}}" ConnectionString="[ConnectionString]" Statement="{{columns}} where email = @Email" />
            {{Contact}}
                </Scenario>
                <Scenario Id="SearchContacts" Type="SQLDatabase">
                  <Query DatabaseType="{{databaseType}}" ConnectionString="[ConnectionString]" Statement="{{columns}} where first_name like {{like}} order by id limit @MaxCount" />
            {{Contact}}
                </Scenario>
                <Scenario Id="CopyOut" Type="SQLDatabase">
                  <Query DatabaseType="{{databaseType}}" ConnectionString="[ConnectionString]" Statement="copy {{_table}} to stdout" />
                  <Outputs AllowEmpty="true" />
                </Scenario>
                <Scenario Id="CopyOutLines" Type="SQLDatabase">
                  <Query DatabaseType="{{databaseType}}" ConnectionString="[ConnectionString]" Statement="copy {{_table}}&#10;to stdout" />
                  <Outputs AllowEmpty="true" />
                </Scenario>
                <Scenario Id="MongoInsert" Type="NoSQLDatabase">
                  <Command DatabaseType="MongoDB" ConnectionString="[MongoUrl]" Database="crm" Collection="contacts" CommandType="Insert">
                    <CommandData>
                      <Value Key="email">[Who]</Value>
                      <Value Key="age" Type="Integer">30</Value>
                    </CommandData>
                  </Command>
                  <Outputs AllowEmpty="true" />
                </Scenario>
              </Scenarios>
            </Crm>
            """;
        return CrmEngineHost.Processor(CrmTemplates.Read(xml), _options);
    }

    public static TheoryData<string, string> Databases => new()
    {
        { "PostgreSQL", PostgresConnection },
        { "MySQL", MariaDbConnection },
    };

    // Job: caller lookup by number and e-mail through SQL scenarios, values bound as parameters.
    [Theory]
    [MemberData(nameof(Databases))]
    public async Task SqlLookups_ByNumberAndEmail(string databaseType, string connection)
    {
        var processor = Processor(databaseType, connection);
        // The number arrives with spaces while the row holds +442079460001, so the engine must
        // normalise it before binding it to @Number.
        var byNumber = Assert.Single(await processor.GetContactInfo("+44 20 7946 0001", InteractionTypes.InboundCall));
        Assert.Equal(("Ann", "Lee", "1"), (byNumber.FirstName, byNumber.LastName, byNumber.ContactRawData));

        // PostgreSQL's = is case-sensitive and the stored address is lower case, so this expects
        // the address to be bound in lower case. The quote in O'Hara travels as part of the value.
        var byEmail = Assert.Single(await processor.GetContactInfoByEmail("O'Hara@example.com"));
        Assert.Equal(("Oona", "O'Hara"), (byEmail.FirstName, byEmail.LastName));
        // Bound as a value, this text with quotes is compared as one whole address and matches no
        // row.
        Assert.Empty(await processor.GetContactInfoByEmail("x' or '1'='1"));
    }

    // Job: text search through SQL: LIKE wildcards in the text are taken literally.
    [Theory]
    [MemberData(nameof(Databases))]
    public async Task SqlSearch_EscapesLikeWildcards(string databaseType, string connection)
    {
        var processor = Processor(databaseType, connection);
        // With 50%, only the row containing a real percent sign matches, so the % was escaped. 50
        // matches both rows in id order, and a maximum of 1 keeps only the first through limit
        // @MaxCount.
        Assert.Equal(["50% Off"], (await processor.SearchContacts("50%", 10)).Select(c => c.FirstName));
        Assert.Equal(["50% Off", "500 Club"], (await processor.SearchContacts("50", 10)).Select(c => c.FirstName));
        Assert.Equal(["50% Off"], (await processor.SearchContacts("50", 1)).Select(c => c.FirstName));
    }

    // Error path: COPY TO/FROM is refused before PostgreSQL is asked, also with a line break before TO.
    [Theory]
    [InlineData("CopyOut")]
    [InlineData("CopyOutLines")]
    public async Task Postgres_CopyRefused(string scenario)
    {
        var error = await Assert.ThrowsAsync<Exception>(() => Processor("PostgreSQL", PostgresConnection).ExecuteScenarioByName(scenario, [], false));
        Assert.Equal("COPY TO/FROM statement is prohibited.", error.Message);
    }

    // Error path: a database type the engine has no client for.
    [Fact]
    public async Task UnknownDatabaseType_Refused()
    {
        _options.SetValue("ConnectionString", PostgresConnection);
        var template = CrmTemplates.Read(CrmTemplates.Xml());
        // The spread builds a new array holding the template's scenarios plus this one, which is
        // then run by its Id.
        var scenario = new ProtocolScenario { Id = "Odd", ScenarioType = ScenarioType.SQLDatabase, Query = new ScenarioQuery { DatabaseType = (SQLDatabaseType)7, Statement = "select 1" } };
        template.Scenarios = [.. template.Scenarios, scenario];
        var error = await Assert.ThrowsAsync<Exception>(() => CrmEngineHost.Processor(template, _options).ExecuteScenarioByName("Odd", [], false));
        Assert.Equal("Invalid database type: 7", error.Message);
    }

    // Error path: SQL Server not reachable: the client's connection error reaches the caller.
    [Fact]
    public async Task SqlServer_NotReachable()
    {
        var connection = $"Server=127.0.0.1,{CrmEngineTests.ClosedPort()};User ID=sa;Password=x;Connect Timeout=3;Encrypt=false";
        var processor = Processor("MsSQL", connection);
        // The COPY statement goes to the SQL Server client, which fails on connecting, so the COPY
        // refusal is a PostgreSQL check only. A lookup through the same unreachable server returns
        // no contacts instead of throwing.
        await Assert.ThrowsAsync<SqlException>(() => processor.ExecuteScenarioByName("CopyOut", [], false));
        Assert.Empty(await processor.GetContactInfo("+44 20 7946 0001", InteractionTypes.InboundCall));
    }

    // Error path: MongoDB not reachable: the document built from the command data, then the driver's timeout.
    [Fact]
    public async Task MongoDb_NotReachable()
    {
        // One-second server selection and connect timeouts make the driver give up quickly with
        // its TimeoutException.
        _options.SetValue("MongoUrl", $"mongodb://127.0.0.1:{CrmEngineTests.ClosedPort()}/?serverSelectionTimeoutMS=1000&connectTimeoutMS=1000");
        var processor = Processor("PostgreSQL", PostgresConnection);
        var debugger = new RecordingDebugger();
        processor.AttachDebugger(debugger);
        await Assert.ThrowsAsync<TimeoutException>(() => processor.ExecuteScenarioByName("MongoInsert", [new("Who", "ann@example.com")], false));
        // The debugger's message is the document built before connecting: [Who] is replaced by the
        // parameter and age is written as the integer 30, not a string.
        Assert.Equal("""{"email":"ann@example.com","age":30}""", Assert.Single(debugger.Messages));
    }
}

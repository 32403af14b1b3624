/*
 * Builds the XML text of a test CRM template and parses it with the engine's reader. Xml fills one
 * raw string with the template name, an Authentication element and any extra scenarios, pasting
 * the shared ContactVariables block into each scenario that returns contacts so all of them map
 * the service's JSON to the same outputs. Template chains Xml and Read for callers that vary only
 * authentication and scenarios. Every request URL starts with the ServiceUrl parameter and uses a
 * route that CrmService answers.
 */
using System.Text;
using Integration.Crm.Engine;

namespace Backend.Tests.Part066;

/// <summary>
/// A CRM template as the template files hold it: scenarios against the test CRM service (its URL
/// is the ServiceUrl option), with no, basic or scenario authentication.
/// </summary>
internal static class CrmTemplates
{
    private const string ContactVariables = """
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
            <Output Type="EntityType" Value="Contacts" />
            <Output Type="ContactUrl" Value="[ServiceUrl]/contacts/[ContactId]" />
          </Outputs>
    """;

    /// <summary>
    /// Named arguments let callers change one part, e.g. Xml(authentication: BasicAuthentication);
    /// authentication is inserted verbatim where the Authentication element belongs, and
    /// extraScenarios just before the closing Scenarios tag. Inside XML attributes the query
    /// separators are written &amp;amp; and the SkipIf quotes &amp;quot;. The Auth scenario posts a
    /// form-encoded refresh_token grant to /token, whose access_token, expires_in and refresh_token
    /// keys feed the Bearer outputs; the number lookup has an empty Id; contact creation sends the
    /// number as phones[0].number, the only posted phone CrmService reads; the /lookup scenario
    /// expects the plain text CrmService echoes.
    /// </summary>
    public static string Xml(string name = "TestCrm", string authentication = """<Authentication Type="No" />""", string extraScenarios = "") => $"""
    <?xml version="1.0" encoding="utf-8"?>
    <Crm Country="GB" Name="{name}" Version="1" ListPageSize="0">
      <Number Prefix="AsIs" MaxLength="" />
      <Connection MaxConcurrentRequests="2" />
      <Parameters>
        <Parameter Name="ServiceUrl" Type="String" Title="Service URL" />
        <Parameter Name="User" Type="String" Title="User" Default="agent" />
        <Parameter Name="Password" Type="Password" Title="Password" />
        <Parameter Name="RefreshToken" Type="OAuth" Title="Sign in" />
      </Parameters>
      {authentication}
      <Scenarios>
        <Scenario Id="Auth" Type="REST">
          <Request Url="[ServiceUrl]/token" RequestType="Post" RequestEncoding="UrlEncoded" ResponseType="Json">
            <PostValues>
              <Value Key="grant_type">refresh_token</Value>
              <Value Key="refresh_token">[RefreshToken]</Value>
            </PostValues>
          </Request>
          <Rules><Rule Type="Any">access_token</Rule></Rules>
          <Variables>
            <Variable Name="AccessToken" Path="access_token" />
            <Variable Name="ExpiresIn" Path="expires_in" />
            <Variable Name="NewRefreshToken" Path="refresh_token" />
          </Variables>
          <Outputs AllowEmpty="false">
            <Output Type="Bearer" Value="[AccessToken]" />
            <Output Type="BearerExpiration" Value="[ExpiresIn]" />
            <Output Type="RefreshToken" Value="[NewRefreshToken]" />
          </Outputs>
        </Scenario>
        <Scenario Id="" Type="REST">
          <Request Url="[ServiceUrl]/contacts?phone=[EscapedNumber]&amp;direction=[CallDirection]&amp;interaction=[InteractionType]" RequestType="Get" ResponseType="Json" />
    {ContactVariables}
        </Scenario>
        <Scenario Id="LookupByEmail" Type="REST">
          <Request Url="[ServiceUrl]/contacts?email=[EscapedEmail]" RequestType="Get" ResponseType="Json" />
    {ContactVariables}
        </Scenario>
        <Scenario Id="SearchContacts" Type="REST">
          <Request Url="[ServiceUrl]/contacts?q=[EscapedSearchText]" RequestType="Get" ResponseType="Json" />
    {ContactVariables}
        </Scenario>
        <Scenario Id="GetAllContacts" Type="REST">
          <Request Url="[ServiceUrl]/contacts?page=[Page]&amp;size=[PageSize]" RequestType="Get" ResponseType="Json" />
    {ContactVariables}
        </Scenario>
        <Scenario Id="CreateContactRecordFromClient" Type="REST">
          <Request Url="[ServiceUrl]/contacts" RequestType="Post" RequestEncoding="Json" ResponseType="Json">
            <PostValues>
              <Value Key="first">[FirstName]</Value>
              <Value Key="last">[LastName]</Value>
              <Value Key="email">[Email]</Value>
              <Value Key="company" SkipIf="[Company] == &quot;&quot;">[Company]</Value>
              <Value Key="priority" Type="Integer">3</Value>
              <Value Key="subscribed" Type="Boolean">true</Value>
              <Object Key="source">
                <Value Key="channel">phone</Value>
              </Object>
              <Array Key="phones">
                <Object>
                  <Value Key="number">[Number]</Value>
                </Object>
                <Value If="false">left out</Value>
              </Array>
            </PostValues>
          </Request>
    {ContactVariables}
        </Scenario>
        <Scenario Id="ReportCall" Type="REST">
          <Request Url="[ServiceUrl]/calls" RequestType="Post" RequestEncoding="Json" ResponseType="Json">
            <PostValues>
              <Value Key="type">[CallType]</Value>
              <Value Key="direction">[CallDirection]</Value>
              <Value Key="number">[Number]</Value>
              <Value Key="name">[Name]</Value>
              <Value Key="entity">[EntityId]</Value>
              <Value Key="agent">[Agent]</Value>
              <Value Key="duration">[Duration]</Value>
              <Value Key="recording">[RecordingUrl]</Value>
            </PostValues>
          </Request>
        </Scenario>
        <Scenario Id="ReportChat" Type="REST">
          <Request Url="[ServiceUrl]/chats" RequestType="Post" RequestEncoding="Json" ResponseType="Json">
            <PostValues>
              <Value Key="number">[Number]</Value>
              <Value Key="entity">[EntityId]</Value>
              <Value Key="messages">[ChatMessages]</Value>
            </PostValues>
          </Request>
        </Scenario>
        <Scenario Id="LookupFromCFD_Contacts_LookupByNumber" Type="REST">
          <Request Url="[ServiceUrl]/lookup?number=[EscapedNumber]&amp;entity=[EntityType]" RequestType="Get" ResponseType="PlainText" />
          <Outputs AllowEmpty="true" />
        </Scenario>
        <Scenario Id="ContactName" Type="REST">
          <Request Url="[ServiceUrl]/contacts?email=[Who]" RequestType="Get" ResponseType="Json" />
          <Rules><Rule Type="Any">id</Rule></Rules>
          <Variables>
            <Variable Name="First" Path="first" />
            <Variable Name="Last" Path="last" />
          </Variables>
          <Outputs AllowEmpty="false">
            <Output Type="Result" Value="[First] [Last]" />
          </Outputs>
        </Scenario>
    {extraScenarios}
      </Scenarios>
    </Crm>
    """;

    /// <summary>
    /// The credential text joins the User and Password parameters with a colon, and User defaults
    /// to "agent"; a test's RequiredAuthorization has to equal the header the engine sends for it.
    /// </summary>
    public const string BasicAuthentication = """<Authentication Type="Basic"><Value>[User]:[Password]</Value></Authentication>""";
    /// <summary>
    /// Names the Auth scenario by its Id; CrmService answers /token without checking Authorization,
    /// so this scenario can get a token while RequiredAuthorization is set.
    /// </summary>
    public const string ScenarioAuthentication = """<Authentication Type="Scenario"><Value>Auth</Value></Authentication>""";

    public static CrmIntegrationTemplate Read(string xml)
    {
        // UTF-8 bytes match the encoding named in the XML declaration; the using disposes the
        // stream once CrmTemplateFuncs.Read has returned.
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(xml));
        return CrmTemplateFuncs.Read(stream);
    }

    /// <summary>
    /// Keeps the default name TestCrm; only the authentication and the extra scenarios vary.
    /// </summary>
    public static CrmIntegrationTemplate Template(string authentication = """<Authentication Type="No" />""", string extraScenarios = "")
        => Read(Xml(authentication: authentication, extraScenarios: extraScenarios));
}

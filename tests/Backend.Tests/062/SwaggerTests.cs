/*
 * Fetches the API description as YAML without a sign-in, parses it with the OpenAPI reader and
 * checks the shapes a client generator relies on. These are the path keys, operation ids, tags,
 * path parameters, request-body titles, schema properties and nullability, the warning enum and
 * the OAuth2 scheme. A parse that reports any diagnostic error fails before these checks run.
 */
using System.Net;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Microsoft.OpenApi.Readers;
using Xunit;

namespace Backend.Tests.Part062;

[Collection(Part067.ManagementConsoleCollection.Name)]
public class SwaggerTests
{
    [Fact]
    public async Task The_program_serves_its_API_description_to_anyone_with_the_routes_rewritten_for_client_generators()
    {
        // Anonymous client, so the description must be served without a sign-in.
        using var client = XapiHost.Anonymous();
        var response = await client.GetAsync("/xapi/v1/swagger.yaml");
        var yaml = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, yaml);

        // Only diagnostic errors are checked; warnings from the reader do not fail the test.
        var document = new OpenApiStringReader().Read(yaml, out var diagnostic);
        Assert.Empty(diagnostic.Errors);
        Assert.Equal("XAPI", document.Info.Title);

        // The routes, with the operations their segments allow and the ids the controller's tables give.
        var users = document.Paths["/Users"].Operations;
        Assert.Equal("ListUser", users[OperationType.Get].OperationId);
        Assert.Equal("CreateUser", users[OperationType.Post].OperationId);
        Assert.Equal("Users", Assert.Single(users[OperationType.Get].Tags).Name);
        // The Id inside /Users({Id}) must be declared as a path parameter, not as a query
        // parameter.
        Assert.Contains(document.Paths["/Users({Id})"].Operations[OperationType.Get].Parameters, p => p.Name == "Id" && p.In == ParameterLocation.Path);
        Assert.Equal("GetMyUser", document.Paths["/MyUser"].Operations[OperationType.Get].OperationId);
        Assert.Equal("ListSecurityRefreshToken", document.Paths["/SecurityTokens"].Operations[OperationType.Get].OperationId);
        Assert.Equal("RevokeSecurityToken", document.Paths["/SecurityTokens({Id})/Pbx.RevokeToken"].Operations[OperationType.Post].OperationId);
        // An operation import is tagged as the table says.
        var updates = Assert.Single(document.Paths, p => p.Key.StartsWith("/GetUpdates(")).Value.Operations[OperationType.Get];
        // The path key begins with /GetUpdates( followed by its parameters, so it is found by
        // prefix, and Single requires exactly one such path.
        Assert.Equal("Updates", Assert.Single(updates.Tags).Name);
        // A request body is named after its operation.
        var body = document.Paths["/SystemStatus/Pbx.SetMultiCompanyMode"].Operations[OperationType.Post].RequestBody;
        // The request-body schema title joins the entity set, the action name and RequestBody.
        Assert.Equal("SystemStatusSetMultiCompanyModeRequestBody", body.Content["application/json"].Schema.Title);

        // The model's schemas, the ids made nullable, the warnings and the sign-in scheme.
        Assert.Contains("FirstName", document.Components.Schemas["Pbx.User"].Properties.Keys);
        Assert.True(document.Components.Schemas["Pbx.UserGroup"].Properties["Id"].Nullable);
        var warnings = document.Components.Schemas["Pbx.Warnings"].Enum.Cast<OpenApiString>().Select(s => s.Value).ToList();
        Assert.Contains("WARNINGS.XAPI.INVALID", warnings);
        Assert.Contains(ExtensionUtils.Warnings.NoMoreNumbersAvailable, warnings);
        Assert.Equal(SecuritySchemeType.OAuth2, document.Components.SecuritySchemes["Application"].Type);
        // Operations carry tags, as checked above, yet the document-level tag list must be empty.
        Assert.Empty(document.Tags);
    }
}

/*
 * Builds Microsoft Graph request builders from hand-written drive URLs, so callers can address
 * drive items, their children and upload sessions by a path relative to the root of /drive. Each
 * builder gets the client's RequestAdapter and the full URL. Children paths go into the URL
 * escaped too, and like item and upload-session names pass through Uri.EscapeDataString first.
 */
using System.Collections.Generic;
using Microsoft.Graph;
using Microsoft.Graph.Drives.Item.Items.Item;
using Microsoft.Graph.Drives.Item.Items.Item.Children;
using Microsoft.Graph.Drives.Item.Items.Item.CreateUploadSession;

namespace _BRIVOLIA.Filesystem.SharePoint;

internal static class GraphServiceClientExtensions
{
    private static string ChildrenBaseUrl(string path)
    {
        // A null or empty path lists the root's children; otherwise the path-based form
        // root:/{path}:/children is used.
        return !String.IsNullOrEmpty(path)
            ? $"https://graph.microsoft.com/v1.0/drive/root:/{Uri.EscapeDataString(path)}:/children"
            : "https://graph.microsoft.com/v1.0/drive/root/children";
    }

    public static ChildrenRequestBuilder TypedChildren(this GraphServiceClient _client, string name, string[] select = null)
    {
        var url = ChildrenBaseUrl(name);
        // The select fields become one $select query; for example, {"name","size"} gives
        // ?$select=name,size.
        if (select != null)
            url += $"?$select={string.Join(",", select)}";
        return new ChildrenRequestBuilder(url, _client.RequestAdapter);
    }

    public static CustomDriveItemItemRequestBuilder TypedDriveItem(this GraphServiceClient _client, string name, string[] select = null)
    {
        var url = $"https://graph.microsoft.com/v1.0/drive/root:/{Uri.EscapeDataString(name)}";
        if (select != null)
            url += $"?$select={string.Join(",", select)}";
        return new CustomDriveItemItemRequestBuilder(new Dictionary<string, object>(), _client.RequestAdapter, url);
    }

    public static CreateUploadSessionRequestBuilder TypedUploadSession(this GraphServiceClient _client, string name)
    {
        var path = $"https://graph.microsoft.com/v1.0/drive/root:/{Uri.EscapeDataString(name)}:/createUploadSession";
        return new CreateUploadSessionRequestBuilder(path, _client.RequestAdapter);
    }
}

/*
 * Checks the folder layout PathUtils builds under the test data root, and the XML helpers.
 * SafeXDocument.Parse reads plain XML but throws on a document type declaration. The selection
 * extensions find nodes by path, child name and attribute.
 */
using System.Xml;
using GenericUtilsNet;
using Xunit;

namespace Backend.Tests.Part012;

public class PathAndXmlTests
{
    [Fact]
    public void PathUtils_LaysOutTheFoldersUnderTheSettingsRoot()
    {
        // GetFullPath makes the expectation absolute, matching the full paths the helpers return.
        var root = Path.GetFullPath(TestEnvironment.AppData);
        Assert.Equal(root, PathUtils.GetAppDataPath());
        Assert.Equal(Path.Combine(root, "Bin"), PathUtils.GetAppDataBinPath());
        Assert.Equal(Path.Combine(root, "Data", "Logs"), PathUtils.GetAppDataLogPath());
        Assert.Equal(Path.Combine(root, "Instance1"), PathUtils.GetAppDataInstancePath());
        // Extension resources sit inside the instance folder.
        Assert.StartsWith(PathUtils.GetAppDataInstancePath(), PathUtils.GetExtensionResourcePath());
        // the user images folder is the one served as /user_images from Data/Http/wwwroot
        Assert.Equal(Path.Combine(root, "Data", "Http", "wwwroot", "user_images"), PathUtils.GetUserImagesPath());
    }

    [Fact]
    public void SafeXDocument_ParsesPlainXmlAndRefusesDtds()
    {
        var doc = SafeXDocument.Parse("<prov Secret=\"s3\" LocalSipPort=\"5060\"><x/></prov>");
        Assert.Equal("s3", doc.Root.GetAttribute("Secret"));
        Assert.Null(doc.Root.GetAttribute("Missing"));

        const string entityBomb = "<?xml version=\"1.0\"?><!DOCTYPE r [<!ENTITY e SYSTEM \"file:///etc/passwd\">]><r>&e;</r>";
        // The DOCTYPE declaration alone is enough for an XmlException.
        Assert.Throws<XmlException>(() => SafeXDocument.Parse(entityBomb));
    }

    [Fact]
    public void XmlExtensions_SelectByPathChildAndAttribute()
    {
        var root = SafeXDocument.Parse(
            "<t><header><type>phone</type><models><model name='a'/><model/><model name='b'/></models></header>" +
            "<data><device><field name='RegistrarHost'>pbx</field><field name='RegistrarPort'>5060</field></device></data></t>").Root;
        Assert.Equal("phone", root.SelectSingleNode("header/type").Value);
        Assert.Null(root.SelectSingleNode("header/missing"));
        // Three children named model, including the one without a name attribute.
        Assert.Equal(3, root.SelectNodes("header/models", "model").Count());
        // The attribute argument keeps only children that carry it, so the unnamed model drops
        // out; the rest stay in document order.
        Assert.Equal(new[] { "a", "b" }, root.SelectNodes("header/models", "model", "name").Select(m => m.GetAttribute("name")));
        // The fourth argument must equal the attribute's value, which picks the RegistrarPort
        // field.
        Assert.Equal("5060", root.SelectSingleNode("data/device", "field", "name", "RegistrarPort").Value);
        Assert.Null(root.SelectSingleNode("data/device", "field", "name", "Nothing"));
        // A missing path gives null, not an empty sequence, so callers must test for null before
        // enumerating.
        Assert.Null(root.SelectNodes("data/none", "field"));            // no element at the path
    }
}

/*
 * Resolves the filesystem factory from the Autofac container and checks that each LocationSettings
 * type selects the expected backend. The local and FTP backends then run the same path-based and
 * folder-based operations, and the results are checked against the files on disk. The FTP fixture
 * serves a folder on this machine, so each test creates a random subfolder there and reads its
 * results directly. The local backend works in a random temp folder that Dispose removes. SFTP and
 * SMB are driven only until connecting fails, and SharePoint transfers run against a captured HTTP
 * handler that refuses or fails the requests.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using _BRIVOLIA.Filesystem;
using _BRIVOLIA.Filesystem.GoogleBuckets;
using _BRIVOLIA.Filesystem.Local;
using _BRIVOLIA.Filesystem.SharePoint;
using Autofac;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Graph;
using Xunit;

namespace Backend.Tests.Part015;

/// <summary>
/// Backend choice and the path- and folder-based file operations, on this machine's disk and on
/// a local FTP server.
/// </summary>
public sealed class FilesystemTests : IClassFixture<FtpServerFixture>, IDisposable
{
    private readonly FtpServerFixture _ftp;
    /// <summary>
    /// A container for each test instance, disposed in Dispose.
    /// </summary>
    private readonly IContainer _container = FilesystemContainer.Build();
    private readonly IFilesystemFactory _factory;
    private readonly string _local = Path.Combine(Path.GetTempPath(), "fs015-" + Guid.NewGuid().ToString("N"));
    private readonly string _ftpDir = "t" + Guid.NewGuid().ToString("N");
    private readonly CancellationToken _ct = CancellationToken.None;

    public FilesystemTests(FtpServerFixture ftp)
    {
        _ftp = ftp;
        _factory = _container.Resolve<IFilesystemFactory>();
        Directory.CreateDirectory(_local);
        // Created through the fixture's root on disk, so FTP paths under _ftpDir exist before any
        // test runs.
        Directory.CreateDirectory(Path.Combine(_ftp.Root, _ftpDir));
    }

    public void Dispose()
    {
        _container.Dispose();
        // Only the local folder is removed. The FTP subfolder stays under the fixture root.
        Directory.Delete(_local, true);
    }

    /// <summary>
    /// An FTP location rooted at this test's subfolder.
    /// </summary>
    private LocationSettings FtpSettings() => new()
    {
        FileSystemType = FileSystemType.Ftp,
        FtpPath = _ftp.Url(_ftpDir),
        FtpUser = FtpServerFixture.User,
        FtpPassword = FtpServerFixture.Password
    };

    /// <summary>(filesystem, folder to work in, the same folder on this machine's disk)</summary>
    private (IFilesystem Fs, string Dir, string DiskDir) Backend(string kind) => kind == "local"
        ? (_factory.CreateFileSystem(new LocationSettings { FileSystemType = FileSystemType.Local, LocalPath = _local }), _local, _local)
        : (_factory.CreateFileSystem(FtpSettings()), _ftp.Url(_ftpDir), Path.Combine(_ftp.Root, _ftpDir));

    private static byte[] Data(int size)
    {
        var data = new byte[size];
        // The generator is seeded with the size, so equal sizes always give the same bytes.
        new Random(size).NextBytes(data);
        return data;
    }

    [Fact]
    public void Location_type_selects_the_backend()
    {
        var local = _factory.CreateFileSystem(new LocationSettings { FileSystemType = FileSystemType.Local, LocalPath = _local });
        using (var s = local.CreateFile(Path.Combine(_local, "a.bin")))
            s.WriteByte(1);
        Assert.True(File.Exists(Path.Combine(_local, "a.bin")));

        var ftp = _factory.CreateFileSystem(FtpSettings());
        // The FTP backend takes full URLs as paths. The file appears under the fixture root on
        // disk.
        using (var s = ftp.CreateFile(_ftp.Url(_ftpDir + "/b.bin")))
            s.WriteByte(2);
        Assert.True(File.Exists(Path.Combine(_ftp.Root, _ftpDir, "b.bin")));

        // The bucket setting takes the service-account JSON base64-encoded.
        var key = Convert.ToBase64String(Encoding.UTF8.GetBytes(ServiceAccountJson()));
        Assert.IsType<GbFileSystem>(_factory.CreateFileSystem(new LocationSettings { FileSystemType = FileSystemType.GoogleBucket, GbJson = key, GbPath = "bucket" }));
        Assert.IsType<SharePointFileSystem>(_factory.CreateFileSystem(new LocationSettings { FileSystemType = FileSystemType.SharePoint }));
        // GoogleDrive has no backend, so the factory throws.
        Assert.Throws<NotSupportedException>(() => _factory.CreateFileSystem(new LocationSettings { FileSystemType = FileSystemType.GoogleDrive }));
    }

    /// <summary>
    /// SFTP (also an ftp location whose path starts with sftp) and SMB shares are tried up to the
    /// connection: the SFTP client reads a server that is not SSH, the SMB client finds no server.
    /// </summary>
    [Theory]
    [InlineData(FileSystemType.Sftp)]
    [InlineData(FileSystemType.Ftp)]
    [InlineData(FileSystemType.NetworkShare)]
    public async Task Sftp_and_share_locations_connect_with_their_protocol(FileSystemType type)
    {
        // Port 0 lets the system choose a free port.
        using var notSsh = new TcpListener(IPAddress.Loopback, 0);
        notSsh.Start();
        var url = $"sftp://127.0.0.1:{((IPEndPoint)notSsh.LocalEndpoint).Port}/data";
        // Accepts one connection and answers with a greeting that is not SSH.
        var answer = Task.Run(async () =>
        {
            using var c = await notSsh.AcceptTcpClientAsync();
            await c.GetStream().WriteAsync("220 not ssh\r\n"u8.ToArray());
        });

        // FtpPath and SftpPath both hold the sftp URL, so the Ftp case also reaches the SFTP
        // client.
        var fs = _factory.CreateFileSystem(new LocationSettings
        {
            FileSystemType = type, FtpPath = url, SftpPath = url, SftpUser = "u", SftpPassword = "p",
            NsPath = "smb://127.0.0.1/share", NsUser = "u", NsPassword = "p"
        });

        if (type == FileSystemType.NetworkShare)
        {
            // No SMB server listens here, and the message names that failure.
            var ex = await Assert.ThrowsAsync<IOException>(() => fs.FileExistsAsync("smb://127.0.0.1/share/a.zip", _ct));
            Assert.Contains("smb server", ex.Message);
        }
        else
        {
            await Assert.ThrowsAsync<Renci.SshNet.Common.SshConnectionException>(() => fs.FileExistsAsync(url + "/a.zip", _ct));
            // Awaiting the answer proves the client really connected to the listener.
            await answer;
        }
    }

    [Theory]
    [InlineData("local")]
    [InlineData("ftp")]
    public async Task Path_operations(string kind)
    {
        var (fs, dir, diskDir) = Backend(kind);
        var data = Data(70_000);

        using (var s = fs.CreateFile(fs.Combine(dir, "backup.1.zip")))
            s.Write(data);
        using (var s = fs.CreateFile(fs.Combine(dir, "backup.zip")))
            s.Write(Data(10));
        // A directory whose name matches the pattern, used to show that GetFiles lists files only.
        Directory.CreateDirectory(Path.Combine(diskDir, "backup.9.zip"));
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(diskDir, "backup.1.zip")));

        // Only backup.1.zip qualifies: backup.zip has nothing between the dots, and backup.9.zip
        // is a directory.
        var found = Assert.Single(fs.GetFiles(dir, "backup.*.zip"));
        Assert.Equal(("backup.1.zip", 70_000L), (found.Filename, found.Size));

        await fs.MoveAsync(fs.Combine(dir, "backup.1.zip"), fs.Combine(dir, "backup.2.zip"), _ct);
        Assert.False(await fs.FileExistsAsync(fs.Combine(dir, "backup.1.zip"), _ct));
        Assert.True(await fs.FileExistsAsync(fs.Combine(dir, "backup.2.zip"), _ct));
        // GetDirectoryName returns the folder in the backend's own form, which is a URL for FTP.
        Assert.Equal(dir, fs.GetDirectoryName(fs.Combine(dir, "backup.2.zip")));

        var read = new MemoryStream();
        using (var s = fs.OpenFile(fs.Combine(dir, "backup.2.zip")))
            s.CopyTo(read);
        Assert.Equal(data, read.ToArray());

        await fs.DeleteAsync(fs.Combine(dir, "backup.2.zip"), _ct);
        // Deleting a file that is already gone does not throw.
        await fs.DeleteAsync(fs.Combine(dir, "backup.2.zip"), _ct);
        Assert.False(File.Exists(Path.Combine(diskDir, "backup.2.zip")));

        Assert.True(await fs.ValidatePath(dir, _ct));
        Assert.False(await fs.ValidatePath(fs.Combine(dir, "missing"), _ct));
    }

    [Theory]
    [InlineData("local")]
    [InlineData("ftp")]
    public async Task Folder_operations(string kind)
    {
        var (fs, dir, diskDir) = Backend(kind);
        var data = Data(100_000);
        var folder = fs.OpenFolder(dir);

        // The returned folder object is used to create the file inside the new subfolder.
        var sub = await folder.CreateSubfolderAsync("2024", _ct);
        Assert.Contains("2024", folder.GetSubfolders());
        using (var file = sub.CreateFile("a.wav"))
            await file.CopyFromAsync(new MemoryStream(data), _ct);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(diskDir, "2024", "a.wav")));
        Assert.True(await sub.FileExistsAsync("a.wav", _ct));
        Assert.False(await sub.FileExistsAsync("b.wav", _ct));

        var copy = new MemoryStream();
        // Reopened by name from the parent folder, so the copy does not depend on the object that
        // created it.
        using (var file = folder.OpenSubfolder("2024").OpenFile("a.wav"))
            await file.CopyToAsync(copy, null, _ct);
        Assert.Equal(data, copy.ToArray());

        // Empties the buffer so the second read is compared alone.
        copy.SetLength(0);
        using (var file = sub.OpenFile("a.wav"))
            file.GetStream().CopyTo(copy);
        Assert.Equal(data, copy.ToArray());

        await sub.DeleteFileAsync("a.wav", _ct);
        Assert.False(File.Exists(Path.Combine(diskDir, "2024", "a.wav")));

        await folder.DeleteSubfolderAsync("2024", _ct);
        // After deletion, the subfolder is gone from both the listing and the disk.
        Assert.DoesNotContain("2024", folder.GetSubfolders());
        Assert.False(Directory.Exists(Path.Combine(diskDir, "2024")));
    }

    [Fact]
    public void Folder_opened_by_a_relative_path_creates_its_files_in_it()
    {
        var relative = "fs015-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(relative);
        try
        {
            // A relative folder path resolves against the current directory, and the file's Name
            // is just the file name.
            using (var file = FsFactory.OpenFolder(relative).CreateFile("a.wav"))
                Assert.Equal("a.wav", file.Name);
            Assert.True(File.Exists(Path.Combine(relative, "a.wav")));
        }
        finally
        {
            Directory.Delete(relative, true);
        }
    }

    /// <summary>
    /// A SharePoint upload whose session is refused, and a download whose content request fails,
    /// are reported to the caller on close and at the end of the data.
    /// </summary>
    [Fact]
    public void SharePoint_transfer_that_fails_is_reported_to_the_caller()
    {
        // Other hosts answer 500 and createUploadSession answers 403. Other Graph requests get
        // item metadata whose download URL points off Graph, so the content request gets 500.
        var graph = new Part021.HttpCapture((request, _) => request.RequestUri!.Host != "graph.microsoft.com"
            ? new HttpResponseMessage(HttpStatusCode.InternalServerError)
            : request.RequestUri.AbsolutePath.EndsWith("createUploadSession")
                ? new HttpResponseMessage(HttpStatusCode.Forbidden)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"size\":3,\"@microsoft.graph.downloadUrl\":\"http://127.0.0.1/a.zip\"}", Encoding.UTF8, "application/json") });
        var fs = new SharePointFileSystem(NullLogger<SharePointFileSystem>.Instance, new GraphServiceClient(new HttpClient(graph)), new HttpFactory(graph));

        var upload = fs.CreateFile("Backups/a.zip");
        upload.Write(Data(10));
        // Writing succeeds; the refused session surfaces as an IOException when the upload is
        // disposed.
        Assert.Throws<IOException>(upload.Dispose);

        using var download = fs.OpenFile("Backups/a.zip");
        // Opening succeeds; the failed content request surfaces while the data is read.
        Assert.Throws<IOException>(() => download.CopyTo(new MemoryStream()));
    }

    private sealed class HttpFactory(HttpMessageHandler handler) : IHttpClientFactory
    {
        /// <summary>
        /// Passing false keeps the shared capture handler alive after each client is disposed.
        /// </summary>
        public HttpClient CreateClient(string name) => new(handler, false);
    }

    /// <summary>A service-account key of the shape the bucket backend reads (no server is asked).</summary>
    private static string ServiceAccountJson()
    {
        // A new key on every call, because only the shape of the JSON matters.
        using var rsa = RSA.Create(2048);
        return System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["type"] = "service_account",
            ["project_id"] = "test-project",
            ["private_key_id"] = "1",
            ["private_key"] = rsa.ExportPkcs8PrivateKeyPem(),
            ["client_email"] = "tester@test-project.iam.gserviceaccount.com",
            ["client_id"] = "1",
            ["token_uri"] = "https://oauth2.googleapis.com/token"
        });
    }
}

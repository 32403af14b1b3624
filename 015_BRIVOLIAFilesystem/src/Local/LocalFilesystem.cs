/*
 * Maps the storage contracts onto the local disk through System.IO. LocalFilesystem passes full
 * paths straight to File, Directory and Path calls, and its asynchronous methods do all their work
 * before returning an already completed task. FsFolder is rooted at one directory path and rejects
 * any entry name that contains a forward or back slash. It returns FsFile objects for files and
 * new FsFolder objects for subfolders. It implements the IFolder members that must return
 * interface types explicitly, forwarding them to its public members that return concrete types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;

namespace _BRIVOLIA.Filesystem.Local;

/// <summary>
///   The local implementation of the filesystem
/// </summary>
/// <seealso cref="_BRIVOLIA.Filesystem.IFilesystem" />
class LocalFilesystem : IFilesystem
{
  public LocalFilesystem()
  {
  }

  public Task DeleteAsync(string filename, CancellationToken token)
  {
    // File.Delete raises no error when the file does not exist, so deleting twice is harmless.
    File.Delete(filename);
    return Task.CompletedTask;
  }

  /// <inheritdoc />
  public Stream CreateFile(string filename)
  {
    // FileMode.Create truncates an existing file to zero length; FileShare.Read lets readers open
    // it while it is being written, but a second writer fails.
    return new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.Read);
  }

  /// <inheritdoc />
  public string Combine(string path1, string path2)
  {
    return Path.Combine(path1, path2);
  }

  /// <inheritdoc />
  public Task MoveAsync(string filename1, string filename2, CancellationToken token)
  {
    // The overload without an overwrite flag is used, so File.Move throws if the destination
    // already exists.
    System.IO.File.Move(filename1, filename2);
    return Task.CompletedTask;
  }

  /// <inheritdoc />
  public IEnumerable<FileDesc> GetFiles(string path, string searchpattern)
  {
    // Directory.GetFiles throws if the path is missing; each match becomes a FileDesc with its
    // bare name, last write time in UTC and length in bytes, and the FileInfo lookups run lazily
    // as the result is enumerated.
    return Directory.GetFiles(path, searchpattern).Select(x =>
    {
      var fileInfo = new FileInfo(x);
      return new FileDesc(Path.GetFileName(x), fileInfo.LastWriteTimeUtc, fileInfo.Length);
    });
  }

  /// <inheritdoc />
  public string GetDirectoryName(string path)
  {
    // Path.GetDirectoryName returns null for a root such as "/", which is mapped to an empty
    // string so callers never get null.
    return Path.GetDirectoryName(path) ?? "";
  }

  /// <inheritdoc />
  public Task<bool> FileExistsAsync(string filename, CancellationToken token)
  {
    return Task.FromResult(File.Exists(filename));
  }

  /// <inheritdoc />
  public Stream OpenFile(string filename, DownloadOptions? options = null)
  {
    return new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
  }

  /// <inheritdoc />
  public IFolder OpenFolder(string folder)
  {
    return FsFactory.OpenFolder(folder, null);
  }

  /// <inheritdoc />
  public Task<bool> ValidatePath(string path, CancellationToken token)
  {
    return Task.FromResult(Directory.Exists(path));
  }
}

public class FsFolder : IFolder
{
  public string Name { get; }
  public string FullName { get; }
  /// <summary>
  /// Name defaults to the last segment of the path, e.g. "/data/rec" gives "rec", unless an
  /// explicit name is passed.
  /// </summary>
  internal FsFolder(string path, string? name = null)
  {
    // Guarantees FullName is never null or empty, since every other member combines names onto it.
    if (string.IsNullOrEmpty(path)) throw new ArgumentNullException(nameof(path));
    FullName = path;
    if (string.IsNullOrEmpty(name))
      Name = Path.GetFileName(FullName);
    else
      Name = name;
  }

  public FsFile CreateFile(string name)
  {
    // A slash in either direction would let a name reach into another directory, so only single
    // entry names are accepted here and in the members below.
    if (name.Contains('\\') || name.Contains('/'))
      throw new ArgumentException("file name is invalid");
    return FsFile.Create(this, name);
  }

  public void DeleteFile(string name)
  {
    if (name.Contains('\\') || name.Contains('/'))
      throw new ArgumentException("file name is invalid");
    var file = Path.Combine(FullName, name);
    // Deleting a file that does not exist does nothing.
    if (File.Exists(file))
      File.Delete(file);
  }

  public Task DeleteFileAsync(string name, CancellationToken token)
  {
    DeleteFile(name);
    return Task.CompletedTask;
  }

  public FsFile OpenFile(string name)
  {
    if (name.Contains('\\') || name.Contains('/'))
      throw new ArgumentException("file name is invalid");

    // Like CreateFile, this passes the bare name together with this folder, not the combined
    // path, to FsFile.Open.
    return FsFile.Open(this, name, FileAccess.Read);
  }

  /// <param name="name">file name</param>
  public Task<bool> FileExistsAsync(string name, CancellationToken cancellationToken)
  {
    if (name.Contains('\\') || name.Contains('/'))
      throw new ArgumentException("file name is invalid");

    return Task.FromResult(File.Exists(Path.Combine(FullName, name)));
  }

  public bool FileExists(string name)
  {
    if (name.Contains('\\') || name.Contains('/'))
      throw new ArgumentException("file name is invalid");

    return File.Exists(Path.Combine(FullName, name));
  }

  public IEnumerable<string> GetFiles(string searchPattern)
  {
    // Several patterns may be given, separated by ';'. For example, "*.wav;*.mp3" runs two
    // enumerations and concatenates their bare file names, so a file matching both patterns
    // appears twice. A missing folder yields an empty list instead of an exception.
    if (Directory.Exists(FullName))
      return searchPattern.Split(';', StringSplitOptions.RemoveEmptyEntries)
        .SelectMany(x => Directory.EnumerateFiles(FullName, x))
        .Select(Path.GetFileName);

    return Array.Empty<string>();
  }

  public void MoveSubfolder(string fromName, string toName)
  {
    if (fromName.Contains('\\') || fromName.Contains('/'))
      throw new ArgumentException("fromName is invalid");
    if (toName.Contains('\\') || toName.Contains('/'))
      throw new ArgumentException("toName is invalid");
    var path1 = Path.Combine(FullName, fromName);
    var path2 = Path.Combine(FullName, toName);
    // Directory.Move throws if the source is missing or the target already exists.
    Directory.Move(path1, path2);
  }

  public IEnumerable<string> GetSubfolders()
  {
    if (Directory.Exists(FullName))
      return Directory.EnumerateDirectories(FullName)
        .Select(Path.GetFileName);

    return Array.Empty<string>();
  }

  public FsFolder CreateSubfolder(string name)
  {
    if (name.Contains('\\') || name.Contains('/'))
      throw new ArgumentException("subfolder name is invalid");

    var path = Path.Combine(FullName, name);
    // CreateDirectory also succeeds when the directory already exists, and the returned folder
    // uses the absolute path that it reports.
    return new FsFolder(Directory.CreateDirectory(path).FullName);
  }

  public void DeleteSubfolder(string name)
  {
    if (name.Contains('\\') || name.Contains('/'))
      throw new ArgumentException("subfolder name is invalid");

    // The recursive delete removes all contents; a missing folder throws
    // DirectoryNotFoundException.
    Directory.Delete(Path.Combine(FullName, name), true);
  }

  public Task DeleteSubfolderAsync(string name, CancellationToken token)
  {
    DeleteSubfolder(name);
    return Task.CompletedTask;
  }

  public FsFolder OpenSubfolder(string name)
  {
    if (name.Contains('\\') || name.Contains('/'))
      throw new ArgumentException("subfolder name is invalid");

    var path = Path.Combine(FullName, name);
    // There is no existence check, so the folder may not exist yet; GetFiles and GetSubfolders
    // then return empty lists.
    return new FsFolder(path);
  }

  public bool SubfolderExists(string name)
  {
    if (name.Contains('\\') || name.Contains('/'))
      throw new ArgumentException("subfolder name is invalid");
    return Directory.Exists(Path.Combine(FullName, name));
  }

  /// <summary>
  /// The subfolder is created synchronously before the completed task is returned.
  /// </summary>
  Task<IFolder?> IFolder.CreateSubfolderAsync(string name, CancellationToken token)
  {
    return Task.FromResult((IFolder?)CreateSubfolder(name));
  }

  IFolder IFolder.OpenSubfolder(string name)
  {
    return OpenSubfolder(name);
  }

  IFile IFolder.OpenFile(string name)
  {
    return OpenFile(name);
  }

  IFile IFolder.CreateFile(string name)
  {
    return CreateFile(name);
  }
}

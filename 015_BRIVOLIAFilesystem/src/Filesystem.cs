/*
 * Declares the storage contracts that callers program against. IFilesystem works with full path
 * strings, while IFolder addresses entries by plain names relative to one folder and hands out
 * IFile objects that copy or stream a single file. IFilesystem.OpenFolder is the bridge from the
 * path-based API to the folder-based one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace _BRIVOLIA.Filesystem;

/// <summary>
///   Handles access to files and directories in a storage location.
/// </summary>
public interface IFilesystem
{
  /// <summary>
  ///   Opens the file for reading.
  /// </summary>
  Stream OpenFile(string filename, DownloadOptions? options = null);

  /// <summary>
  ///   Creates the file.
  /// </summary>
  Stream CreateFile(string filename);

  /// <summary>
  ///   Combines two paths.
  /// </summary>
  /// <param name="path1">The first path.</param>
  /// <param name="path2">The second path.</param>
  string Combine(string path1, string path2);

  /// <summary>
  ///   Moves a file.
  /// </summary>
  /// <param name="filename1">The source file name.</param>
  /// <param name="filename2">The destination file name.</param>
  /// <param name="token">The token.</param>
  Task MoveAsync(string filename1, string filename2, CancellationToken token);

  /// <summary>
  ///   Gets the files in the path that match the search pattern.
  /// </summary>
  /// <param name="path">The path.</param>
  /// <param name="searchpattern">The searchpattern.</param>
  IEnumerable<FileDesc> GetFiles(string path, string searchpattern);

  /// <summary>
  /// Returns the parent part of a path; the local implementation gives an empty string rather than
  /// null when there is none.
  /// </summary>
  string GetDirectoryName(string path);

  Task<bool> FileExistsAsync(string filename, CancellationToken token);

  Task DeleteAsync(string filename, CancellationToken token);
  /// <summary>
  /// Reports whether a path names an existing storage location; the local implementation checks for
  /// a directory, not a file.
  /// </summary>
  Task<bool> ValidatePath(string path, CancellationToken token);

  IFolder OpenFolder(string folder);
}

public interface IFolder
{
  IFile CreateFile(string name);
  void DeleteFile(string name);
  Task DeleteFileAsync(string name, CancellationToken token);
  Task<bool> FileExistsAsync(string name, CancellationToken cancellationToken);
  bool FileExists(string name);
  IFile OpenFile(string name);
  IEnumerable<string> GetFiles(string searchPattern);
  void MoveSubfolder(string fromName, string toName);
  IEnumerable<string> GetSubfolders();
  Task<IFolder?> CreateSubfolderAsync(string name, CancellationToken token);
  void DeleteSubfolder(string name);
  Task DeleteSubfolderAsync(string name, CancellationToken token);
  IFolder OpenSubfolder(string name);
  bool SubfolderExists(string name);
}

/// <summary>
/// Disposing releases what the file holds; the cloud implementation disposes its storage client
/// here.
/// </summary>
public interface IFile : IDisposable
{
  Task CopyFromAsync(Stream stream, CancellationToken cancellationToken);
  Task CopyToAsync(Stream destination, DownloadOptions? options, CancellationToken cancellationToken);
  /// <summary>
  /// The implementation decides whether the stream reads or writes; the cloud one chooses by the
  /// access the file was created with.
  /// </summary>
  Stream GetStream(DownloadOptions? options);
}

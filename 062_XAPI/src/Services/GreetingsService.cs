/*
 * Manages .wav greeting files in the per-extension directory that GetGreetingsPath returns.
 * Listing, delete and download work directly on that directory. The streamed multipart upload
 * saves the file first and deletes it again if its WAV header is rejected. The IFormFile upload
 * checks size and header before writing anything. Delete, download and both uploads first require
 * a valid file name ending in lowercase .wav, and a null directory maps to a failure result.
 */
using GenericUtilsNet;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using ConfigurationManagementModel;
using XAPI.Helpers;
using XAPI.Models;
using SOLLAVEX.Configuration;
using IOFile = System.IO.File;

namespace XAPI.Services
{
    public class GreetingsService : IGreetingsService
    {
        private readonly IPhoneSystem _phoneSystem;

        public GreetingsService([FromServices] IPhoneSystem phoneSystem)
        {
            _phoneSystem = phoneSystem;
        }

        bool IGreetingsService.DeleteGreetingByExtNumber(string extNumber, string fileName)
        {
            // Example: "Hello.WAV" fails because the suffix check is ordinal and case-sensitive.
            // Names over 255 characters also fail, as do names that Utilities.IsValidFilename
            // rejects.
            if (!Utilities.IsValidFilename(fileName) || !fileName.EndsWith(".wav", StringComparison.Ordinal) || fileName.Length > 255)
            {
                return false;
            }

            var directory = _phoneSystem.GetGreetingsPath(extNumber);
            if (directory == null)
            {
                return false;
            }

            string fileNamePath = Path.Combine(directory, fileName);
            // A missing file gives the same false as an invalid name; no exception is thrown.
            if (IOFile.Exists(fileNamePath) is false)
            {
                return false;
            }

            IOFile.Delete(fileNamePath);
            return true;
        }

        (HttpStatusCode, FileStream) IGreetingsService.DownloadGreetingByExtNumber(string extNumber, string fileName)
        {
            // Here the directory is checked before the name, so an unknown extension and a bad
            // name both give BadRequest, while a valid name with no file gives NotFound.
            var directory = _phoneSystem.GetGreetingsPath(extNumber);
            if (directory == null)
            {
                return new(HttpStatusCode.BadRequest, null);
            }

            if (!Utilities.IsValidFilename(fileName) || !fileName.EndsWith(".wav", StringComparison.Ordinal) || fileName.Length > 255)
            {
                return new(HttpStatusCode.BadRequest, null);
            }

            string fileNamePath = Path.Combine(directory, fileName);
            if (IOFile.Exists(fileNamePath) is false)
            {
                return new(HttpStatusCode.NotFound, null);
            }

            // The stream stays open in the returned tuple; the caller owns it and must dispose it.
            FileStream fileStream = IOFile.OpenRead(fileNamePath);
            return new(HttpStatusCode.OK, fileStream);
        }

        IEnumerable<XGreetingFile> IGreetingsService.ListGreetingsByExtNumber(string extNumber)
        {
            var directory = _phoneSystem.GetGreetingsPath(extNumber);
            // Directory.Exists is false for a null path, so an extension without a greetings path
            // yields an empty list. The query is lazy, so the files are enumerated only when the
            // caller iterates.
            return !Directory.Exists(directory)
                ? Array.Empty<XGreetingFile>()
                : Directory.EnumerateFiles(directory, "*.wav")
                           .Select(file => new
                           {
                               fileName = Path.GetFileName(file),
                           })
                           .Select(x => new XGreetingFile
                           {
                               DisplayName = x.fileName,
                               Filename = x.fileName,
                           });
        }

        public async Task<HttpStatusCode> UploadGreetingByExtNumber(HttpRequest request, string extNumber)
        {
            // The first delegate receives a file name and section and returns a status; the second
            // always returns BadRequest.
            return await request.Handle(
                async (filename, section) =>
                {
                    var filenameCheck = ValidateFilename(filename);
                    if (filenameCheck != HttpStatusCode.OK)
                        return filenameCheck;

                    var directory = _phoneSystem.GetGreetingsPath(extNumber);
                    if (directory is null)
                    {
                        return HttpStatusCode.BadRequest;
                    }

                    // CreateDirectory does nothing when the directory exists, so only the first
                    // upload for an extension creates it.
                    Directory.CreateDirectory(directory);
                    var filePath = Path.Combine(directory, filename);
                    // A false result from SaveAsync is reported as too large. The file is written
                    // to disk before its content is checked.
                    if (!await section.SaveAsync(filePath)) return HttpStatusCode.RequestEntityTooLarge;

                    using var fileValidation = new FileStream(filePath, FileMode.Open);
                    // The header is checked on the saved file. On rejection the file is deleted
                    // again, so unsupported audio does not stay on disk.
                    if (WavHeader.TryRead(fileValidation)?.IsSupportedAudio(SupportedAudioCheckReason.Rejection) is true)
                    {
                        await fileValidation.DisposeAsync();
                        return HttpStatusCode.NoContent;
                    }
                    else
                    {
                        // The handle is closed explicitly before Delete, because the using
                        // declaration would close it only at the end of the scope, after the
                        // delete.
                        await fileValidation.DisposeAsync();
                        IOFile.Delete(filePath);
                        return HttpStatusCode.UnsupportedMediaType;
                    }
                },
                _ => HttpStatusCode.BadRequest
            );
        }

        HttpStatusCode IGreetingsService.UploadGreetingByExtNumber(string extNumber, IFormFile file)
        {
            var check = ValidateFilename(file.FileName);
            if (check != HttpStatusCode.OK)
                return check;

            // 10485760 bytes is 10 MiB, and the check uses >=, so a file of exactly 10 MiB is
            // refused.
            if (file.Length >= 10485760) return HttpStatusCode.RequestEntityTooLarge;

            using (Stream fileStream = file.OpenReadStream())
            {
                // The header is read from a first stream, which is disposed before writing. A
                // second OpenReadStream call below provides the content again for the copy.
                if (WavHeader.TryRead(fileStream)?.IsSupportedAudio(SupportedAudioCheckReason.Rejection) is not true)
                {
                    return HttpStatusCode.UnsupportedMediaType;
                }
            }

            var directory = _phoneSystem.GetGreetingsPath(extNumber);
            if (directory == null)
            {
                return HttpStatusCode.BadRequest;
            }

            Directory.CreateDirectory(directory);
            var filePath = Path.Combine(directory, file.FileName);
            using Stream stream = file.OpenReadStream();
            using FileStream greetingFile = IOFile.Create(filePath);
            stream.CopyTo(greetingFile);

            return HttpStatusCode.NoContent;
        }

        /// <summary>
        /// Upload names are limited to 50 characters, stricter than the 255 used for delete and
        /// download, and every failure maps to UnsupportedMediaType.
        /// </summary>
        private static HttpStatusCode ValidateFilename(string filename)
        {
            if (!Utilities.IsValidFilename(filename))
                return HttpStatusCode.UnsupportedMediaType;
            if (!filename.EndsWith(".wav", StringComparison.Ordinal))
                return HttpStatusCode.UnsupportedMediaType;
            if (filename.Length > 50)
                return HttpStatusCode.UnsupportedMediaType;
            return HttpStatusCode.OK;
        }
    }
}

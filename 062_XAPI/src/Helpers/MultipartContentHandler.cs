/*
 * Reads a multipart request section by section. Handle checks the content type and boundary, then
 * walks the sections with MultipartReader, giving each file section to the caller's handler until
 * one returns a result. Errors in the shape of the request become values from failResultFactory.
 * SaveAsync copies one section body to a file and deletes the file if the body passes a size
 * limit.
 */
using System;
using System.Buffers;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace XAPI.Helpers
{
    internal static class MultipartContentHandler
    {
        public static async Task<T?> Handle<T>(this HttpRequest request, 
            Func<string, MultipartSection, Task<T?>> sectionHandler, 
            Func<string, T> failResultFactory)
        {            
            if (!MultipartRequestHelper.IsMultipartContentType(request.ContentType))
            {
                return failResultFactory("The request doesn't have multipart content");
            }

            var mediaTypeHeader = MediaTypeHeaderValue.Parse(request.ContentType!);
            if (!MultipartRequestHelper.TryGetBoundary(mediaTypeHeader, 0x40000000, out var boundary))        
            {
                return failResultFactory("The boundary is invalid");
            }
            
            var reader = new MultipartReader(boundary, request.Body);
            var section = await reader.ReadNextSectionAsync();

            while (section != null)
            {                
                // Sections with a missing or unparsable Content-Disposition are skipped.
                var hasContentDispositionHeader = ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out var contentDisposition);

                if (hasContentDispositionHeader)
                {                                        
                    // A disposition that is not form-data with a file name aborts the whole
                    // request, even after earlier sections were handled.
                    if (!MultipartRequestHelper.HasFileContentDisposition(contentDisposition!))
                    {
                        return failResultFactory("The section doesn't have file content disposition");

                    }
                    else
                    {                        
                        var trustedFileName = contentDisposition!.FileName.Value ?? contentDisposition.FileNameStar.Value;
                        var result = await sectionHandler(trustedFileName!, section);
                        // Null means move on to the next section; the first non-null result ends
                        // the loop.
                        if (result != null)
                        {
                            return result;
                        }
                    }
                }

                section = await reader.ReadNextSectionAsync();
            }
            // Reached when there are no sections or every handler returned null.
            return default;
        }

        public static async Task<bool> SaveAsync(this MultipartSection section, string pathToFile, int sizeLimit = int.MaxValue)
        {
            var bufferSize = 8192 * 5; // 40k
            var streamedFileContent = File.Create(pathToFile, bufferSize);
            
            using (streamedFileContent)
            {
                var bytesRead = 0;
                var totalBytes = 0;
                var buffer = ArrayPool<byte>.Shared.Rent(bufferSize);
                try
                {
                    do
                    {
                        bytesRead = await section.Body.ReadAsync(buffer);
                        await streamedFileContent.WriteAsync(buffer, 0, bytesRead);
                        totalBytes += bytesRead;
                    }
                    while (bytesRead > 0 && totalBytes <= sizeLimit);

                    // With sizeLimit 100000 and 40960-byte reads, the totals reach 40960, 81920
                    // and 122880, so 122880 bytes are written before the file is rejected. A body
                    // of exactly sizeLimit bytes is still accepted.
                    if (totalBytes > sizeLimit)
                    {
                        // The stream is closed before File.Delete so no handle stays open on the
                        // file; the outer using disposing it again does no harm.
                        streamedFileContent.Dispose();
                        File.Delete(pathToFile);
                        return false;
                    }

                    return true;
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(buffer);
                }
            }
        }
    }
}

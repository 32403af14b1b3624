/*
 * Checks made before reading a multipart upload: whether the content type is multipart, whether
 * its boundary is usable, and whether a section carries a file.
 */
using System;
using Microsoft.Net.Http.Headers;
using System.Diagnostics.CodeAnalysis;

namespace XAPI.Helpers
{
    public static class MultipartRequestHelper
    {        
        public static bool TryGetBoundary(MediaTypeHeaderValue contentType, int lengthLimit, [NotNullWhen(true)] out string? boundary)
        {            
            // Surrounding quotes are stripped first. A boundary that is absent, empty, whitespace
            // or longer than lengthLimit fails.
            boundary = HeaderUtilities.RemoveQuotes(contentType.Boundary).Value;
            if(string.IsNullOrWhiteSpace(boundary))
            {
                return false;
            }

            if (boundary.Length > lengthLimit)
            {
                return false;
            }
            return true;
        }

        // Content-Type: multipart/form-data; boundary="----WebKitFormBoundarymx2fSWqWSd0OxQqq"
        public static bool IsMultipartContentType(string contentType)
        {
            // A case-insensitive substring test, so multipart/form-data and multipart/mixed both
            // pass.
            return !string.IsNullOrEmpty(contentType)
                   && contentType.Contains("multipart/", StringComparison.OrdinalIgnoreCase);
        }
                    
        public static bool HasFileContentDisposition(ContentDispositionHeaderValue contentDisposition)
        {            
            // The disposition type must equal "form-data" exactly, case included, and either
            // filename or filename* must be non-empty.
            return contentDisposition != null
                   && contentDisposition.DispositionType.Equals("form-data")
                   && (!string.IsNullOrEmpty(contentDisposition.FileName.Value)
                       || !string.IsNullOrEmpty(contentDisposition.FileNameStar.Value));
        }        
    }
}

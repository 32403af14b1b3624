/*
 * Manages greeting files per extension number: lists them, deletes or downloads one by file name,
 * and uploads either from a bound form file or by reading the raw HTTP request. Uploads and
 * downloads report their result as an HTTP status code.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace XAPI.Services
{
    public interface IGreetingsService
    {
        IEnumerable<XAPI.Models.XGreetingFile> ListGreetingsByExtNumber(string extNumber);
        bool DeleteGreetingByExtNumber(string extNumber, string fileName);
        HttpStatusCode UploadGreetingByExtNumber(string extNumber, Microsoft.AspNetCore.Http.IFormFile file);
        Task<HttpStatusCode> UploadGreetingByExtNumber(Microsoft.AspNetCore.Http.HttpRequest request, string extNumber);
        (HttpStatusCode, FileStream) DownloadGreetingByExtNumber(string extNumber, string fileName);
    }
}

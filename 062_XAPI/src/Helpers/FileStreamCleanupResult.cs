/*
 * File stream result that, once the response is written, tries to delete a temporary file and
 * ignores any error from the deletion.
 */
using Microsoft.AspNetCore.Mvc;

namespace XAPI.Helpers
{
    public class FileStreamCleanupResult : FileStreamResult
    {
        private string tempFile;

        /// <summary>Streams <paramref name="file"/> (opened for reading, deletable while open) as <paramref name="contentType"/>.</summary>
        public FileStreamCleanupResult(string file, string contentType)
            : base(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), contentType)
        {
            tempFile = file;
        }

        public override async Task ExecuteResultAsync(ActionContext context)
        {
            // Deletion waits until the base result has finished writing; if that throws, no delete
            // is attempted.
            await base.ExecuteResultAsync(context);

            try
            {
                System.IO.File.Delete(tempFile);
            }
            catch
            {
            }
        }
    }
}

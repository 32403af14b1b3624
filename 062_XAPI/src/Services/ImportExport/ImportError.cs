/*
 * Records one failed import line with a read-only line number, reason and optional comment.
 */
using System.ComponentModel.DataAnnotations;

namespace XAPI.Services.ImportExport
{
    public class ImportError(int line, string reason, string comment = null)
    {
        [Required]
        public int Line { get; } = line;

        [Required]
        public string Reason { get; } = reason;

        [Required]
        public string Comment { get; } = comment;

        public override string ToString()
        {
            // A null Comment interpolates as empty, which leaves a trailing space after the
            // reason.
            return $"{Line}: {Reason} {Comment}";
        }
    }
}

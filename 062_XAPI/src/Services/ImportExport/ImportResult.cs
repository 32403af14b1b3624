/*
 * Collects an import's record count, overall exception text, and per-line errors and warnings;
 * both flags are recomputed from these on every read.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace XAPI.Services.ImportExport
{
    public class ImportResult
    {
        [Required]
        public int importCount { get; set; }

        public string Exception { get; set; }

        [Required]
        public bool success { get => Exception == null && ErrorLines.Count == 0; }

        [Required]
        public bool nowarnings { get => Exception == null && WarningLines.Count == 0; }

        [Required]
        public List<ImportError> ErrorLines { get; set; } = [];

        [Required]
        public List<ImportWarning> WarningLines { get; set; } = [];
    }
}

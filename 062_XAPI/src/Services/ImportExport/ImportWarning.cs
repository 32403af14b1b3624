/*
 * Wraps one read-only warning message, set at construction, for an import result's warning list.
 */
using System.ComponentModel.DataAnnotations;

namespace XAPI.Services.ImportExport
{
    public class ImportWarning
    {
        public ImportWarning(string warning)
        {
            Warning = warning;
        }

        [Required]
        public string Warning { get; }
    }
}

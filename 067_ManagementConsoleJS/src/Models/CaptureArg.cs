/*
 * Request naming one interface to capture on; required and checked by ShortString.
 */
using System.ComponentModel.DataAnnotations;
using XAPI.Validators;

namespace ManagementConsoleJS.Models;

public class CaptureArg
{
    [Required]
    [ShortString]
    public string Interface { get; set; }
}

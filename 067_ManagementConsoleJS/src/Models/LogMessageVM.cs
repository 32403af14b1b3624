/*
 * Client log report: a required message and a required stack trace capped at 2048 characters.
 */
using System.ComponentModel.DataAnnotations;
using XAPI.Validators;

namespace ManagementConsoleJS.Models;

public class LogMessageVM
{
    [Required]
    [LongString]
    public string message { get; set; }

    [Required]
    [StringLength(2048)]
    public string stack { get; set; }
}

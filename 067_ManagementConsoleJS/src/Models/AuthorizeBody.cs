/*
 * Request body with the State and Code values, both required by model validation.
 */
using System.ComponentModel.DataAnnotations;

namespace ManagementConsoleJS.Models;

public class AuthorizeBody
{
    [Required] public string State { get; set; }

    [Required] public string Code { get; set; }
}

/*
 * Request listing DN numbers: at most 5,000 entries, each at most 50 characters, starting empty.
 */
using System.ComponentModel.DataAnnotations;
using XAPI.Validators;
namespace XAPI.Models;

public class RetreivePeersRequest
{
    [Required]
    [StringList(5_000, 50)]
    public string[] DnNumbers { get; set; } = [];
}

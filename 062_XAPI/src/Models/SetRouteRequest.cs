/*
 * Request that carries up to 1000 routes for Id. Each route names a trunk ID, a short DID string
 * checked by the Did rule, and an optional short display name.
 */
using System.ComponentModel.DataAnnotations;
using XAPI.Validators;

namespace XAPI.Models;

public record SetRoute
{
    [Required]
    public int TrunkId { get; set; }
    [Required]
    [ShortString]
    [Did]
    public string DID { get; set; } = string.Empty;
    [ShortString]
    public string? DisplayName { get; set; }
}
public class SetRouteRequest
{
    [Required]
    public int Id { get; set; }
    [Required]
    [MaxLength(1000)]
    public SetRoute[] Routes { get; set; } = [];
}

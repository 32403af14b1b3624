/*
 * Wraps an array result with a flag saying whether a license restricted it. The list starts empty,
 * not null.
 */
using System.ComponentModel.DataAnnotations;

namespace XAPI.Models;

public class ListVm<T>
{
    public ListVm()
    {
        list = [];
    }

    [Required]
    public T[] list { get; set; }

    [Required]
    public bool licenseRestricted { get; set; }
}

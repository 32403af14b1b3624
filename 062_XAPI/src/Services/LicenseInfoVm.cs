/*
 * Holds the licence details sent when activating a key; every field except LicenseReadonly and
 * ResellerId is marked required, and Reactivate and LinkReseller fill it from the library's
 * answer.
 */
using System.ComponentModel.DataAnnotations;

namespace XAPI.Services
{
    public class LicenseInfoVm
    {
        public bool LicenseReadonly { get; set; }

        [Required]
        public string Key { get; set; }

        [Required]
        public string CompanyName { get; set; }

        [Required]
        public string ContactName { get; set; }

        [Required]
        public string Email { get; set; }
	
        [Required]
        public string Phone { get; set; }

        [Required]
        public string Country { get; set; }

        public string? ResellerId { get; set; }

        [Required]
        public string AdminEmail { get; set; }
    }
}

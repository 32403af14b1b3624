/*
 * Result that carries the domain suffixes available for a new name. Its two factories keep
 * Success, ErrorMessage and the array consistent with each other.
 */
using System;
using System.ComponentModel.DataAnnotations;
using PostInstall;

namespace PbxWebConfigTool
{
    public sealed class DomainSuffixesReult : Result
    {
        [Required]
        public required FqdnDomain[] DnsSuffixes { get; init; }

        public static DomainSuffixesReult Successed(FqdnDomain[] dnsSuffixes)
            => new()
            {
                Success = true,
                ErrorMessage = null,
                DnsSuffixes = dnsSuffixes,
            };

        /// <summary>
        /// On failure the array is empty rather than null, so clients can iterate over it without a
        /// null check.
        /// </summary>
        public static DomainSuffixesReult Failed(string errorMessage)
            => new()
            {
                Success = false,
                ErrorMessage = errorMessage,
                DnsSuffixes = Array.Empty<FqdnDomain>(),
            };
    }
}

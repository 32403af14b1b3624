/*
 * Result that holds a detected public address as a string, with factories for the success and
 * failure cases.
 */
using System.ComponentModel.DataAnnotations;

namespace PbxWebConfigTool
{
    public sealed class PublicIpResult : Result
    {
        [Required]
        public required string PublicIp { get; init; }

        public static PublicIpResult Successed(string publicIp)
            => new()
            {
                Success = true,
                ErrorMessage = null,
                PublicIp = publicIp,
            };


        /// <summary>
        /// On failure PublicIp is set to an empty string, because the property is required and
        /// non-nullable and cannot be left null.
        /// </summary>
        public static PublicIpResult Failed(string errorMessage)
            => new()
            {
                Success = false,
                ErrorMessage = errorMessage,
                PublicIp = string.Empty,
            };
    }
}

/*
 * Checks an integer quota against the size of the disk that holds the recordings or voicemail
 * folder, chosen by the Path property. The quota must lie between 0 and the disk's total size in
 * whole gigabytes. Non-integer values, or a context without the phone system or the system
 * information service, pass.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;
using ExtensionUtils;
using ConfigurationManagementModel;
using SOLLAVEX.Configuration;

namespace XAPI.Validators;

/// <summary>
/// <see cref="ValidationAttribute"/> that checks that quota is valid for given path.
/// </summary>
internal sealed class QuotaRangeAttribute : ValidationAttribute
{
    public QuotaPath Path { get; set; }

    /// <inheritdoc />
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value is int quota
            && validationContext.GetService(typeof(IPhoneSystem)) is IPhoneSystem ps
            && validationContext.GetService(typeof(ISystemInformationService)) is ISystemInformationService info)
        {
            // A Path other than Recordings or Voicemail throws NotImplementedException instead of
            // giving a result.
            var path = Path switch
            {
                QuotaPath.Recordings => ps.GetRecordingPath(),
                QuotaPath.Voicemail => ps.GetVoicemailPath(),
                _ => throw new NotImplementedException($"QuotaRange: what directory to analyze for '{Path}'?"),
            };
            // RangeAttribute bounds are inclusive, so a quota equal to the disk size passes.
            if (!new RangeAttribute(0, GetTotalDiskSpace(path, info)).IsValid(quota))
            {
                return new ValidationResult("WARNINGS.XAPI.OUT_OF_THE_RANGE");
            }
        }

        return ValidationResult.Success;
    }

    /// <summary>
    /// Divides the total bytes by 1_073_741_824, which is 2^30, and drops the remainder. A disk of
    /// 536_870_912_000 bytes gives 500. When no service is given or the lookup throws, 100_000 is
    /// returned.
    /// </summary>
    public static int GetTotalDiskSpace(string currentPath, ISystemInformationService? systemInformationService)
    {
        int totalDiskSpaceGB = 100_000; // 100TB by default

        try
        {
            if (systemInformationService is not null)
            {
                totalDiskSpaceGB = (int)(systemInformationService.GetDiskInfo(currentPath).TotalDiskSpace / 1_073_741_824);
            }
        }
        catch
        {
        }

        return totalDiskSpaceGB;
    }
}

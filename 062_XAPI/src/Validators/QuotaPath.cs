/*
 * Names the two quota paths, recordings and voicemail; Recordings is zero.
 */
namespace XAPI.Validators
{
	public enum QuotaPath
	{
		Recordings,
		Voicemail
	}
}

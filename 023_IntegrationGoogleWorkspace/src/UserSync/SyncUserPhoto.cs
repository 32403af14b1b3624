/*
 * Downloads a directory user's profile photo into the local image folder, naming the file after
 * the photo's cleaned ETag and MIME subtype. SyncAsync skips the write when that tag matches the
 * caller's current file name. Otherwise it deletes the old file and any same-named file, writes
 * the decoded bytes and returns a SyncUserPhotoResult; any exception becomes Failed.
 */
using System.Text;
using System.Text.RegularExpressions;

using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;

using Microsoft.Extensions.Logging;

namespace Integration.Google.Workspace.UserSync;

public partial class SyncUserPhoto
{
	private const int MaxFilenameLength = 32;
	private readonly string pathToProfileImages;
	private readonly ILogger<SyncUserPhoto> logger;
	private readonly DirectoryService adminService;

	/// <summary>
	/// Replacing every match with an empty string keeps only the word characters of the ETag.
	/// </summary>
	[GeneratedRegex("[^\\w0-9]", RegexOptions.Compiled)]
	private static partial Regex EtagRegex();

	public SyncUserPhoto(Func<DirectoryService> adminServiceProvider, ILogger<SyncUserPhoto> logger)
	{
		pathToProfileImages = GenericUtilsNet.PathUtils.GetUserImagesPath();
		if (!Directory.Exists(pathToProfileImages))
			Directory.CreateDirectory(pathToProfileImages);

		this.logger = logger;
		this.adminService = adminServiceProvider();
	}

	public async Task<SyncUserPhotoResult> SyncAsync(string id, string photoName, CancellationToken cancellationToken)
	{
		// The current tag is the file name before its first dot, e.g. "abc123.jpeg" gives
		// "abc123"; with no name it stays empty.
		var clearOriginalTag = string.Empty;
		if (!string.IsNullOrEmpty(photoName))
		{
			var parts = photoName.Split('.');
			clearOriginalTag = parts[0];
		}

		try
		{
			UserPhoto userPhoto;
			
			User user = await adminService.Users.Get(id).ExecuteAsync(cancellationToken);
			if (user.ThumbnailPhotoUrl == null)
				return new SyncUserPhotoResult.UserHaveNoPhoto();

			userPhoto = await adminService.Users.Photos.Get(id).ExecuteAsync(cancellationToken);
			string tempOriginalTag = EtagRegex().Replace(userPhoto.ETag, string.Empty);
			// Only the last 32 characters are kept: a 40-character tag gives startIndex 8 and
			// keeps characters 8 to 39.
			if (tempOriginalTag.Length > MaxFilenameLength)
			{
				var etag = tempOriginalTag;
				var tempOriginalTagLength = etag.Length;

				var startIndex = tempOriginalTagLength - MaxFilenameLength;

				tempOriginalTag = etag.Substring(startIndex, tempOriginalTagLength - startIndex);
			}


			// An empty tag never matches, so the photo is rewritten.
			if (!string.IsNullOrEmpty(tempOriginalTag) && tempOriginalTag == clearOriginalTag)
				return new SyncUserPhotoResult.MediaTagNotUpdated();

			var newPhotoNameBuilder = new StringBuilder();
			newPhotoNameBuilder.Append(tempOriginalTag);
			newPhotoNameBuilder.Append('.');
			// The extension is the MIME subtype, e.g. "image/jpeg" gives "jpeg".
			newPhotoNameBuilder.Append(userPhoto.MimeType.Split('/')[1]);

			string pathToPhoto = newPhotoNameBuilder.ToString();

			if (File.Exists(Path.Combine(pathToProfileImages, pathToPhoto)))
			{
				File.Delete(Path.Combine(pathToProfileImages, pathToPhoto));
			}

			// An extension without an image yet has no name (null) to delete.
			if (File.Exists(Path.Combine(pathToProfileImages, photoName ?? string.Empty)))
			{
				File.Delete(Path.Combine(pathToProfileImages, photoName));
			}
			var filename = Path.Combine(pathToProfileImages, pathToPhoto);
			
			var bytes = ConvertFromWebSafeBase64(userPhoto);
			await File.WriteAllBytesAsync(filename, bytes, cancellationToken);
			logger.LogDebug("Photo for user {Id} is downloaded and saved to {Filename}.", id, filename);
			return new SyncUserPhotoResult.Successed(pathToPhoto);
		}
		catch (Exception ex)
		{
			logger.LogWarning(ex, "Sync photo for user {Id}", id);
			return new SyncUserPhotoResult.Failed(ex.Message);
		}
	}

	private static byte[] ConvertFromWebSafeBase64(UserPhoto userPhoto)
	{
		var sb = new StringBuilder(userPhoto.PhotoData);
		// Characters past the last full group of four are dropped, e.g. length 10 loses 2, before
		// URL-safe characters and '*' padding are mapped to standard Base64.
		var remInvalid = userPhoto.PhotoData.Length % 4;
		sb.Remove(userPhoto.PhotoData.Length - remInvalid, remInvalid);
		sb.Replace('*', '=')
			.Replace('-', '+')
			.Replace('_', '/');
		return Convert.FromBase64String(sb.ToString());
	}
}

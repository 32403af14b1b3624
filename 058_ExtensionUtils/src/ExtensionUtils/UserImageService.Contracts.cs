/*
 * Contract for profile image handling: saving, validating, checking type and dimensions, deleting
 * and building paths. NotNullWhen(true) tells the compiler the out filename or extension is
 * non-null whenever the method returns true.
 */
using System.Diagnostics.CodeAnalysis;

namespace ExtensionUtils
{
	public interface IUserImageService
	{
		bool TrySaveImage(byte[] imageContent, [NotNullWhen(true)] out string  filename);
		bool TryValidateImage(byte[] imageContent, [NotNullWhen(true)] out string extension);
		bool DeleteImage(string filename);
		bool CheckImageType(byte[] imageContent, ImageType[] acceptableTypes, [NotNullWhen(true)] out string extension);
		bool CheckImageDimensions(byte[] imageContent, ImageSizeReader.Model.Size dimensions);
		string GetImagePath(string extension, string filename = null);
		string ProfileImagePath { get; }
	}

	/// <summary>
	/// Jpeg is explicitly 0, and the remaining members follow as 1 to 5.
	/// </summary>
	public enum ImageType
	{
		Jpeg = 0,
		Bmp,
		Gif,
		Png,
		Tiff,
		Icon
	};
}

// Stand-in for the FreeImage .NET wrapper: one metadata tag of an image (id, length, raw value).
namespace FreeImageAPI.Drawing.Imaging;

public sealed class PropertyItem
{
    public int Id { get; set; }

    public int Len { get; set; }

    public byte[] Value { get; set; }
}

// Stand-in for the image-size reader library: width and height of an image in pixels.
namespace ImageSizeReader.Model;

public struct Size
{
    public float Width { get; set; }

    public float Height { get; set; }

    public Size(float width, float height)
    {
        Width = width;
        Height = height;
    }
}

// Stand-in for the Windows Runtime's Windows.Graphics.Imaging.BitmapPixelFormat, for the tests on
// Linux: only the member that src/MicrosoftOCR.cs asks for.
namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat
    {
        Bgra8,
    }
}

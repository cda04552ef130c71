// Stand-in for the Windows Runtime's Windows.Graphics.Imaging.SoftwareBitmap, for the tests on
// Linux: holds the decoded pixels for OcrEngine.
namespace Windows.Graphics.Imaging
{
    public sealed class SoftwareBitmap
    {
        internal SoftwareBitmap(System.Drawing.Bitmap pixels)
        {
            Pixels = pixels;
        }

        internal System.Drawing.Bitmap Pixels { get; }
    }
}

// Stand-in for the Windows Runtime's Windows.Graphics.Imaging.BitmapDecoder, for the tests on
// Linux: decodes the encoded image with System.Drawing.
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    public sealed class BitmapDecoder
    {
        private readonly Bitmap decoded;

        private BitmapDecoder(Bitmap decoded)
        {
            this.decoded = decoded;
        }

        public static Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
        {
            return Task.FromResult(new BitmapDecoder(new Bitmap(stream.Stream)));
        }

        /// <summary>
        /// Bgra8 with the alpha ignored is 32 bits a pixel with an opaque fourth byte.
        /// </summary>
        public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat format, BitmapAlphaMode alphaMode)
        {
            Bitmap pixels = new Bitmap(decoded.Width, decoded.Height, PixelFormat.Format32bppRgb);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(pixels))
            {
                g.DrawImage(decoded, 0, 0, decoded.Width, decoded.Height);
            }
            return Task.FromResult(new SoftwareBitmap(pixels));
        }
    }
}

using System;
using System.Drawing;
using Xunit;

namespace FoeHelper2.Tests
{
    public class ImageWorksTests
    {
        private static Bitmap Noise(int width, int height, int seed)
        {
            var random = new Random(seed);
            var bmp = new Bitmap(width, height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    bmp.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
            return bmp;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FindsPatternAtItsTopLeftCorner(bool grayscale)
        {
            using (Bitmap pattern = Noise(12, 9, 1))
            using (Bitmap source = Noise(80, 60, 2))
            {
                using (Graphics g = Graphics.FromImage(source))
                    g.DrawImageUnscaled(pattern, 37, 21);

                Assert.Equal(new Point(37, 21), ImageWorks.FindTemplateEmgu(pattern, source, 0.92f, grayscale));
            }
        }

        [Fact]
        public void MissingOrOversizedPatternIsNotFound()
        {
            using (Bitmap pattern = Noise(12, 9, 1))
            using (Bitmap source = Noise(80, 60, 2))
            using (Bitmap small = Noise(10, 9, 3))
            {
                Assert.Null(ImageWorks.FindTemplateEmgu(pattern, source, 0.92f));
                Assert.Null(ImageWorks.FindTemplateEmgu(pattern, small, 0.92f));
            }
        }
    }
}

using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace FoeHelper2
{
    public static class ImageWorks
    {
        /// <summary>
        /// Finds template in source by the normalized correlation coefficient (1 for an exact
        /// match), over the three colour channels or, when grayscale is set, over one luminance
        /// value per pixel. Returns the top-left corner of the best match in source pixels when
        /// its score reaches threshold, else null; null too when the template does not fit.
        /// </summary>
        public static Point? FindTemplateEmgu(Bitmap template, Bitmap source, float threshold, bool grayscale = false)
        {
            int tw = template.Width, th = template.Height, sw = source.Width, sh = source.Height;
            if (tw > sw || th > sh) return null;

            int channels = grayscale ? 1 : 3;
            float[] t = ReadPixels(template, grayscale);
            float[] s = ReadPixels(source, grayscale);
            int tRow = tw * channels, sRow = sw * channels, n = tw * th;

            // The template is centred per channel, so the window's own mean drops out of the
            // numerator: sum((T - meanT) * (I - meanI)) = sum((T - meanT) * I).
            double templateNorm2 = 0;
            for (int c = 0; c < channels; c++)
            {
                double sum = 0;
                for (int i = c; i < t.Length; i += channels) sum += t[i];
                float mean = (float)(sum / n);
                for (int i = c; i < t.Length; i += channels)
                {
                    t[i] -= mean;
                    templateNorm2 += t[i] * t[i];
                }
            }

            // Per-channel integral images of values and squares give each window's variance.
            int iw = sw + 1;
            double[][] sums = new double[channels][], squares = new double[channels][];
            for (int c = 0; c < channels; c++)
            {
                sums[c] = new double[iw * (sh + 1)];
                squares[c] = new double[iw * (sh + 1)];
                for (int y = 0; y < sh; y++)
                {
                    double rowSum = 0, rowSquares = 0;
                    for (int x = 0; x < sw; x++)
                    {
                        float v = s[y * sRow + x * channels + c];
                        rowSum += v;
                        rowSquares += (double)v * v;
                        sums[c][(y + 1) * iw + x + 1] = sums[c][y * iw + x + 1] + rowSum;
                        squares[c][(y + 1) * iw + x + 1] = squares[c][y * iw + x + 1] + rowSquares;
                    }
                }
            }

            int rows = sh - th + 1, cols = sw - tw + 1;
            double[] bestScore = new double[rows];
            int[] bestX = new int[rows];
            Parallel.For(0, rows, y =>
            {
                bestScore[y] = double.MinValue;
                for (int x = 0; x < cols; x++)
                {
                    double windowVariance = 0;
                    for (int c = 0; c < channels; c++)
                    {
                        double sum = WindowSum(sums[c], iw, x, y, tw, th);
                        windowVariance += WindowSum(squares[c], iw, x, y, tw, th) - sum * sum / n;
                    }
                    double denominator = Math.Sqrt(Math.Max(windowVariance, 0) * templateNorm2);

                    double numerator = 0;
                    for (int ty = 0; ty < th; ty++)
                    {
                        int ti = ty * tRow, si = (y + ty) * sRow + x * channels;
                        float rowDot = 0;
                        for (int k = 0; k < tRow; k++) rowDot += t[ti + k] * s[si + k];
                        numerator += rowDot;
                    }

                    // A flat window or template has no correlation and scores 0.
                    double score = denominator > 1e-6 ? numerator / denominator : 0;
                    if (score > bestScore[y])
                    {
                        bestScore[y] = score;
                        bestX[y] = x;
                    }
                }
            });

            int bestY = 0;
            for (int y = 1; y < rows; y++)
                if (bestScore[y] > bestScore[bestY]) bestY = y;
            if (bestScore[bestY] < threshold) return null;
            return new Point(bestX[bestY], bestY);
        }

        private static double WindowSum(double[] integral, int iw, int x, int y, int w, int h)
        {
            return integral[(y + h) * iw + x + w] - integral[y * iw + x + w] - integral[(y + h) * iw + x] + integral[y * iw + x];
        }

        /// <summary>
        /// Row-major pixel values, B, G, R per pixel, or one luminance value per pixel.
        /// </summary>
        private static float[] ReadPixels(Bitmap bmp, bool grayscale)
        {
            int w = bmp.Width, h = bmp.Height, channels = grayscale ? 1 : 3;
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            byte[] bytes = new byte[data.Stride * h];
            try
            {
                Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
            }
            finally
            {
                bmp.UnlockBits(data);
            }

            float[] values = new float[w * h * channels];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int p = y * data.Stride + x * 3, v = (y * w + x) * channels;
                    if (grayscale)
                        values[v] = 0.114f * bytes[p] + 0.587f * bytes[p + 1] + 0.299f * bytes[p + 2];
                    else
                        for (int c = 0; c < 3; c++) values[v + c] = bytes[p + c];
                }
            }
            return values;
        }
    }
}

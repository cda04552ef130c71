// Stand-in for the Windows Runtime's Windows.Media.Ocr.OcrEngine, for the tests on Linux: the
// recognition is done by Debian's tesseract command (packages tesseract-ocr and
// tesseract-ocr-eng).
using System;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr
{
    public sealed class OcrEngine
    {
        private readonly string tesseractLanguage;

        private OcrEngine(string tesseractLanguage)
        {
            this.tesseractLanguage = tesseractLanguage;
        }

        /// <summary>
        /// Null when tesseract has no data for the language, e.g. "eng" for "en-US".
        /// </summary>
        public static OcrEngine TryCreateFromLanguage(Language language)
        {
            string code = new CultureInfo(language.LanguageTag).ThreeLetterISOLanguageName;
            string[] installed = RunTesseract("--list-langs").Split('\n').Select(l => l.Trim()).ToArray();
            return installed.Contains(code) ? new OcrEngine(code) : null;
        }

        public Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            string path = Path.Combine(Path.GetTempPath(), "ocr-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                bitmap.Pixels.Save(path, ImageFormat.Png);
                string output = RunTesseract($"\"{path}\" stdout -l {tesseractLanguage}");
                return Task.FromResult(new OcrResult(output.Trim()));
            }
            finally
            {
                File.Delete(path);
            }
        }

        private static string RunTesseract(string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("tesseract", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(start))
            {
                // Stderr is read on its own task so neither pipe fills and blocks tesseract.
                Task<string> errors = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("tesseract failed: " + errors.Result);
                return output;
            }
        }
    }
}

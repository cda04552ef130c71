// Stand-in for the Windows Runtime's Windows.Media.Ocr.OcrResult, for the tests on Linux: only the
// recognized text.
namespace Windows.Media.Ocr
{
    public sealed class OcrResult
    {
        internal OcrResult(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }
}

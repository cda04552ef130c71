/*
 * Selects the OCR engine; Tesseract is the only member.
 */
namespace FoeHelper2
{
    public enum OCRProvider
    {
        Tesseract,
    }

}

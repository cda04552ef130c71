using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace FoeHelper2
{
    /// <summary>
    /// Status output and debug captures. Debug images go to debug_captures/&lt;category&gt; under
    /// the application base directory, only while IsDebugCaptureEnabled is set.
    /// </summary>
    public static class FoeTools
    {
        public static bool IsDebugCaptureEnabled { get; set; } = false;

        /// <summary>
        /// Writes the message to standard output, prefixed with the local time when withTime is
        /// set, and also to Trace when toTrace is set.
        /// </summary>
        public static void outInfo(string text, bool withTime = false, bool toTrace = false)
        {
            string line = withTime ? $"{DateTime.Now:HH:mm:ss} {text}" : text;
            Console.WriteLine(line);
            if (toTrace) System.Diagnostics.Trace.WriteLine(line);
        }

        public static string SanitizeDebugFileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name;
        }

        public static void SaveDebugBitmap(Bitmap bmp, string category, string name)
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "debug_captures", category);
            Directory.CreateDirectory(dir);
            bmp.Save(Path.Combine(dir, name + ".png"), ImageFormat.Png);
        }
    }
}

/*
 * Keeps captured PNG template images in a macro_templates folder beside the application's base
 * directory, creating the folder on demand before each listing, path lookup or save. Saved images
 * get a timestamp-based file name, and callers refer to templates by that bare file name, which
 * GetTemplatePath joins back onto the folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace FoeHelper2
{
    public static class MacroImageTemplateStore
    {
        public static string TemplatesDirectory
        {
            get
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "macro_templates");
            }
        }

        public static void EnsureDirectory()
        {
            Directory.CreateDirectory(TemplatesDirectory);
        }

        public static List<string> GetTemplateNames()
        {
            EnsureDirectory();
            return Directory.GetFiles(TemplatesDirectory, "*.png")
                .Select(Path.GetFileName)
                .OrderBy(name => name)
                .ToList();
        }

        public static string GetTemplatePath(string templateName)
        {
            EnsureDirectory();
            // A null name becomes an empty string, so the result is the folder path itself, and
            // File.Exists on it is false in DeleteTemplate.
            return Path.Combine(TemplatesDirectory, templateName ?? "");
        }

        public static string SaveTemplate(Bitmap bmp)
        {
            EnsureDirectory();
            // Millisecond precision in the name separates saves made within the same second; only
            // the bare file name is returned.
            string fileName = $"template-{DateTime.Now:yyyyMMdd-HHmmssfff}.png";
            string path = Path.Combine(TemplatesDirectory, fileName);
            bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            return fileName;
        }

        public static bool DeleteTemplate(string templateName)
        {
            string path = GetTemplatePath(templateName);
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }
    }
}

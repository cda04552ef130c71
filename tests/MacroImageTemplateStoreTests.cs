using System.Drawing;
using System.IO;
using Xunit;

namespace FoeHelper2.Tests
{
    public class MacroImageTemplateStoreTests
    {
        [Fact]
        public void SavedTemplateIsListedAndCanBeDeletedOnce()
        {
            if (Directory.Exists(MacroImageTemplateStore.TemplatesDirectory))
                Directory.Delete(MacroImageTemplateStore.TemplatesDirectory, true);
            MacroImageTemplateStore.EnsureDirectory();
            File.WriteAllText(Path.Combine(MacroImageTemplateStore.TemplatesDirectory, "notes.txt"), "not a template");
            File.WriteAllText(Path.Combine(MacroImageTemplateStore.TemplatesDirectory, "b.png"), "");
            File.WriteAllText(Path.Combine(MacroImageTemplateStore.TemplatesDirectory, "a.png"), "");

            string saved;
            using (var bmp = new Bitmap(8, 6))
                saved = MacroImageTemplateStore.SaveTemplate(bmp);

            Assert.Equal(new[] { "a.png", "b.png", saved }, MacroImageTemplateStore.GetTemplateNames());
            using (var loaded = new Bitmap(MacroImageTemplateStore.GetTemplatePath(saved)))
                Assert.Equal(new Size(8, 6), loaded.Size);

            Assert.True(MacroImageTemplateStore.DeleteTemplate(saved));
            Assert.False(File.Exists(MacroImageTemplateStore.GetTemplatePath(saved)));
            Assert.False(MacroImageTemplateStore.DeleteTemplate(saved));
            Assert.False(MacroImageTemplateStore.DeleteTemplate(null));
            Assert.Equal(new[] { "a.png", "b.png" }, MacroImageTemplateStore.GetTemplateNames());
        }
    }
}

/*
 * JallaLor.exe's texts: each culture's .resx must hold every name its Resources class reads, NoSubs must split
 * on '.' into the five parts PersonalArea builds its text and link from, and TrayBackgroundColor must be one
 * colour for BrushConverter. The files are read from the source tree, found through this file's own path.
 */
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace JallaLor.Tests
{
    public class ResourcesTests
    {
        [Theory]
        [InlineData("")]
        [InlineData(".ru-RU")]
        [InlineData(".zh-CN")]
        public void CultureHoldsEveryReadNameAndParsableTexts(string culture)
        {
            var dir = Path.Combine(SourceFolder(), "..", "..", "JallaLor", "src", "Properties");
            var names = Regex.Matches(File.ReadAllText(Path.Combine(dir, "Resources.Designer.cs")), @"GetString\(""(\w+)""")
                .Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            var values = XDocument.Load(Path.Combine(dir, "Resources" + culture + ".resx")).Root.Elements("data")
                .ToDictionary(d => (string) d.Attribute("name"), d => (string) d.Element("value"));

            Assert.Equal(155, names.Count);
            Assert.Empty(names.Except(values.Where(d => d.Value.Length > 0).Select(d => d.Key)));
            Assert.True(values["NoSubs"].Split('.').Length >= 5, values["NoSubs"]);
            Assert.Matches("^#([0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$", values["TrayBackgroundColor"]);
        }

        private static string SourceFolder([CallerFilePath] string path = "") => Path.GetDirectoryName(path);
    }
}

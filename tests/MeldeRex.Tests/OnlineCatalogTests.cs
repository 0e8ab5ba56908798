/*
 * Checks OnlineCatalog's parts one at a time: numeric version comparison, the PE-header check
 * applied to downloads, the scan for a command class, fetching the catalog from CatalogServer, and
 * a download that cannot be put in place.
 */
using System.IO;
using MeldeRex;
using Xunit;

namespace MeldeRex.Tests
{
    /// <summary>What the update window and the start-up check rest on.</summary>
    public class OnlineCatalogTests : ProfileFixture
    {
        [Fact]
        public void VersionsCompareByNumber()
        {
            // Parts compare as numbers, so 10 beats 9, and a missing trailing part counts as zero,
            // as 1.2 equalling 1.2.0 shows.
            Assert.True(OnlineCatalog.CompareVersions("1.10", "1.9") > 0);
            Assert.True(OnlineCatalog.CompareVersions("1.9", "1.10") < 0);
            Assert.Equal(0, OnlineCatalog.CompareVersions("1.2", "1.2.0"));

            // Only dot-separated numbers count as comparable: blank text, a letter, or an empty
            // part between two dots is refused.
            Assert.True(OnlineCatalog.IsComparable("1.2.3"));
            Assert.False(OnlineCatalog.IsComparable(" "));
            Assert.False(OnlineCatalog.IsComparable("1.2b"));
            Assert.False(OnlineCatalog.IsComparable("1..2"));
        }

        [Fact]
        public void PeHeaderRefusesShortAndHtmlFiles()
        {
            var path = Path.Combine(Profile, "d.dll");
            // The two bytes MZ alone are too short to pass, an HTML error page saved as d.dll
            // fails too, and the built SamplePlugin passes.
            File.WriteAllText(path, "MZ");
            Assert.False(OnlineCatalog.HasPeHeader(path));
            File.WriteAllText(path, "<!DOCTYPE html><html><body>404 页面不存在，请稍后再试。</body></html>");
            Assert.False(OnlineCatalog.HasPeHeader(path));
            Assert.True(OnlineCatalog.HasPeHeader(TestFiles.SamplePlugin));
        }

        [Fact]
        public void ScanFindsFirstPublicConcreteCommandByFullName()
        {
            // AAbstractCommand and AInternalCommand sort first by full name but are skipped, so
            // WallCommand wins over ZoneCommand.
            Assert.Equal("SamplePlugin.WallCommand", OnlineCatalog.ScanCommandClass(TestFiles.SamplePlugin));
            // The assembly that holds ElementSet yields no command class, so the scan gives null.
            Assert.Null(OnlineCatalog.ScanCommandClass(typeof(Autodesk.Revit.DB.ElementSet).Assembly.Location));
        }

        [Fact]
        public void FetchParsesCatalogAndGivesNullWhenServerFails()
        {
            // The catalog is served at /plugins/catalog.json on the local server, which the add-in
            // reaches through the Site address.
            CatalogServer.Set("/plugins/catalog.json",
                "{ \"manager\": { \"version\": \"3.13.0\", \"url\": \"https://plugins.example/m.exe\" }," +
                " \"plugins\": [ { \"name\": \"墙工具\", \"version\": \"2.5.0\", \"dll\": \"https://plugins.example/w.dll\" } ] }");
            var catalog = OnlineCatalog.Fetch();
            Assert.Equal("3.13.0", catalog.Manager.Version);
            var plugin = Assert.Single(catalog.Plugins);
            Assert.Equal(("墙工具", "2.5.0", "https://plugins.example/w.dll"), (plugin.Name, plugin.Version, plugin.Dll));

            // A 500 status with no body makes Fetch return null rather than throw.
            CatalogServer.Set("/plugins/catalog.json", (byte[])null, 500);
            Assert.Null(OnlineCatalog.Fetch());
        }

        [Fact]
        public void FailedDownloadLeavesNoPartialFile()
        {
            // The download itself succeeds; putting it in place fails, since a folder holds the name.
            CatalogServer.Set("/plugins/w.dll", File.ReadAllBytes(TestFiles.SamplePlugin));
            var dest = Path.Combine(Profile, "w.dll");
            Directory.CreateDirectory(dest);

            Assert.False(OnlineCatalog.DownloadFile(CatalogServer.Site + "plugins/w.dll", dest, out var error));

            Assert.False(string.IsNullOrEmpty(error));
            // GetFiles lists files only, so the folder named w.dll is not counted, but a leftover
            // temporary download would be.
            Assert.Empty(Directory.GetFiles(Profile));
        }
    }
}

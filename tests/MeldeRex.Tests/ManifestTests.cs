/*
 * Checks ManifestReader. Read looks for manifest.json in the DLL's folder, GetDescription chooses
 * and trims a text, and GetEmbeddedVersion reads the built SamplePlugin.
 */
using System.IO;
using MeldeRex;
using Xunit;

namespace MeldeRex.Tests
{
    /// <summary>What adding and updating a plugin reads beside its DLL.</summary>
    public class ManifestTests : ProfileFixture
    {
        [Fact]
        public void ReadFindsManifestBesideDllElseNull()
        {
            var dll = Path.Combine(Profile, "Wall.dll");
            var manifest = Path.Combine(Profile, "manifest.json");
            // The DLL need not exist; only the manifest beside it matters, and with no manifest
            // the result is null.
            Assert.Null(ManifestReader.Read(dll));

            // Unknown keys such as extra are ignored; broken JSON gives null.
            File.WriteAllText(manifest, "{ \"name\": \"墙工具\", \"version\": \"1.4\", \"tooltip_image\": \"tip.png\", \"extra\": 1 }");
            var m = ManifestReader.Read(dll);
            Assert.Equal(("墙工具", "1.4", "tip.png"), (m.Name, m.Version, m.TooltipImage));

            File.WriteAllText(manifest, "{ \"name\": ");
            Assert.Null(ManifestReader.Read(dll));
        }

        [Fact]
        public void DescriptionWinsOverLongDescriptionAndIsTrimmed()
        {
            Assert.Equal("画墙", ManifestReader.GetDescription(new ManifestInfo { Description = " 画墙 ", LongDescription = "长说明" }));
            // A blank Description falls through to LongDescription, which is trimmed as well; null
            // gives an empty string.
            Assert.Equal("长说明", ManifestReader.GetDescription(new ManifestInfo { Description = "  ", LongDescription = " 长说明\n" }));
            Assert.Equal("", ManifestReader.GetDescription(null));
        }

        [Fact]
        public void EmbeddedVersionIsTheDllFileVersion()
        {
            Assert.Equal("2.5.0.1", ManifestReader.GetEmbeddedVersion(TestFiles.SamplePlugin));
        }
    }
}

/*
 * Gathers descriptive data about a plugin DLL from two sources: a manifest.json in the same
 * folder, and the version resource embedded in the DLL. Each reader turns any failure into null or
 * an empty string instead of throwing, so callers need only check the result.
 */
using System.IO;
using System.Diagnostics;
using Newtonsoft.Json;

namespace MeldeRex
{
    public class ManifestInfo
    {
        [JsonProperty("name")] public string? Name { get; set; }
        [JsonProperty("version")] public string? Version { get; set; }
        [JsonProperty("description")] public string? Description { get; set; }
        [JsonProperty("long_description")] public string? LongDescription { get; set; }
        [JsonProperty("tooltip_image")] public string? TooltipImage { get; set; }
        [JsonProperty("revit_version")] public string? RevitVersion { get; set; }
    }

    public static class ManifestReader
    {
        public static ManifestInfo? Read(string dllPath)
        {
            try
            {
                string dir = Path.GetDirectoryName(dllPath)!;
                // GetDirectoryName gives null for a root path and an empty string for a bare file
                // name, and both cases end the lookup here.
                if (string.IsNullOrEmpty(dir)) return null;
                string mPath = Path.Combine(dir, "manifest.json");
                if (!File.Exists(mPath)) return null;
                return JsonConvert.DeserializeObject<ManifestInfo>(File.ReadAllText(mPath));
            }
            catch { return null; }
        }

        public static string? GetEmbeddedVersion(string dllPath)
        {
            try
            {
                var vi = FileVersionInfo.GetVersionInfo(dllPath);
                string? ver = vi.FileVersion;
                if (string.IsNullOrWhiteSpace(ver) || ver == "0.0.0.0") return null;
                return ver;
            }
            catch { return null; }
        }

        public static string GetDescription(ManifestInfo? m)
        {
            // Prefers the short description, then the long one, trimmed. A missing manifest or two
            // blank fields give an empty string, never null.
            if (m == null) return "";
            if (!string.IsNullOrWhiteSpace(m.Description)) return m.Description!.Trim();
            if (!string.IsNullOrWhiteSpace(m.LongDescription)) return m.LongDescription!.Trim();
            return "";
        }
    }
}

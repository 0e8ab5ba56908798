/*
 * Maps a catalog JSON document onto plain objects through Newtonsoft property names. The top level
 * holds one optional manager entry and a list of plugin entries, and every version, notes and date
 * value stays a raw string with no parsing.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MeldeRex
{
    public class CatalogData
    {
        [JsonProperty("manager")]
        public CatalogManager? Manager { get; set; }

        [JsonProperty("plugins")]
        public List<CatalogPlugin> Plugins { get; set; } = new();
    }

    public class CatalogManager
    {
        [JsonProperty("version")]
        public string? Version { get; set; }

        [JsonProperty("url")]
        public string? Url { get; set; }

        [JsonProperty("notes")]
        public string? Notes { get; set; }

        [JsonProperty("date")]
        public string? Date { get; set; }
    }

    public class CatalogPlugin
    {
        [JsonProperty("name")]
        public string? Name { get; set; }

        [JsonProperty("version")]
        public string? Version { get; set; }

        [JsonProperty("dll")]
        public string? Dll { get; set; }

        [JsonProperty("notes")]
        public string? Notes { get; set; }

        [JsonProperty("date")]
        public string? Date { get; set; }
    }
}

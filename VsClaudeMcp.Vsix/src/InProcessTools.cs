using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// The tool declarations the panel's in-process MCP server publishes: the MCP server's own
    /// catalog, asked of the built server when the extension is built (ToolManifest.json, its
    /// tools/list answer, embedded here), so the two can never declare different tools.
    /// </summary>
    internal static class InProcessTools
    {
        private const string ResourceName = "VsClaudeMcp.Vsix.ToolManifest.json";

        private static readonly Lazy<string> Manifest = new Lazy<string>(Load);

        /// <summary>A JSON array of <c>{name, description, inputSchema}</c>.</summary>
        public static string ManifestJson => Manifest.Value;

        private static string Load()
        {
            try
            {
                using (Stream stream = typeof(InProcessTools).Assembly.GetManifestResourceStream(ResourceName))
                using (var reader = new StreamReader(stream))
                {
                    return ((JArray)JObject.Parse(reader.ReadToEnd())["result"]["tools"]).ToString(Newtonsoft.Json.Formatting.None);
                }
            }
            catch (Exception ex)
            {
                BridgeLog.Write("mcp: the embedded tool manifest could not be read: " + ex.Message);
                return "[]";
            }
        }
    }
}

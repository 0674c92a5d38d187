// Stand-in of the engine's API (not the engine): translations loaded from assets/<domain>/lang/<code>.json, and the
// global constants the mod reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Vintagestory.API.Config
{
    /// <summary>
    /// Keys are "domain:key"; a key without a domain means "game:key". A key missing in the asked language is looked up
    /// in "en"; missing there too, the key is returned as given. Arguments are applied with string.Format.
    /// </summary>
    public static class Lang
    {
        static readonly Dictionary<string, Dictionary<string, string>> byLang = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>Merges every &lt;assetsRoot&gt;/&lt;domain&gt;/lang/&lt;langCode&gt;.json (a flat object of key to text).</summary>
        public static void Load(string assetsRoot, string langCode = "en")
        {
            if (!Directory.Exists(assetsRoot)) return;
            if (!byLang.TryGetValue(langCode, out var table)) byLang[langCode] = table = new Dictionary<string, string>();
            foreach (var dir in Directory.GetDirectories(assetsRoot))
            {
                string file = Path.Combine(dir, "lang", langCode + ".json");
                if (!File.Exists(file)) continue;
                string domain = Path.GetFileName(dir);
                foreach (var p in JObject.Parse(File.ReadAllText(file)).Properties())
                    table[p.Name.Contains(':') ? p.Name : domain + ":" + p.Name] = p.Value.Type == JTokenType.String ? (string)p.Value : p.Value.ToString();
            }
        }

        public static string Get(string key, params object[] args) => GetL("en", key, args);

        public static string GetL(string langCode, string key, params object[] args)
        {
            if (key == null) return null;
            string full = key.Contains(':') ? key : "game:" + key;
            string text = Find(langCode, full) ?? Find("en", full);
            if (text == null) return key;
            try { return string.Format(CultureInfo.InvariantCulture, text, args ?? Array.Empty<object>()); }
            catch (FormatException) { return text; }
        }

        static string Find(string langCode, string key)
            => langCode != null && byLang.TryGetValue(langCode, out var t) && t.TryGetValue(key, out var s) ? s : null;
    }

    public static class GlobalConstants
    {
        public const int GeneralChatGroup = 0;
        public const int ChunkSize = 32;
    }
}

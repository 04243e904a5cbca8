using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TabsBannerlord.Core.Serialization;
using UnityEngine;
using Log = TabsBannerlord.Plugin.BannerlordPlugin;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The look lists per culture and unit (looks/looks.json).
    /// </summary>
    internal sealed class LooksConfig
    {
        private static LooksConfig _current;
        private static DateTime _stamp;
        private static float _nextCheck;

        /// <summary>
        /// Without a plugin instance this resolves against the working directory.
        /// </summary>
        public static string FilePath => Path.Combine(BannerlordPlugin.Instance?.PluginDir ?? "", "looks", "looks.json");

        /// <summary>The current config, re-read when the file changes. Never null.</summary>
        public static LooksConfig Current
        {
            get
            {
                if (_current == null || Time.unscaledTime >= _nextCheck)
                {
                    // Unscaled time keeps the once-per-second check running while the game is
                    // paused with timeScale 0.
                    _nextCheck = Time.unscaledTime + 1f;   // cheap, not every frame
                    DateTime t = File.Exists(FilePath) ? File.GetLastWriteTimeUtc(FilePath) : DateTime.MinValue;
                    // A missing file stamps as DateTime.MinValue, so the "missing" config stays
                    // until the file appears, and then its real write time differs and triggers a
                    // load.
                    if (_current == null || t != _stamp)
                    {
                        _stamp = t;
                        _current = Load(FilePath);
                    }
                }
                return _current;
            }
        }

        /// <summary>Force a re-read on the next access.</summary>
        public static void Reload() { _current = null; _nextCheck = 0; }

        public HashSet<string> Women = new HashSet<string>(StringComparer.Ordinal);
        public List<string> Beards = new List<string>();
        public List<string> WomensHair = new List<string>();
        public List<string> Closed = new List<string>();      // closed headwear
        public Dictionary<string, CultureLook> Cultures = new Dictionary<string, CultureLook>(StringComparer.Ordinal);
        public Dictionary<string, LookRule> WomanRules = new Dictionary<string, LookRule>(StringComparer.Ordinal);
        public Dictionary<string, LookRule> ManRules = new Dictionary<string, LookRule>(StringComparer.Ordinal);
        public string Error = "";

        public CultureLook Culture(string id)
        {
            // A null id looks up "". An unknown culture falls back to "default", and without that
            // to a fresh empty CultureLook made on each call.
            return Cultures.TryGetValue(id ?? "", out CultureLook c)
                ? c
                : (Cultures.TryGetValue("default", out CultureLook def) ? def : new CultureLook());
        }

        private static LooksConfig Load(string path)
        {
            LooksConfig c = new LooksConfig();
            try
            {
                if (!File.Exists(path)) { c.Error = "looks.json is missing."; return c; }
                JsonObject o = JsonParser.Parse(File.ReadAllText(path)).AsObject;

                foreach (string s in Strings(o.GetArray("women"))) c.Women.Add(s);
                // Piece names are lowercased here, but Women keeps unit ids exactly as written,
                // with ordinal case-sensitive matching.
                c.Beards = Strings(o.GetArray("beards")).Select(x => x.ToLowerInvariant()).ToList();
                c.WomensHair = Strings(o.GetArray("womensHair")).Select(x => x.ToLowerInvariant()).ToList();
                c.Closed = Strings(o.GetArray("closedHeadwear")).Select(x => x.ToLowerInvariant()).ToList();

                JsonObject cs = o.GetObject("cultures");
                if (cs != null)
                {
                    foreach (string id in cs.Keys)
                    {
                        JsonObject cl = cs.GetObject(id);
                        if (cl == null) continue;
                        var look = new CultureLook
                        {
                            WomanHair = Pieces(cl.GetArray("womanHair")),
                            WomanHairCovered = cl["womanHairCovered"] == null || cl["womanHairCovered"].IsNull ? null : Piece(cl["womanHairCovered"]),
                            WomanVoice = Strings(cl.GetArray("womanVoice")),
                            ManHair = cl["manHair"] == null || cl["manHair"].IsNull ? null : Piece(cl["manHair"]),
                            ManBeard = cl["manBeard"] == null || cl["manBeard"].IsNull ? null : Piece(cl["manBeard"]),
                            ManVoice = cl.GetString("manVoice", ""),
                        };
                        c.Cultures[id] = look;
                    }
                }

                JsonObject us = o.GetObject("units");
                if (us != null)
                {
                    foreach (string id in us.Keys)
                    {
                        JsonObject u = us.GetObject(id);
                        if (u == null) continue;
                        // A unit may carry a woman rule, a man rule, both, or neither.
                        if (u.GetObject("woman") != null) c.WomanRules[id] = Rule(u.GetObject("woman"));
                        if (u.GetObject("man") != null) c.ManRules[id] = Rule(u.GetObject("man"));
                    }
                }
            }
            catch (Exception e)
            {
                // Lists parsed before the failure stay filled. The config is still returned, so
                // callers never get null, and an empty Error means the read succeeded.
                c.Error = "looks.json could not be read: " + e.Message;
                Log.Instance?.Log.LogWarning("[looks] " + c.Error);
            }
            return c;
        }

        private static LookRule Rule(JsonObject o)
        {
            return new LookRule
            {
                Remove = Strings(o.GetArray("remove")),
                Add = Pieces(o.GetArray("add")),
                Voice = o.GetString("voice", ""),
            };
        }

        private static List<string> Strings(JsonArray a)
        {
            return a == null ? new List<string>() : a.Items.Where(n => n != null && !n.IsNull).Select(n => n.AsString).ToList();
        }

        private static List<LookPiece> Pieces(JsonArray a)
        {
            return a == null ? new List<LookPiece>() : a.Items.Where(n => n != null && !n.IsNull).Select(Piece).ToList();
        }

        private static LookPiece Piece(JsonNode n)
        {
            // A piece is either a bare name or an object with "piece", "scale" (default one) and
            // "offset" (default zero).
            if (n is JsonString) return new LookPiece { Name = n.AsString };
            JsonObject o = n.AsObject;
            return new LookPiece { Name = o.GetString("piece", ""), Scale = Vec(o.GetArray("scale"), Vector3.one), Offset = Vec(o.GetArray("offset"), Vector3.zero) };
        }

        private static Vector3 Vec(JsonArray a, Vector3 fallback)
        {
            if (a == null) return fallback;
            // A single number scales evenly, e.g. [1.5] gives (1.5, 1.5, 1.5). Any count other
            // than 1 or 3 uses the fallback.
            if (a.Count == 1) { float v = (float)a[0].AsDouble; return new Vector3(v, v, v); }
            if (a.Count != 3) return fallback;
            return new Vector3((float)a[0].AsDouble, (float)a[1].AsDouble, (float)a[2].AsDouble);
        }
    }
}

/*
 * Reads the editor-visible special abilities once and caches, in static fields, both a list sorted
 * by id and a map from id to prefab. Prefab calls Read when the map is missing. Nothing resets the
 * cache, so later calls return the first result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DM;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// The game's special abilities, as the unit editor lists them, with
    /// each ability's prefab kept by its id.
    internal static class AbilityCatalogueReader
    {
        /// <summary>
        /// Both fields are assigned together at the end of Read.
        /// </summary>
        private static List<Core.State.AbilityDef> _catalogue;
        private static Dictionary<string, GameObject> _prefabs;

        /// <summary>
        /// The id comes from the entity when there is one, otherwise from the prefab name with a
        /// "name:" prefix. It is "" when neither is available.
        /// </summary>
        public static string AbilityId(Landfall.TABS.CharacterItem item)
        {
            if (item == null) return "";
            if (item.Entity != null) return "ability." + TabsAdapter.Id(item.Entity);
            return item.gameObject != null && !string.IsNullOrEmpty(item.gameObject.name) ? "ability.name:" + item.gameObject.name : "";
        }

        public static List<Core.State.AbilityDef> Read()
        {
            if (_catalogue != null) return _catalogue;
            var prefabs = new Dictionary<string, GameObject>(StringComparer.Ordinal);
            var names = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var item in ContentDatabase.Instance().GetEditorVisibleSpecialAbilities() ?? Enumerable.Empty<Landfall.TABS.UnitEditor.SpecialAbility>())
            {
                if (item == null || item.gameObject == null) continue;
                var id = AbilityId(item);
                // Items without an id are skipped, and for duplicate ids the first item wins.
                if (id.Length == 0 || prefabs.ContainsKey(id)) continue;
                var name = "";
                // A DisplayName that throws is treated as empty, so the name falls back to the
                // entity name or the object name.
                try { name = item.DisplayName; } catch (Exception) { }
                if (string.IsNullOrWhiteSpace(name)) name = item.Entity?.Name ?? item.gameObject.name;
                prefabs[id] = item.gameObject;
                names[id] = Tidy(name);
            }
            _prefabs = prefabs;
            // The catalogue is ordered by id with ordinal comparison, so its order doesn't depend
            // on culture.
            _catalogue = names.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => new Core.State.AbilityDef { Id = x.Key, Name = x.Value }).ToList();
            return _catalogue;
        }

        public static GameObject Prefab(string abilityId)
        {
            if (_prefabs == null) Read();
            return abilityId != null && _prefabs != null && _prefabs.TryGetValue(abilityId, out var prefab) ? prefab : null;
        }

        /// <summary>
        /// Turns underscores into spaces, collapses repeated spaces and capitalises the first
        /// letter. For example, "fire__ball" becomes "fire  ball", then "fire ball", then "Fire
        /// ball". An empty result becomes "Ability".
        /// </summary>
        private static string Tidy(string name)
        {
            name = (name ?? "").Replace("_", " ").Trim();
            while (name.Contains("  ")) name = name.Replace("  ", " ");
            return name.Length == 0 ? "Ability" : char.ToUpperInvariant(name[0]) + name.Substring(1);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using TabsBannerlord.Core.Content;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The factions TABS holds beside its own: those made in its faction creator (source "creator")
    /// and those a mod adds (source "mod"), each unit with its role and a tier from its cost.
    /// </summary>
    internal static class FactionCatalogue
    {
        /// <summary>The custom factions, by name; error says why the list could not be read, else "".</summary>
        internal static List<CustomFactionDef> Read(out string error)
        {
            error = "";
            List<CustomFactionDef> found = new List<CustomFactionDef>();
            if (!TabsAdapter.DatabaseReady)
            {
                error = "The TABS unit database is still loading.";
                return found;
            }
            foreach (Faction f in DM.ContentDatabase.Instance().LandfallContentDatabase.GetFactions())
            {
                if (f == null || !f.IsCustom && !f.IsModFaction)
                {
                    continue;
                }
                found.Add(new CustomFactionDef
                {
                    Name = string.IsNullOrWhiteSpace(f.name) ? f.Entity?.Name ?? "" : f.name,
                    Source = f.IsCustom ? "creator" : "mod",
                    Units = (f.Units ?? new UnitBlueprint[0]).Where(u => u != null && u.Entity != null).Select(u => new CustomFactionUnitDef
                    {
                        Name = u.name,
                        TabsUnitId = TabsAdapter.Id(u.Entity),
                        Mounted = u.Mount != null,
                        Role = u.Mount != null ? TroopRole.Cavalry : Shoots(u.RightWeapon) || Shoots(u.LeftWeapon) ? TroopRole.Ranged : TroopRole.Warrior,
                        Tier = Wardrobe.TierForCost(u.GetUnitCost(true)),
                    }).ToList(),
                });
            }
            return found.OrderBy(f => f.Name, StringComparer.Ordinal).ToList();
        }

        private static bool Shoots(GameObject weapon) => weapon != null && weapon.GetComponent<RangeWeapon>() != null;
    }
}

/*
 * Content the prisoners' and bandits' rules read: how a unit may be had (which decides whether
 * troops freed in battle can join an ordinary warband) and the legend units, some of whom lead
 * bandit camps and may join the player who beats them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TabsBannerlord.Core.Content
{
    public enum UnitRarity { Common, Rare, Unique }
    /// <summary>The ways a unit is had: recruited in towns or villages, by upgrade, as a retinue, for hire, among bandits.</summary>
    public enum AccessKind { TownRecruit, Upgrade, Retinue, Mercenary, Bandit }
    public enum LegendRoute { Chief, Site, Quest }

    public sealed partial class UnitDef
    {
        public UnitRarity Rarity;
        /// <summary>As the content gives them; when it gives none, UnitAccess.Fill reads them off the pack.</summary>
        public List<AccessKind> Access;
    }

    public static class UnitAccess
    {
        /// <summary>
        /// Gives each unit without listed access the routes the pack offers it: recruited where a
        /// culture recruits it or as its basic troop, an upgrade of another unit, a bandit troop.
        /// </summary>
        public static void Fill(IEnumerable<UnitDef> units, IEnumerable<CultureDef> cultures, IEnumerable<string> banditUnits)
        {
            var recruited = new HashSet<string>(cultures.SelectMany(c => c.TownRecruits.Concat(c.VillageRecruits).Select(w => w.Unit).Append(c.BasicTroop)), StringComparer.Ordinal);
            var upgraded = new HashSet<string>(units.SelectMany(u => (u.Upgrades ?? new List<UpgradeDef>()).Select(x => x.To)), StringComparer.Ordinal);
            var bandit = new HashSet<string>(banditUnits, StringComparer.Ordinal);
            foreach (var u in units.Where(x => x.Access == null))
            {
                u.Access = new List<AccessKind>();
                if (recruited.Contains(u.Id)) u.Access.Add(AccessKind.TownRecruit);
                if (upgraded.Contains(u.Id)) u.Access.Add(AccessKind.Upgrade);
                if (bandit.Contains(u.Id)) u.Access.Add(AccessKind.Bandit);
            }
        }
    }

    /// <summary>A legend unit: how it is met and the line that introduces it.</summary>
    public sealed class LegendDef { public string Unit = "", Story = ""; public LegendRoute Route; }

    /// <summary>The legends a campaign knows; a pack without legends leaves camps to plain chiefs.</summary>
    public static class Legends
    {
        public static readonly List<LegendDef> All = new List<LegendDef>();
        public static IEnumerable<LegendDef> Chiefs => All.Where(l => l.Route == LegendRoute.Chief);
        public static LegendDef For(string unitId) => All.FirstOrDefault(l => l.Unit == unitId);
    }
}

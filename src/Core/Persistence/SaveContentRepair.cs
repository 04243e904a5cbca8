using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Persistence
{
    /// <summary>
    /// The re-skin repair: a save whose only missing content is units or cultures is repaired at load
    /// time against the current data instead of being refused. A missing culture takes the nearest
    /// surviving culture — its kingdom's ruling clan, its kingdom, its settlement's owner clan, or its
    /// notable's settlement — and finally the game's first loaded culture; a unit id that no longer
    /// resolves takes its culture's hero unit for a hero, otherwise its basic troop, and finally the
    /// first loaded unit. Returns a description of what was repaired, or "" when nothing was.
    /// </summary>
    public static class SaveContentRepair
    {
        /// <summary>True if every missing item is a unit or a culture.</summary>
        public static bool Repairable(IEnumerable<string> missing)
        {
            // An empty list counts as repairable.
            return missing.All(m => m.StartsWith("unit ", StringComparison.Ordinal) || m.StartsWith("culture ", StringComparison.Ordinal));
        }

        /// <param name='s'>the loaded state, rewritten in place</param>
        /// <param name='content'>the current data — the only authority on what exists</param>
        /// <returns>a player-facing note ("" when nothing needed repairing)</returns>
        public static string Repair(CampaignState s, ContentDatabase content)
        {
            // Falls back to "" when no culture is loaded.
            string fallback = content.Cultures.Count > 0 ? content.Cultures[0].Id : "";
            int cultures = 0, troops = 0;
            string Culture(string id, params string[] nearer)
            {
                if (string.IsNullOrEmpty(id) || content.Cultures.Contains(id)) return id;
                // Counts each rewritten reference rather than each distinct culture, so one
                // missing culture shared by three clans counts 3.
                cultures++;
                return nearer.FirstOrDefault(c => !string.IsNullOrEmpty(c) && content.Cultures.Contains(c)) ?? fallback;
            }
            string ClanCulture(string clanId)
            {
                Clan c = s.Clans.Get(clanId ?? "");
                // The fallback is used both when the clan is absent and when the clan's culture is
                // not loaded.
                return c != null && content.Cultures.Contains(c.CultureId) ? c.CultureId : fallback;
            }
            string Unit(string id, string cultureId, bool hero = false)
            {
                if (string.IsNullOrEmpty(id) || content.Units.Contains(id)) return id;
                CultureDef c = content.Cultures.Get(cultureId ?? "") ?? content.Cultures.Get(fallback);
                string replacement = content.Units.Contains(c?.HeroUnit ?? "") && hero ? c.HeroUnit
                    : content.Units.Contains(c?.BasicTroop ?? "") ? c.BasicTroop
                    : content.Units.Count > 0 ? content.Units[0].Id : id;
                // With no units loaded at all, the id is returned unchanged.
                return content.Units.Contains(replacement) ? replacement : id;
            }
            // A stack the current data cannot resolve takes its culture's replacement unit; the roster
            // is rebuilt through Add, and the replacement keeps the larger prisoner-recruitment value.
            TroopRoster FoldRoster(TroopRoster roster, string cultureId)
            {
                // When every stack resolves, the same roster instance is returned.
                if (roster == null || roster.Stacks.All(st => content.Units.Contains(st.UnitId))) return roster;
                var folded = new TroopRoster();
                folded.Heroes.AddRange(roster.Heroes);
                foreach (TroopStack st in roster.Stacks)
                {
                    string id = Unit(st.UnitId, cultureId);
                    // Counts soldiers, not stacks. Recruit slots, archetypes, combatants and
                    // fighters are repaired but never counted in the note.
                    if (id != st.UnitId) troops += st.Total;
                    folded.Add(id, st.Healthy, st.Wounded, st.Xp);
                    TroopStack dst = folded.Find(id);
                    if (dst != null) dst.PrisonerRecruitment = System.Math.Max(dst.PrisonerRecruitment, st.PrisonerRecruitment);
                }
                return folded;
            }

            // Order matters: kingdoms come before clans, clans before settlements and heroes, and
            // settlements before notables, so each step reads cultures that were already repaired.
            foreach (Kingdom k in s.Kingdoms)
                k.CultureId = Culture(k.CultureId, ClanCulture(k.RulerClanId));
            foreach (Clan c in s.Clans)
                c.CultureId = Culture(c.CultureId, s.Kingdoms.Get(c.KingdomId ?? "")?.CultureId);
            foreach (Settlement t in s.Settlements)
            {
                t.CultureId = Culture(t.CultureId, ClanCulture(t.OwnerClanId));
                t.Garrison = FoldRoster(t.Garrison, t.CultureId);
                t.Prisoners = FoldRoster(t.Prisoners, t.CultureId);
                foreach (RecruitSlot r in t.Recruits ?? new List<RecruitSlot>())
                    if (r != null) r.UnitId = Unit(r.UnitId, t.CultureId);
            }
            foreach (NotableState n in s.Notables ?? new List<NotableState>())
                if (n != null) n.CultureId = Culture(n.CultureId, s.Settlements.Get(n.SettlementId ?? "")?.CultureId);
            int heroesRepaired = 0;
            foreach (Hero h in s.Heroes)
            {
                h.CultureId = Culture(h.CultureId, ClanCulture(h.ClanId));
                // Lords and the player take the culture's hero unit; everyone else takes the basic
                // troop.
                string fixedId = Unit(h.UnitId, h.CultureId, h.Occupation == HeroOccupation.Lord || h.IsPlayer);
                if (fixedId != h.UnitId) { heroesRepaired++; h.UnitId = fixedId; }
                if (h.Creation != null)
                {
                    h.Creation.CultureId = Culture(h.Creation.CultureId, h.CultureId);
                    h.Creation.ArchetypeId = Unit(h.Creation.ArchetypeId, h.CultureId, true);
                }
            }
            foreach (Party p in s.Parties)
            {
                string partyCulture = ClanCulture(p.ClanId);
                p.Troops = FoldRoster(p.Troops, partyCulture);
                p.Prisoners = FoldRoster(p.Prisoners, partyCulture);
            }
            if (s.Player?.LastReport?.RescuedTroops != null)
                s.Player.LastReport.RescuedTroops = FoldRoster(s.Player.LastReport.RescuedTroops, ClanCulture(s.PlayerClanId));
            foreach (Encounter e in s.Encounters)
                foreach (Combatant c in e?.Manifest?.Combatants ?? new List<Combatant>())
                    if (c != null) c.UnitId = Unit(c.UnitId, fallback);
            // Tournament fighters take the replacement unit of their town's culture.
            foreach (TournamentState tn in s.Tournaments?.Active ?? new List<TournamentState>())
                foreach (TournamentFighterState f in (tn?.Run?.Fighters ?? new List<TournamentFighterState>()))
                    if (f != null && !string.IsNullOrEmpty(f.UnitId))
                        f.UnitId = Unit(f.UnitId, s.Settlements.Get(tn.TownId ?? "")?.CultureId);
            var done = new List<string>();
            if (troops > 0) done.Add(troops + " troops");
            if (heroesRepaired > 0) done.Add(heroesRepaired + (heroesRepaired == 1 ? " hero" : " heroes"));
            string unitNote = done.Count == 0 ? "" :
                string.Join(" and ", done.ToArray()) + " of their units now serve as their culture's own";
            string cultureNote = cultures == 0 ? "" : cultures + " cultures were swapped for ones that are loaded";
            // For example: "12 troops and 1 hero of their units now serve as their culture's own;
            // 3 cultures were swapped for ones that are loaded".
            return string.Join("; ", new[] { unitNote, cultureNote }.Where(x => x.Length > 0).ToArray());
        }
    }
}

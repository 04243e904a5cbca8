/*
 * Saved state the battle commit and the saves touch that no other file holds yet: heroes' XP,
 * party roles, the player's sightings, notables, crafted weapons and military-party records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;

namespace TabsBannerlord.Core.State
{
    public enum PartyRole { None, Scout, Surgeon, Quartermaster, Engineer, Guard }

    public sealed partial class Hero
    {
        /// <summary>Total hero experience; the level follows it.</summary>
        public long Xp;
    }

    public sealed partial class Party
    {
        /// <summary>Which hero of the party holds each role.</summary>
        public SortedDictionary<PartyRole, string> RoleAssignments = new SortedDictionary<PartyRole, string>();
    }

    /// <summary>Where the player last saw a party, and when.</summary>
    public sealed class Sighting { public string PartyId = ""; public Vec2 Position; public long SeenAtMinute; public bool CurrentlyVisible; public int EstimatedStrength; }

    /// <summary>A party raised on a clan's behalf and tracked by its own record.</summary>
    public sealed partial class MilitaryPartyState { public string Id = "", PartyId = ""; }

    public sealed partial class CampaignState
    {
        public SortedDictionary<string, Sighting> PlayerSightings = new SortedDictionary<string, Sighting>(StringComparer.Ordinal);
        public List<MilitaryPartyState> MilitaryParties = new List<MilitaryPartyState>();
    }

    public static class EquipmentStateExtensions
    {
        /// <summary>The items a hero carries in their slots (the weapon), without empty slots.</summary>
        public static IEnumerable<string> SlotItems(this HeroEquipmentState e)
        {
            return new[] { e?.WeaponId }.Where(id => !string.IsNullOrEmpty(id));
        }
    }
}

namespace TabsBannerlord.Core.Battle
{
    public static class EncounterListExtensions
    {
        /// <summary>The encounter with this id, or null.</summary>
        public static Encounter Get(this List<Encounter> list, string id)
        {
            return string.IsNullOrEmpty(id) ? null : list.FirstOrDefault(e => e != null && e.Id == id);
        }
    }
}

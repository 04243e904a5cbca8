/*
 * Handles what happens to the player's clan when its leader dies: it offers a living grown family
 * member as the new leader and hands over the clan and warband. BeginSuccession records the dead
 * leader and sets either AwaitingHeir or LineEnded, then pauses the game. HeirCandidates ranks the
 * possible heirs, HeirReason checks a pick, and ChooseHeir applies it. If the chosen heir is a
 * prisoner, the player inherits that captivity and the warband scatters through
 * RecoverSeparatedCompanionsBeforeScatter. Otherwise the warband is revived or kept around the
 * heir. All state is read and written through the host Campaign.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign;

internal sealed class SuccessionSystem
{
    private readonly Campaign C;
    internal SuccessionSystem(Campaign host) => C = host;
    private CampaignRules Rules => C.Rules;
    private CampaignState State => C.State;

    /// <summary>
    /// These flags read as false when no Families state exists. DeceasedPlayer looks up an empty id
    /// when nobody is recorded.
    /// </summary>
    public bool AwaitingHeir => State.Families?.AwaitingHeir ?? false;
    public bool LineEnded => State.Families?.LineEnded ?? false;
    public Hero DeceasedPlayer => State.Heroes.Get(State.Families?.DeceasedPlayerId ?? "");

    /// <summary>
    /// DeceasedPlayerId is set before HeirCandidates runs, because the candidate ordering ranks
    /// children and spouse of DeceasedPlayer.
    /// </summary>
    internal void BeginSuccession(Hero deceased)
    {
        FamiliesState families = State.Families;
        families.DeceasedPlayerId = deceased.Id;
        // Captive, waiting and travelling belong to the dead hero, so they are reset: captor links
        // are cleared and the activity follows the warband's place. An active warband also loses
        // its order.
        if (State.Player.Activity == PlayerActivity.Captive || State.Player.Activity == PlayerActivity.Waiting || State.Player.Activity == PlayerActivity.Travelling)
        {
            State.Player.CaptorPartyId = ""; State.Player.CaptorSettlementId = "";
            Party? old = State.PlayerParty;
            State.Player.Activity = old?.State == PartyState.InSettlement ? PlayerActivity.InSettlement : PlayerActivity.Idle;
            if (old != null && old.State == PartyState.Active) C.ClearOrder(old);
        }
        State.Player.WaitUntilMinute = 0;
        // Exactly one of AwaitingHeir or LineEnded is set, which decides the log wording and the
        // pause title.
        bool anyCandidate = HeirCandidates().Count > 0;
        if (anyCandidate) families.AwaitingHeir = true;
        else families.LineEnded = true;
        // An empty DeathCause or "old age" reads " of old age". Any other cause is appended after
        // a space, followed by the hero's age from HeroYears.
        string cause = deceased.Name + " has died" +
            (string.IsNullOrEmpty(deceased.DeathCause) || deceased.DeathCause == "old age" ? " of old age" : " " + deceased.DeathCause) +
            $" at {C.HeroYears(deceased)}. " +
            (anyCandidate ? "Choose who leads your clan now." : "There is nobody left to carry on your line.");
        State.AddLog(LogCategory.Warning, cause, deceased.Id);
        C.Raise(CampaignEventKind.Family, cause, true, deceased.Id);
        C.ForcePause(anyCandidate ? "Choose your heir" : "Your line has ended");
    }

    /// <summary>
    /// Returns an empty list when there is no player clan. Eligible heroes are non-player grown
    /// family of the clan who are active or captive. The list is sorted with free heroes before
    /// captives, then children of the last leader, then the spouse, then others. Within each group
    /// the eldest comes first, and ordinal id breaks ties.
    /// </summary>
    public List<Hero> HeirCandidates()
    {
        Clan? clan = State.PlayerClan;
        Hero? last = DeceasedPlayer ?? State.PlayerHero;
        if (clan == null) return new();
        return State.Heroes.Where(h => h.ClanId == clan.Id && !h.IsPlayer && h.IsFamily && C.IsGrown(h) &&
            (h.State == HeroState.Active || h.State == HeroState.Captive))
            .OrderBy(h => h.State == HeroState.Captive ? 1 : 0)
            .ThenBy(h => last != null && (h.FatherId == last.Id || h.MotherId == last.Id) ? 0 : last != null && last.SpouseId == h.Id ? 1 : 2)
            .ThenByDescending(h => C.HeroAge(h)).ThenBy(h => h.Id, StringComparer.Ordinal).ToList();
    }
    /// <summary>
    /// An empty string means the pick is allowed. A captive may only be chosen once no active
    /// candidate remains.
    /// </summary>
    public string HeirReason(string heroId)
    {
        if (!AwaitingHeir) return "Nobody needs to succeed you.";
        List<Hero> candidates = HeirCandidates();
        Hero? h = candidates.FirstOrDefault(c => c.Id == heroId);
        if (h == null) return "Only grown family in your clan can succeed you.";
        if (h.State == HeroState.Captive && candidates.Any(c => c.State == HeroState.Active))
            return h.Name + " is a prisoner; pick someone free while there's anyone left.";
        return "";
    }
    public CommandResult ChooseHeir(string heroId)
    {
        string reason = HeirReason(heroId);
        if (reason.Length > 0) return CommandResult.Fail(reason);
        FamiliesState families = State.Families;
        Hero h = State.Heroes.Require(heroId);
        Hero? old = DeceasedPlayer ?? State.PlayerHero;
        Clan clan = State.PlayerClan!;
        Party party = State.PlayerParty!;
        // Control passes by flipping IsPlayer off the previous leader and onto the heir, and
        // pointing PlayerHeroId and the clan leader at the heir.
        if (old != null) old.IsPlayer = false;
        C.ClearHeroRoleAssignments(h.Id); C.ClearHeroGovernorAssignments(h.Id);
        h.Occupation = HeroOccupation.Player; h.IsPlayer = true; h.IsFamily = true;
        h.DailyWage = 0; h.HireCost = 0;
        State.PlayerHeroId = h.Id;
        clan.LeaderHeroId = h.Id;
        string surname = State.Families.ClanSurnames.TryGetValue(clan.Id, out var surnameValue) ? surnameValue : "";
        if (string.IsNullOrEmpty(surname)) C.ClanSurname(clan);
        families.AwaitingHeir = false;
        families.DeceasedPlayerId = "";
        // Courtships pursued by the previous leader are dropped.
        families.Courtships.RemoveAll(c => c.SuitorId == old?.Id);
        party.LeaderHeroId = h.Id;
        party.Name = h.Name + "'s Warband";
        string outcome;
        if (h.State == HeroState.Captive)
        {
            Party? captor = State.Parties.Get(h.CaptorPartyId);
            State.Player.Activity = PlayerActivity.Captive;
            State.Player.CaptorPartyId = h.CaptorPartyId;
            State.Player.CaptorSettlementId = h.CaptorSettlementId;
            State.Player.CaptiveSinceMinute = h.CaptiveSinceMinute;
            // The captivity limit depends on the captor's clan: bandit captors use
            // BanditMaxCaptivityDays and all others use LordMaxCaptivityDays.
            State.Player.CaptivityMaxDays = State.Clans.Get(captor?.ClanId ?? "")?.IsBandit == true ? Rules.BanditMaxCaptivityDays : Rules.LordMaxCaptivityDays;
            if (party.State != PartyState.Disbanded && party.State != PartyState.Destroyed)
            {
                // This must run before the rosters are cleared, since it reads the party's hero
                // list and prisoner heroes.
                RecoverSeparatedCompanionsBeforeScatter(party);
                party.Troops.Stacks.Clear(); party.Prisoners.Stacks.Clear(); party.Cargo?.Clear(); party.Equipment?.Clear(); party.Food = 0; party.State = PartyState.Disbanded;
                C.ClearOrder(party);
            }
            outcome = "You are now " + h.Name + ", a prisoner of " + (captor?.Name ?? State.Settlements.Get(h.CaptorSettlementId)?.Name ?? "your captors") + ".";
        }
        else
        {
            Party? oldParty = State.Parties.Get(h.PartyId);
            // The heir's position falls back from their current party, to their settlement, to the
            // player warband's own position.
            Vec2 position = (oldParty?.Position ?? State.Settlements.Get(h.SettlementId)?.Position ?? party.Position);
            Settlement? settlementAtPosition = oldParty != null
                ? (oldParty.State == PartyState.InSettlement ? State.Settlements.Get(oldParty.CurrentSettlementId) : null)
                : State.Settlements.Get(h.SettlementId);
            // Removes the heir from the roster of the party they were travelling with.
            if (oldParty != null && oldParty.Id != party.Id) oldParty.Troops.Heroes.Remove(h.Id);
            h.SettlementId = "";
            if (party.State == PartyState.Disbanded || party.State == PartyState.Destroyed)
            {
                // A disbanded or destroyed warband is revived at the heir's position with morale
                // 40. It is disengaged for DisengageHours converted to minutes.
                party.State = PartyState.Active; party.Position = position; party.CurrentSettlementId = ""; party.EncounterId = ""; party.Morale = 40;
                party.DisengagedUntilMinute = State.Clock.Minute + (long)(Rules.DisengageHours * 60);
                C.ClearOrder(party); State.Player.Activity = PlayerActivity.Idle;
                // The revived warband enters the heir's settlement only if that settlement is not
                // a hideout and CanEnter allows it.
                if (settlementAtPosition != null && settlementAtPosition.Type != SettlementType.Hideout && C.CanEnter(party, settlementAtPosition))
                {
                    party.Position = settlementAtPosition.Position;
                    party.State = PartyState.InSettlement;
                    party.CurrentSettlementId = settlementAtPosition.Id;
                    State.Player.MenuSettlementId = settlementAtPosition.Id;
                    State.Player.Activity = PlayerActivity.InSettlement;
                }
            }
            // The heir always ends up first in the hero roster, whether newly added or moved from
            // elsewhere in the list.
            if (!party.Troops.Heroes.Contains(h.Id))
                party.Troops.Heroes.Insert(0, h.Id);
            else
            {
                party.Troops.Heroes.Remove(h.Id);
                party.Troops.Heroes.Insert(0, h.Id);
            }
            h.PartyId = party.Id;
            outcome = "You are now " + h.Name + ", head of " + clan.Name + ".";
        }
        // Caravans and military parties are reconciled after the leader change.
        C.ReconcileCaravans();
        C.ReconcileMilitaryParties();
        State.AddLog(LogCategory.Warning, outcome, h.Id, clan.Id);
        C.Raise(CampaignEventKind.Family, outcome, false, h.Id);
        State.Touch();
        return CommandResult.Success(outcome);
    }

    /// <summary>
    /// Companions with the warband are sheltered at its position and prisoner heroes are freed.
    /// ToList snapshots both sets, so the loops do not walk collections the calls may change.
    /// </summary>
    internal void RecoverSeparatedCompanionsBeforeScatter(Party party)
    {
        foreach (Hero h in State.Heroes.Where(h => h.Occupation == HeroOccupation.Companion && h.State == HeroState.Active &&
            (h.PartyId == party.Id || party.Troops.Heroes.Contains(h.Id))).ToList())
            C.ShelterCompanion(h, party.Position, "separated when your warband scattered");
        foreach (string id in party.Prisoners.Heroes.ToList())
            OutcomeCommitter.ReleaseHero(C, State.Heroes.Get(id), "freed when their captors scattered");
        party.Prisoners.Heroes.Clear();
        party.RoleAssignments?.Clear();
    }
}

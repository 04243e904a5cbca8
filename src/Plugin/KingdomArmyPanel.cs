using System;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using UnityEngine;
using static TabsBannerlord.Plugin.NameLinksPanel;

namespace TabsBannerlord.Plugin;

/// <summary>
/// The Kingdom Warbands page: calling allied lord parties in while the realm
/// is at war and releasing them again, plus the call's confirmation.
/// </summary>
internal sealed class KingdomArmyPanel(CampaignUi host)
{
    // Views: the host owns the data and the primitive layout.
    private readonly CampaignUi Ui = host;
    private Campaign C => Ui.C;
    private GUIStyle _heading => Ui._heading;
    /// <summary>
    /// This alias is read-only, so every write goes through Ui._kingdomArmyReview instead.
    /// </summary>
    private KingdomArmyCallQuote? _kingdomArmyReview => Ui._kingdomArmyReview;

    /// <summary>Whether the party serves in the player's army on a kingdom call.</summary>
    internal bool HasKingdomArmyCall(Party party)
        => party != null
           && C.State.ClanArmy.Active
           && C.State.ClanArmy.Members.Any(member => member.KingdomCall && member.PartyId == party.Id);

    /// <summary>
    /// Returns true only when a review was open and is now closed, so the caller can tell whether
    /// anything was dismissed.
    /// </summary>
    internal bool DismissKingdomArmyConfirmation()
    {
        if (_kingdomArmyReview == null)
        {
            return false;
        }

        Ui._kingdomArmyReview = null;
        return true;
    }

    internal void DrawKingdomArmy(Rect r)
    {
        var kingdomId = C.State.PlayerClan.KingdomId;
        // Called parties stay listed even when they no longer pass the lord and kingdom filters,
        // so they can still be released. Called parties sort first, and Id breaks ties between
        // equal names so the order stays stable.
        var parties = C.State.Parties
            .Where(party => HasKingdomArmyCall(party)
                            || party.Kind == PartyKind.Lord
                               && party.ClanId != C.State.PlayerClanId
                               && party.State != PartyState.Destroyed
                               && party.State != PartyState.Disbanded
                               && !string.IsNullOrEmpty(kingdomId)
                               && C.State.Clans.Get(party.ClanId)?.KingdomId == kingdomId)
            .OrderByDescending(HasKingdomArmyCall)
            .ThenBy(party => party.Name)
            .ThenBy(party => party.Id)
            .ToList();
        const float row = 158f;
        // Content is at least the view's height, or 270 when the empty message shows, and grows
        // 158 per row. For example, 5 parties give 790.
        var contentHeight = Math.Max(parties.Count == 0 ? 270f : r.height, parties.Count * row);
        var content = new Rect(0, 0, r.width - 24f, contentHeight);
        Ui._kingdomArmyScroll = GUI.BeginScrollView(r, Ui._kingdomArmyScroll, content);
        if (parties.Count == 0)
        {
            Ui.Icon(new Rect(content.width / 2f - 24, 30, 48, 48), UiIcon.Crown, Ui.Muted);
            GUI.Label(new Rect(content.width / 2f - 220, 94, 440, 32), "No kingdom warbands", _heading);
            var empty = string.IsNullOrEmpty(kingdomId)
                ? "Become a vassal or ruler to call allied warbands."
                : "No other lords of your kingdom are out.";
            Ui.IconValue(new Rect(100, 145, content.width - 200, 28), UiIcon.Info, empty,
                empty + " A call needs a war, a willing captain, and influence for the call and every day after.",
                Ui.Muted);
        }
        for (var index = 0; index < parties.Count; index++)
        {
            // Each card is 10 shorter than its row, which leaves a gap between cards.
            DrawKingdomArmyParty(new Rect(0, index * row, content.width, row - 10), parties[index]);
        }
        GUI.EndScrollView();
    }

    internal void DrawKingdomArmyParty(Rect r, Party party)
    {
        var owner = C.State.Clans.Get(party.ClanId);
        var leader = C.State.Heroes.Get(party.LeaderHeroId);
        var called = HasKingdomArmyCall(party);
        var gathered = called && C.ArmyPartyGathered(party);
        // A party counts as in battle if its state says so or it still holds an encounter id.
        var engaged = party.State == PartyState.Engaged || !string.IsNullOrEmpty(party.EncounterId);
        // A quote exists only for uncalled parties. Every later quote! sits behind a !called test,
        // so it is never read when null.
        var quote = called ? null : C.QuoteKingdomArmyCall(party.Id);
        Ui.Surface(r);
        if (called) Ui.Outline(r, Ui.Brass);
        Ui.Icon(new Rect(r.x + 14, r.y + 10, 30, 30), called ? UiIcon.Flag : UiIcon.Party,
            called ? Ui.Brass : Ui.Muted);
        Ui.LabelLink(new Rect(r.x + 58, r.y + 9, 492, 28), new GUIContent(CampaignUi.Trim(party.Name, 38), party.Name),
            _heading, leader?.Name ?? party.Name, HeroLink(leader?.Id));
        Ui.IconValueLink(new Rect(r.x + 566, r.y + 11, r.width - 638, 26), UiIcon.Clan,
            CampaignUi.Trim(owner?.Name ?? "Unavailable clan", 36),
            "Owning clan: " + (owner?.Name ?? "Unavailable") + ". Its clan still owns the warband and pays its wages.",
            Ui.Muted, owner?.Name ?? "", ClanLink(owner?.Id));
        // Focusing the map is enabled only for called parties.
        if (Ui.IconButton(new Rect(r.xMax - 52, r.y + 8, 36, 34), UiIcon.Center, "",
            "Show where this party was last seen.", called && Ui.CanFocusEconomyTarget(party.Id)))
        {
            Ui.FocusEconomyTarget(party.Id);
        }
        Ui.IconValueLink(new Rect(r.x + 16, r.y + 49, 302, 24), UiIcon.Knight,
            CampaignUi.Trim(leader?.Name ?? "Unavailable captain", 23),
            "Captain: " + (leader?.Name ?? "Unavailable") + ". Its soldiers still answer to their own captain.",
            default, leader?.Name ?? "", HeroLink(leader?.Id));
        Ui.IconValue(new Rect(r.x + 332, r.y + 49, 208, 24), UiIcon.Shield,
            party.Troops.TotalHealthy + " / " + party.Troops.TotalWounded,
            "Healthy / wounded soldiers. Heroes are counted separately. Calling a party doesn't give you its troops.");
        Ui.IconValue(new Rect(r.x + 554, r.y + 49, 184, 24), UiIcon.Health, leader == null ? "—" : leader.Health.ToString("P0"),
            "Captain's health. " + (leader?.State.ToString() ?? "Unavailable"));
        var need = C.DailyFoodNeed(party);
        // Days of food are supply divided by daily need. For example, 30 carried and 12 eaten
        // gives "2.5d". A need of zero or less shows a dash and avoids dividing by zero.
        Ui.IconValue(new Rect(r.x + 752, r.y + 49, r.width - 768, 24), UiIcon.Food,
            need <= 0 ? "—" : (C.FoodSupply(party) / need).ToString("0.#") + "d",
            C.FoodSupply(party).ToString("0.#") + " food carried; " + need.ToString("0.#") +
            " eaten a day. Parties close by share food at dawn; those further off don't.");
        // A called party that is no longer a kingdom army party is waiting to leave, not serving.
        var joining = called && !C.IsKingdomArmyParty(party);
        var status = engaged ? "In battle" : joining ? "Awaiting release"
            : called ? C.IsMergedIntoArmy(party) ? "In your army" : gathered ? "With you" : "Gathering"
            : "Available to call";
        var detail = engaged ? "Wait until this party's battle is resolved."
            : called ? gathered ? "Close enough to march with you and share food at dawn." : "On its way to you."
            : quote!.Reason.Length > 0 ? quote.Reason : "This warband can answer a kingdom call.";
        // Outside battle, this replaces the gathering text for a lapsed call.
        if (joining && !engaged) detail = "This call no longer holds. The warband leaves once its battle is over.";
        // This only overrides "Available to call". Called or engaged parties keep their status.
        if (!called && !engaged && !quote!.Ok) status = "Unavailable";
        Ui.IconValue(new Rect(r.x + 16, r.y + 96, 286, 28), engaged ? UiIcon.Battle : called ? gathered ? UiIcon.Army : UiIcon.Move : UiIcon.Flag,
            status, detail, called ? Ui.Brass : Ui.Muted);
        var distance = Ui.ArmyDistanceLabel(party, out var distanceDetail);
        Ui.IconValue(new Rect(r.x + 316, r.y + 96, 222, 28), called ? UiIcon.Initiative : UiIcon.Relations,
            called ? distance : C.ClanRelation(C.State.PlayerClanId, party.ClanId).ToString("+0;-0;0") + " · " + distance,
            called
                ? distanceDetail + "\nServing for " + C.KingdomArmyDaysServed(party.Id)
                  + " days. No fixed term: it stays while you pay and cohesion holds."
                : "Relation with its clan (a call needs at least 0) and how far off it is.\n" + distanceDetail,
            Ui.Muted);
        var guestInfluence = C.KingdomArmyGuestInfluence(party);
        Ui.IconValue(new Rect(r.x + 552, r.y + 96, 242, 28), UiIcon.Diplomacy,
            called ? guestInfluence + " / day" : quote!.InfluenceCost + " + " + quote.DailyInfluence + " / day",
            called
                ? "Daily influence: 2, or 1 per 25 fit men if it's bigger."
                  + " If you can't pay for all of them, they all leave and you pay nothing."
                : "Influence: " + quote!.InfluenceCost + " on calling, then " + quote.DailyInfluence
                  + " at each dawn for as long as it serves (2, or 1 per 25 fit men).",
            Ui.Muted);
        var releaseReason = called ? C.KingdomArmyReleaseReason(party.Id) : quote!.Reason;
        // The button is enabled only when there is no release or call reason. Any reason becomes
        // its tooltip.
        if (Ui.IconButton(new Rect(r.x + 818, r.y + 91, r.width - 834, 38), called ? UiIcon.Back : UiIcon.Flag,
            called ? "Release" : "Review call", releaseReason.Length > 0 ? releaseReason : called
                ? "Send it back to its own business. Influence already paid is gone."
                : "Check the captain, clan, term and cost before calling.", releaseReason.Length == 0,
            !called && releaseReason.Length == 0))
        {
            // Release acts at once, while calling only opens the confirmation with this quote.
            if (called) Ui.CommandFeedback(C.ReleaseKingdomArmyParty(party.Id));
            else Ui._kingdomArmyReview = quote;
        }
    }

    /// <summary>
    /// Every term shown on the confirmation must be unchanged, and a null on either side fails.
    /// Reason is not compared here. It is read from the current quote afterwards.
    /// </summary>
    internal static bool KingdomArmyTermsMatch(KingdomArmyCallQuote expected, KingdomArmyCallQuote? current)
        => expected != null
           && current != null
           && expected.PartyId == current.PartyId
           && expected.OwnerClanId == current.OwnerClanId
           && expected.LeaderHeroId == current.LeaderHeroId
           && expected.KingdomId == current.KingdomId
           && expected.LeaderPartyId == current.LeaderPartyId
           && expected.InfluenceCost == current.InfluenceCost
           && expected.DailyInfluence == current.DailyInfluence
           && expected.ServiceDays == current.ServiceDays;

    internal void DrawKingdomArmyCallConfirmation(Rect r)
    {
        // This is drawn only while a review is open.
        var expected = _kingdomArmyReview!;
        var current = C.QuoteKingdomArmyCall(expected.PartyId);
        // Lookups use the reviewed ids, so the page shows the terms the player chose even if the
        // party has since changed.
        var party = C.State.Parties.Get(expected.PartyId);
        var leader = C.State.Heroes.Get(expected.LeaderHeroId);
        var owner = C.State.Clans.Get(expected.OwnerClanId);
        var targetKingdom = C.State.Kingdoms.Get(expected.KingdomId);
        var title = "Call " + (party?.Name ?? "Unavailable party");
        Ui.Icon(new Rect(r.x + 4, r.y + 3, 28, 28), UiIcon.Flag, Ui.Brass);
        GUI.Label(new Rect(r.x + 46, r.y, r.width - 58, 32), new GUIContent(CampaignUi.Trim(title, 82), title), _heading);
        Ui.RealmConfirmationFact(r, 48, UiIcon.Knight, leader?.Name ?? "Unavailable captain",
            "Exact captain: " + (leader?.Name ?? "Unavailable")
            + ". The captain keeps their party and their command.");
        Ui.RealmConfirmationFact(r, 88, UiIcon.Clan,
            (owner?.Name ?? "Unavailable clan") + " · " + (targetKingdom?.Name ?? "Unavailable kingdom"),
            "This lord party belongs to " + (owner?.Name ?? "its own clan")
            + ". It joins you while your kingdom is at war. Its owner and allegiance stay the same.");
        Ui.RealmConfirmationFact(r, 128, UiIcon.Diplomacy,
            expected.InfluenceCost + " now · " + expected.DailyInfluence + " per dawn",
            "Calling spends " + expected.InfluenceCost
            + " influence now, not refunded if you let it go early. Each dawn after costs "
            + expected.DailyInfluence + " more (2, or 1 per 25 fit men if it's bigger) while it serves."
            + " If you can't pay for all of them, they all"
            + " leave and you pay nothing.");
        Ui.RealmConfirmationFact(r, 168, UiIcon.Clock, "No fixed term · 3 kingdom slots",
            "It stays while you pay and the army holds together (cohesion drops every day away from"
            + " rest; rally it with influence). It leaves when cohesion runs out, the wars end, you"
            + " release it, or something about its allegiance changes. Companion parties have their own free slots.");
        Ui.RealmConfirmationFact(r, 208, UiIcon.Party,
            "Own captain & possessions · shared provisions when gathered",
            "Nothing changes hands: its clan keeps its troops and pays its wages. Once it's with you, it"
            + " shares food at dawn and marches at the army's pace.");
        // A match guarantees current is non-null. Any mismatch, or a fresh reason, shows a warning
        // and disables the call.
        var currentReason = KingdomArmyTermsMatch(expected, current) ? current.Reason : "The party or terms changed. Go back and check again.";
        if (currentReason.Length > 0)
        {
            Ui.RealmConfirmationFact(r, 264, UiIcon.Warning, currentReason, currentReason);
        }
        // Because of else-if, at most one button acts per frame.
        if (Ui.IconButton(new Rect(r.x, r.yMax - 42, 224, 42), UiIcon.Back, "Go back",
            "Back to kingdom warbands without calling. [Escape]"))
        {
            Ui._kingdomArmyReview = null;
        }
        else if (Ui.IconButton(new Rect(r.xMax - 324, r.yMax - 42, 324, 42), UiIcon.Flag, "Call warband",
            currentReason.Length > 0 ? currentReason : "Spend the influence and call it in.", currentReason.Length == 0))
        {
            // The reviewed quote goes with the call, so the command can check it against the terms
            // the player saw.
            var result = C.CallKingdomArmyParty(expected.PartyId, expected);
            Ui.CommandFeedback(result);
            // On failure the review stays open with the feedback. On success it closes and the
            // list scrolls back to the top.
            if (result.Ok)
            {
                Ui._kingdomArmyReview = null;
                Ui._kingdomArmyScroll = Vector2.zero;
            }
        }
    }
}

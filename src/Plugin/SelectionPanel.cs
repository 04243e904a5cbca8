using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;
using static TabsBannerlord.Core.Campaign.EncyclopediaLinks;

namespace TabsBannerlord.Plugin;

/// <summary>
/// The bottom-right panel about what the player has selected: a settlement (or hideout), or a
/// party they know, with the buttons to act on it.
/// </summary>
internal sealed class SelectionPanel
{
    private readonly CampaignUi Ui;

    internal SelectionPanel(CampaignUi host)
    {
        Ui = host;
    }

    private Campaign C => Ui.C;
    private GUIStyle _heading => Ui._heading;
    private string _selected => Ui._selected;
    private List<(string Text, float Until, string MapId)> _toasts => Ui._toasts;

    internal void DrawSidePanel(float w, float h)
    {
        if (string.IsNullOrEmpty(_selected)) return;
        var settlement = C.State.Settlements.Get(_selected);
        var party = C.State.Parties.Get(_selected);
        // A stale selection is cleared and nothing is drawn. This happens when the id matches no
        // settlement, and its party is missing, destroyed, disbanded or unknown to the player.
        if (settlement == null && (party == null
            || party.State == PartyState.Destroyed || party.State == PartyState.Disbanded
            || !C.IsKnownToPlayer(party)))
        {
            Ui._selected = "";
            return;
        }

        var panelRect = Ui.MapSelectionRect;
        Ui.Document(panelRect, PaperKind.Note);
        float left = panelRect.x + 16;
        float bw = panelRect.width - 32, y = panelRect.y + 18;
        Ui.SectionLabel(new Rect(left, y, bw - 72, 18), "Selection");
        string link = SelectionEncyclopediaLink(settlement, party);
        // The button is shown only when there is a page to open. After opening it, return so the
        // rest of the panel isn't drawn this frame.
        if (link.Length > 0
            && Ui.IconButton(new Rect(panelRect.xMax - 84, panelRect.y + 12, 30, 30),
                UiIcon.Book, "", "Open its encyclopedia page (N)", true))
        {
            Ui.OpenEncyclopedia(link);
            return;
        }
        if (Ui.IconButton(new Rect(panelRect.xMax - 48, panelRect.y + 12, 30, 30),
            UiIcon.Close, "", "Clear selection"))
        {
            Ui._selected = "";
            return;
        }
        Ui.Divider(left, panelRect.y + 44, bw);
        y = panelRect.y + 56;

        if (settlement != null) DrawSettlementInfo(settlement, left, y, bw);
        else DrawPartyInfo(party!, left, y, bw);
    }

    /// <summary>
    /// The order is the settlement, then the party's leader if that hero exists, then its clan if
    /// that clan exists. Otherwise the result is empty.
    /// </summary>
    internal string SelectionEncyclopediaLink(Settlement? settlement, Party? party)
    {
        if (settlement != null)
            return For(EncyclopediaCategory.Settlements, settlement.Id);
        if (party == null) return "";
        if (!string.IsNullOrEmpty(party.LeaderHeroId)
            && C.State.Heroes.Contains(party.LeaderHeroId))
            return For(EncyclopediaCategory.Heroes, party.LeaderHeroId);
        if (!C.State.Clans.Contains(party.ClanId)) return "";
        return For(EncyclopediaCategory.Clans, party.ClanId);
    }

    /// <summary>
    /// Toasts expire on unscaled time, so five seconds pass even while game time is paused or sped
    /// up. An empty message adds no toast.
    /// </summary>
    internal void NotifyCommand(CommandResult result)
    {
        if (!string.IsNullOrEmpty(result.Message))
            _toasts.Add((result.Message, Time.unscaledTime + 5f, null));
    }

    internal void SelectionValue(float x, ref float y, float width, UiIcon icon, string value, string tooltip)
    {
        Ui.IconValue(new Rect(x, y, width, 28), icon, value, tooltip);
        // A 28-high row plus a 6 gap.
        y += 34;
    }

    internal static UiIcon SelectionSettlementIcon(SettlementType type) => type switch
    {
        SettlementType.Village => UiIcon.Village,
        SettlementType.Castle => UiIcon.Castle,
        SettlementType.Hideout => UiIcon.Hideout,
        _ => UiIcon.Town,
    };

    internal void SelectionHeading(float x, ref float y, float width, UiIcon icon, string name, string tooltip)
    {
        Ui.Surface(new Rect(x, y + 4, 40, 40)); Ui.Icon(new Rect(x + 6, y + 10, 28, 28), icon, Ui.Brass, tooltip);
        GUI.Label(new Rect(x + 52, y + 2, width - 52, 48), name, _heading);
        Ui.Hint(new Rect(x + 52, y + 2, width - 52, 48), name);
        // This advances past the 40-high icon tile plus its offset and gap.
        y += 58;
    }

    internal float DrawSettlementInfo(Settlement s, float x, float y, float bw)
    {
        var owner = C.State.Clans.Get(s.OwnerClanId);
        var kingdom = owner == null ? null : C.State.Kingdoms.Get(owner.KingdomId);
        var culture = C.Content.Cultures.Get(s.CultureId);
        // A settlement with no owning clan is never hostile.
        bool hostile = owner != null && C.State.AreHostile(C.State.PlayerClan, owner);
        SelectionHeading(x, ref y, bw, SelectionSettlementIcon(s.Type), s.Name, s.Type.ToString());
        bool hideout = s.Type == SettlementType.Hideout;
        // A hideout is checked before hostility, so it always reads as a bandit refuge.
        SelectionValue(x, ref y, bw, hostile || hideout ? UiIcon.Blocked : UiIcon.Diplomacy,
            hideout ? "Bandit refuge" : hostile ? "Hostile" : s.OwnerClanId == C.State.PlayerClanId ? "Your holding" : "Open to visitors",
            hideout ? "Bandits shelter here. Watch for roaming parties nearby." : hostile ? "You cannot enter a hostile settlement." : "You can go in.");
        SelectionValue(x, ref y, bw, UiIcon.Kingdom, kingdom?.Name ?? owner?.Name ?? "Independent",
            "Allegiance: " + (kingdom?.Name ?? owner?.Name ?? "Independent"));
        var player = C.State.PlayerParty;
        bool village = s.Type == SettlementType.Village;
        if (village)
        {
            // A village puts culture and distance on one row: 57% and 41% of the width, with a 2%
            // gap.
            Ui.IconValue(new Rect(x, y, bw * 0.57f, 28), UiIcon.Culture, culture?.Name ?? "Unknown",
                "Settlement culture: " + (culture?.Name ?? "Unknown"));
            Ui.IconValue(new Rect(x + bw * 0.59f, y, bw * 0.41f, 28), UiIcon.Map,
                $"{Vec2.Distance(player.Position, s.Position):0.0} km",
                "As the crow flies. The road may be longer.");
            y += 34;
        }
        else
        {
            SelectionValue(x, ref y, bw, UiIcon.Culture, culture?.Name ?? "Unknown", "Settlement culture");
            SelectionValue(x, ref y, bw, UiIcon.Map, $"{Vec2.Distance(player.Position, s.Position):0.0} km",
                "As the crow flies. The road may be longer.");
        }
        // Only towns are checked for tournaments.
        var tournament = s.Type == SettlementType.Town ? C.TournamentAt(s.Id) : null;
        if (tournament != null)
            SelectionValue(x, ref y, bw, UiIcon.Crown, "Tournament · held " + CampaignUi.Days(tournament.EndMinute - C.State.Clock.Minute),
                "This town is holding a tournament. Prize: " + tournament.Prize.Name + ".\nEnter it at the town's arena.");

        // A hideout draws its own section and returns its y, skipping stats, cards and actions.
        if (hideout) return Ui.DrawHideoutSelection(s, x, y, bw);
        if (!hideout) y = Ui.DrawSelectionStats(s, x, y, bw);
        if (!hideout)
        {
        float cardWidth = (bw - 8) / 2, statY = y;
        // Volunteers are zero when the owner is hostile or a village can't recruit. Otherwise they
        // are the available slots with no relation reason against the player's clan.
        int volunteers = hostile || (village && C.VillageRecruitmentReason(s).Length > 0) ? 0
            : s.Recruits.Count(a => a.Available && C.RecruitSlotRelationReason(s, a, C.State.PlayerClanId).Length == 0);
        if (hostile && (s.Type == SettlementType.Town || s.Type == SettlementType.Castle))
        {
            // When Concealed is true, the defender and food cards show the scouts' report and its
            // note instead of the exact figures.
            bool detected = Ui.ScoutsPanel.Concealed(s);
            string note = detected ? "\n" + Ui.ScoutsPanel.ReportNote(s) : "";
            Ui.IconStatCard(new Rect(x, y, cardWidth, 76), UiIcon.Shield,
                detected ? Ui.ScoutsPanel.ReportDefenders(s) : C.SiegeDefenders(s).ToString(), "Defenders",
                "Fit garrison, militia and defending parties inside." + note);
            Ui.IconStatCard(new Rect(x + cardWidth + 8, y, cardWidth, 76), UiIcon.Food,
                detected ? Ui.ScoutsPanel.ReportFood(s) : C.SettlementFood(s).ToString("0"), "Food stores",
                "Food in the market. In a siege, it's what the defenders live on." + note);
        }
        else if (village && hostile)
        {
            Ui.IconStatCard(new Rect(x, y, cardWidth, 76), UiIcon.Shield,
                C.RaidDefenders(s).ToString(), "Resistance", Ui.RaidStakes(s));
            Ui.IconStatCard(new Rect(x + cardWidth + 8, y, cardWidth, 76), UiIcon.Food,
                C.SettlementFood(s).ToString("0"), "Food stores",
                "Food in the village market. A raid can only take what's here and what you can carry.");
        }
        else
        {
            Ui.IconStatCard(new Rect(x, y, cardWidth, 76), UiIcon.Recruit, volunteers.ToString(), "Volunteers",
                village && C.VillageRecruitmentReason(s).Length > 0 ? C.VillageRecruitmentReason(s)
                    : "Volunteers who'll join you, by relation or because you own the place");
            Ui.IconStatCard(new Rect(x + cardWidth + 8, y, cardWidth, 76), UiIcon.Food,
                C.SettlementFood(s).ToString("0"), "Food",
                $"Food in the market: {C.SettlementFoodBreakdown(s)}. The cheapest costs {C.FoodPrice(s):0} denars a unit.");
        }
        // A 76-high card row plus a 10 gap.
        y += 86;
        if (village)
        {
            // A missing VillageRecovery counts as zero damage, so the summary appears only for a
            // damaged village or one being raided now.
            if ((s.VillageRecovery?.Damage ?? 0) > 0 || C.IsVillageBeingRaided(s))
            {
                Ui.DrawVillageRecoverySummary(new Rect(x, y, bw, 42), s, hostile);
                y += 50;
            }
        }
        // Aid choices are drawn before the raid, siege or travel buttons, so they sit above them.
        if (C.AidOffered(s.Id)) y = DrawAidButtons(s, x, y, bw);
        // A hostile village offers only a raid. A blocking reason disables the button and is shown
        // before the stakes.
        if (village && hostile)
        {
            string raidReason = C.RaidReason(s.Id);
            if (Ui.IconButton(new Rect(x, y, bw, 38), UiIcon.Sword, "Raid village",
                raidReason.Length == 0 ? Ui.RaidStakes(s) : raidReason + "\n" + Ui.RaidStakes(s),
                raidReason.Length == 0, primary: true))
                NotifyCommand(C.RaidVillage(s.Id));
            return y + 50;
        }
        if (hostile)
        {
            if (s.Type == SettlementType.Town || s.Type == SettlementType.Castle)
            {
                var siege = C.SiegeForSettlement(s.Id);
                string siegeReason = C.SiegeReason(s.Id);
                // The label changes to "Under siege" when a siege exists here, and the button
                // stays disabled while SiegeReason is non-empty.
                if (Ui.IconButton(new Rect(x, y, bw, 38), UiIcon.Siege, siege == null ? "Besiege" : "Under siege",
                    siegeReason.Length > 0 ? siegeReason + "\n" + Ui.SiegeStakes(s) : Ui.SiegeStakes(s),
                    siegeReason.Length == 0, primary: true))
                    NotifyCommand(C.BesiegeSettlement(s.Id));
                return y + 50;
            }
        }
        bool atSettlement = player.CurrentSettlementId == s.Id;
        // Breaking in is offered only when the owner isn't hostile, the player is outside, the
        // place is besieged against them, and they are within JoinBattleRadius.
        if (!hostile && !atSettlement && C.BesiegedAgainst(player, s)
            && Vec2.Distance(player.Position, s.Position) <= C.Rules.JoinBattleRadius)
        {
            string breakReason = C.BreakInReason(s.Id);
            if (Ui.IconButton(new Rect(x, y, bw, 38), UiIcon.Sword, "Break in",
                breakReason.Length > 0 ? breakReason : "Fight through the besiegers' pickets and into " + s.Name + ".",
                breakReason.Length == 0, primary: true))
                NotifyCommand(C.BreakIntoSettlement(s.Id));
            return y + 50;
        }
        // Hostile villages, towns and castles, and all hideouts, have returned above, so the
        // hostile label here covers any other settlement type.
        if (Ui.IconButton(new Rect(x, y, bw, 38),
            hostile ? UiIcon.Blocked : atSettlement ? SelectionSettlementIcon(s.Type) : UiIcon.Map,
            hostile ? "Hostile territory" : atSettlement ? "Enter settlement" : "Travel here",
            hostile ? "Closed to you while its owner is hostile." : atSettlement ? "Open " + s.Name : "Travel to " + s.Name
                + (C.BesiegedAgainst(player, s) ? ". It's under siege: you'll have to break in." : ""),
            !hostile, primary: true))
        {
            // When the player is already inside, clearing the dismissed flag reopens the
            // settlement view instead of sending a travel command.
            if (atSettlement) Ui._settlementDismissed = false;
            else NotifyCommand(C.GoToSettlement(s.Id));
        }
        // The guard button sits 44 below the main button's top. It is 34 high plus a gap, so the
        // method returns y + 90.
        var idleGuard = Ui.NearestGuards(s.Position, GarrisonPartyOrder.Guard, s.Id);
        if (idleGuard.Party != null)
        {
            if (Ui.IconButton(new Rect(x, y + 44, bw, 34), UiIcon.Shield,
                "Guard with guards", "Send " + idleGuard.Party.Name
                    + " (the nearest guards free to go) to guard " + s.Name + " against raiders, besiegers, outlaws and enemies."))
                NotifyCommand(C.SetGarrisonPartyOrder(idleGuard.Garrison.Id, GarrisonPartyOrder.Guard, s.Id));
            return y + 90;
        }
        }
        // A 38-high button plus a 12 gap.
        return y + 50;
    }

    /// <summary>
    /// The two sides of a siege or a raid at this settlement, offered to the player. During a
    /// siege the side already taken is shown first.
    /// </summary>
    private float DrawAidButtons(Settlement s, float x, float y, float bw)
    {
        var situation = C.AidSituationAt(s.Id);
        // With no situation, nothing is drawn and y comes back unchanged.
        if (situation == null) return y;
        // The side already taken is reported only during a siege; for a raid, side is null and
        // this row is skipped.
        if ((situation.IsSiege ? C.AidingSiege(s.Id) : null) is { } side)
        {
            SelectionValue(x, ref y, bw, side == AidSide.Attackers ? UiIcon.Weapons : UiIcon.Diplomacy,
                side == AidSide.Attackers ? "You're with the besiegers" : "You stand with the defenders",
                side == AidSide.Attackers
                    ? "Stay within reach of " + s.Name + ": when " + situation.Attacker.Name
                        + " storms the walls, you fight beside them."
                    : "When " + s.Name + "'s walls are stormed, you fight for it. Break in if you're still outside.");
        }
        var text = new GUIContent((situation.IsSiege
            ? situation.AttackerName + " besieges "
            : situation.AttackerName + " is raiding ") + s.Name + ". Take a side?");
        // The question grows with wrapped text but is never shorter than 20.
        float height = Mathf.Max(20, Ui._small.CalcHeight(text, bw));
        GUI.Label(new Rect(x, y, bw, height), text, Ui._small);
        y += height + 2;
        float half = (bw - 8) / 2;
        var labels = situation.IsSiege
            ? new[] { "Aid the defenders", "Aid the besiegers" }
            : new[] { "Aid the village", "Aid the raiders" };
        for (int i = 0; i < 2; i++)
        {
            // Index 0 is the defenders and index 1 the attackers, matching the order of labels
            // above.
            var option = i == 0 ? AidSide.Defenders : AidSide.Attackers;
            string blocked = C.AidReason(s.Id, option);
            string stakes = (blocked.Length > 0 ? blocked + "\n" : "") + C.AidDescription(s.Id, option);
            // The attackers' button always carries the Blocked icon, and each button is disabled
            // while its reason is non-empty.
            if (Ui.IconButton(new Rect(x + i * (half + 8), y, half, 36),
                option == AidSide.Attackers ? UiIcon.Blocked : UiIcon.Diplomacy, labels[i], stakes, blocked.Length == 0))
                NotifyCommand(C.TakeAidSide(s.Id, option));
        }
        return y + 46;
    }

    internal float DrawPartyInfo(Party p, float x, float y, float bw)
    {
        var owner = C.State.Clans.Get(p.ClanId);
        // seen stays null for a party never sighted. The estimate then shows "~0", and the
        // last-seen row is skipped.
        C.State.PlayerSightings.TryGetValue(p.Id, out var seen);
        bool ours = p.Id == C.State.PlayerPartyId;
        bool caravan = C.IsPlayerCaravan(p);
        bool military = C.IsPlayerMilitaryParty(p);
        var garrison = C.IsPlayerGarrisonParty(p) ? C.GarrisonPartyFor(p) : null;
        // Parties belonging to the player show exact figures; all others show the sighting
        // estimate.
        bool inEyes = ours || caravan || military || garrison != null;
        // The player's own party is never counted as hostile.
        bool hostile = !ours && C.State.AreHostile(C.State.PlayerParty, p);
        SelectionHeading(x, ref y, bw, hostile ? UiIcon.Blocked : UiIcon.Party, p.Name, "Campaign party");
        SelectionValue(x, ref y, bw,
            ours ? UiIcon.Culture : caravan ? UiIcon.Trade : hostile ? UiIcon.Blocked : UiIcon.Diplomacy,
            ours ? "Your warband" : caravan ? "Your caravan" : military ? "Your clan party"
                : garrison != null ? "Your garrison's soldiers" : hostile ? "Hostile party" : "Non-hostile party",
            "Relationship to your warband");
        SelectionValue(x, ref y, bw, UiIcon.Kingdom, owner?.Name ?? "Unaffiliated", "Party clan");
        if (C.IsMerchantCaravan(p))
            SelectionValue(x, ref y, bw, UiIcon.Trade,
                "Merchants of " + (C.State.Settlements.Get(p.MerchantTownId)?.Name ?? "a town"),
                "A merchant caravan, trading between towns under the colours of whoever holds its home.");
        string intel = inEyes ? "Known" : (seen != null && seen.CurrentlyVisible ? "In sight" : "Last seen");
        float cardWidth = (bw - 8) / 2;
        Ui.IconStatCard(new Rect(x, y, cardWidth, 76), UiIcon.Party,
            inEyes ? C.PartyCombatants(p).ToString() : $"~{seen?.EstimatedStrength ?? 0}", "Fighters",
            inEyes ? "Healthy troops and heroes who can fight" : "Scouting estimate. Actual strength may differ.");
        Ui.IconStatCard(new Rect(x + cardWidth + 8, y, cardWidth, 76), UiIcon.Scout, intel, "Scouting",
            inEyes ? "Exact knowledge of your own party"
                : "Only an estimate, even in plain sight.");
        y += 86;
        if (!inEyes && seen is { CurrentlyVisible: false })
            SelectionValue(x, ref y, bw, UiIcon.Clock, C.FormatTime(seen.SeenAtMinute), "Last seen here. It may have moved.");
        // Each branch draws its button inside the condition, so an unclicked button falls through
        // to test the next branch.
        if (ours && Ui.IconButton(new Rect(x, y, bw, 38), UiIcon.Party, "Manage party",
            "Open troops and prisoners (P)", primary: true))
            Ui._partyOpen = true;
        else if (caravan && Ui.IconButton(new Rect(x, y, bw, 38), UiIcon.Trade, "Manage caravan",
            "Open caravan finances and recall controls", primary: true))
            Ui.OpenEconomy(4);
        else if (military && Ui.IconButton(new Rect(x, y, bw, 38), UiIcon.Shield, "Manage clan party",
            "Open military party orders and local reunion", primary: true))
            Ui.OpenMilitaryParties();
        else if (garrison != null)
        {
            SelectionValue(x, ref y, bw, UiIcon.Castle, CampaignUi.CapitalFirst(C.DescribeGarrisonParty(garrison)),
                "Their orders. Select a village, castle or town of your realm to have guards guard it, "
                    + "or a party of your clan to have them escort it.");
            Ui.DrawGarrisonPartyOrders(new Rect(x, y, bw, 36), garrison);
            return y + 46;
        }
        else if (!inEyes && Ui.IconButton(new Rect(x, y, bw, 38), hostile ? UiIcon.Blocked : UiIcon.Map,
            hostile ? "Intercept" : "Travel to sighting",
            hostile ? "Intercept " + p.Name : "Travel to this party's last known position", primary: true))
            NotifyCommand(hostile ? C.EngageParty(p.Id) : C.MoveTo(Ui.PartyDisplayPosition(p)));
        y += 50;
        // Escort guards are offered only for the player clan's other live parties, not for the
        // warband itself.
        if (!ours && p.ClanId == C.State.PlayerClanId && p.State != PartyState.Destroyed
            && (garrison == null || garrison.Role != default(GarrisonPartyRole)))
        {
            var idleGuard = Ui.NearestGuards(p.Position, GarrisonPartyOrder.Escort, p.Id);
            if (idleGuard.Party != null)
            {
                // This is drawn 4 above y to sit close under the button above. The button is 34
                // high, so y advances 40.
                if (Ui.IconButton(new Rect(x, y - 4, bw, 34), UiIcon.Shield,
                    "Escort with guards", "Send " + idleGuard.Party.Name
                        + " (the nearest guards free to go) to escort " + p.Name + "."))
                    NotifyCommand(C.SetGarrisonPartyOrder(idleGuard.Garrison.Id, GarrisonPartyOrder.Escort, p.Id));
                y += 40;
            }
        }
        return y;
    }
}

/// <summary>
/// Meeting an AI lord's party on the road: the window onto who this is and who you can talk to.
/// </summary>
internal sealed class MeetingPanel(CampaignUi host)
{
    private readonly CampaignUi Ui = host;
    private Campaign C => Ui.C;
    /// <summary>
    /// The meeting is open only while a campaign exists and a met party id is set.
    /// </summary>
    internal bool MeetingOpen => C != null && Ui._meetingPartyId.Length > 0;

    /// <summary>
    /// Drops a meeting whose party is gone, and opens the meeting once the player's party,
    /// following the party it set out to meet, can meet it.
    /// </summary>
    internal void UpdateMeeting()
    {
        // Without a campaign, both the pending and the open meeting are dropped.
        if (C == null) { Ui._meetPartyId = Ui._meetingPartyId = ""; return; }
        if (Ui._meetingPartyId.Length > 0)
        {
            var met = C.State.Parties.Get(Ui._meetingPartyId);
            // The open meeting closes as soon as its party is missing or no longer Active.
            if (met == null || met.State != PartyState.Active) Ui._meetingPartyId = "";
        }
        if (Ui._meetPartyId.Length == 0) return;
        var party = C.State.PlayerParty;
        // A pending meeting lasts only while the player's party is still following that same
        // party, so any other order given meanwhile cancels it.
        if (party == null || party.Order.Kind != OrderKind.Follow || party.Order.TargetId != Ui._meetPartyId)
        {
            Ui._meetPartyId = "";
            return;
        }
        // While a reason still blocks the meeting, keep it pending and test again on the next
        // update.
        if (C.MeetPartyReason(Ui._meetPartyId).Length > 0) return;
        // Halt the player's party before the meeting opens, and clear the pending id so the
        // meeting opens only once.
        C.Stop();
        Ui._meetingPartyId = Ui._meetPartyId;
        Ui._meetPartyId = "";
    }

    internal void CloseMeeting() => Ui._meetingPartyId = "";

    private string Doing(Party p)
    {
        var order = p.Order;
        // Go-to and follow orders whose target no longer exists fall through to the generic line.
        if (order.Kind == OrderKind.GoToSettlement
            && C.State.Settlements.Get(order.TargetId) is { } to)
            return "Heading for " + to.Name;
        if (order.Kind == OrderKind.Patrol) return "On patrol";
        if (order.Kind == OrderKind.Follow
            && C.State.Parties.Get(order.TargetId) is { } chased)
            return "Riding with " + chased.Name;
        if (order.Kind == OrderKind.Raid) return "Out raiding";
        return order.Kind == OrderKind.None ? "Stopped on the road" : "On the move";
    }

    internal void DrawMeeting(float w, float h)
    {
        var party = C.State.Parties.Get(Ui._meetingPartyId);
        if (party == null) { CloseMeeting(); return; }
        var owner = C.State.Clans.Get(party.ClanId);
        bool ours = party.ClanId == C.State.PlayerClanId;
        // Villager parties get the caravan wording and icon too.
        bool caravan = party.Kind == PartyKind.Caravan || party.Kind == PartyKind.Villager;
        // Only active heroes riding in the party are offered for talk.
        var leading = party.Troops.Heroes.Select(id => C.State.Heroes.Get(id))
            .Where(x => x != null && x.State == HeroState.Active).ToList();
        var lead = C.State.Heroes.Get(party.LeaderHeroId);
        // Remove fails when the leader is absent or inactive, so the leader goes to the front only
        // if it is already in the list of active heroes.
        if (lead != null && leading.Remove(lead)) leading.Insert(0, lead);
        Ui.Dim(w, h);
        // The window grows by 46 for each hero button. For example, two heroes give 300 + 92 =
        // 392.
        var rect = Ui.Center(w, h, 560, 300 + 46 * leading.Count);
        Ui.Document(rect, PaperKind.Missive);
        Ui.DocTitle(new Rect(rect.x + 74, rect.y + 20, rect.width - 134, 36),
            CampaignUi.Trim(party.Name, 38), caravan ? UiIcon.Trade : UiIcon.Diplomacy, party.Name, 52);
        if (Ui.IconButton(new Rect(rect.xMax - 50, rect.y + 17, 32, 32), UiIcon.Close, "", "Ride on. [Escape]"))
        { CloseMeeting(); return; }
        float y = rect.y + 72;
        Ui.IconValue(new Rect(rect.x + 24, y, 250, 28), UiIcon.Kingdom,
            CampaignUi.Trim(owner?.Name ?? "Unaffiliated", 24), owner?.Name ?? "Unaffiliated");
        // Exact count for the player clan's parties, an eye estimate for others.
        Ui.IconValue(new Rect(rect.x + 290, y, 246, 28), UiIcon.Party,
            (ours ? "" : "~") + (ours ? C.PartyCombatants(party) : Campaign.EstimateCount(C.PartyCombatants(party))) + " fighters",
            ours ? "Healthy troops and heroes who can fight." : "What you can count by eye.");
        y += 38;
        Ui.IconValue(new Rect(rect.x + 24, y, rect.width - 48, 28),
            UiIcon.Map, Doing(party), "Where they seem to be going.", color: Ui.Muted);
        y += 46;
        if (leading.Count == 0)
        {
            Ui.IconValue(new Rect(rect.x + 24, y, rect.width - 48, 28),
                UiIcon.Info, caravan ? "Nobody here speaks for them. They wave you past." : "Nobody of note rides with them.", null, color: Ui.Muted);
            y += 46;
        }
        foreach (var hero in leading)
        {
            var blocked = C.TalkReason(hero.Id);
            if (Ui.IconButton(new Rect(rect.x + 24, y, rect.width - 48, 38), UiIcon.Hero,
                "Talk to " + hero.Name, blocked.Length > 0 ? blocked : "Speak with " + hero.Name + ".",
                blocked.Length == 0, primary: hero == lead))
            {
                // Close first, then return, so the meeting isn't drawn again over the conversation
                // this frame.
                CloseMeeting();
                Ui.OpenConversation(hero.Id);
                return;
            }
            y += 46;
        }
        // The divider and the Ride on button are anchored to the bottom, below however many hero
        // buttons there are.
        Ui.Divider(rect.x + 24, rect.yMax - 78, rect.width - 48);
        if (Ui.IconButton(new Rect(rect.x + 24, rect.yMax - 60, 184, 38), UiIcon.Back, "Ride on", "Leave them be. [Escape]"))
            CloseMeeting();
    }
}

/// <summary>The time-skip switch for physics transform syncing, a static state toggle.</summary>
internal static class FastPhysics
{
    /// <summary>
    /// This holds the game's setting as it was at the last switch-on, and is read only when
    /// switching off.
    /// </summary>
    private static bool _saved;
    public static bool On { get; private set; }

    // While on, Physics no longer syncs transforms automatically. Turning it on syncs once and
    // remembers the game's setting; turning it off restores that setting.
    public static void Update(bool wanted)
    {
        if (wanted == On)
        {
            // Something may have turned the global flag back on meanwhile; keep it off while on.
            if (On && Physics.autoSyncTransforms) Physics.autoSyncTransforms = false;
            return;
        }
        if (wanted)
        {
            _saved = Physics.autoSyncTransforms;
            Physics.SyncTransforms(); // settle any movement announced since the last sync
            Physics.autoSyncTransforms = false;
            On = true;
        }
        else
        {
            // This restores the value saved when switching on, so any change made to the flag
            // while on is dropped.
            Physics.autoSyncTransforms = _saved;
            On = false;
        }
    }
}

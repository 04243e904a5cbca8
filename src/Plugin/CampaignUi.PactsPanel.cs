/*
 * Draws the diplomacy and army screens for a CampaignUi host, which owns every piece of state the
 * panel reads or writes. PactsPanel keeps nothing itself: it reads the peace target, the ally
 * being called, the chosen enemy and payment, and the army view through pass-through getters, and
 * writes the player's picks straight back to the host's fields, so they persist between IMGUI
 * frames. Each action asks the Campaign for a reason or quote first, enables its button only when
 * that answer allows it, runs the command on click and passes the result to CommandFeedback.
 * Clearing the host's peace target or ally ends the negotiation or call screen.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Campaign; using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;
using UnityEngine;
using GUI = UnityEngine.GUI;

namespace TabsBannerlord.Plugin;

/// <summary>
/// The pacts panel drawn for <see cref="CampaignUi"/>: bindings, accessors and shared drawing that
/// the whole pacts panel leans on.
/// </summary>
internal sealed class PactsPanel
{
    /// <summary>
    /// The owning CampaignUi, which supplies the campaign, the styles, the drawing helpers and all
    /// mutable panel state.
    /// </summary>
    private readonly CampaignUi Ui;

    internal PactsPanel(CampaignUi host) => Ui = host;

    /// <summary>
    /// These getters are read-only views of the host's fields, so every write below goes through Ui
    /// directly.
    /// </summary>
    private Campaign C => Ui.C;
    private string _callAlly => Ui._callAlly;
    private string _callEnemy => Ui._callEnemy;
    private long _callPayment => Ui._callPayment;
    private GUIStyle? _centeredHeading => Ui._centeredHeading;
    private GUIStyle? _centeredSmall => Ui._centeredSmall;
    private GUIStyle _heading => Ui._heading;
    private GUIStyle _muted => Ui._muted;
    private string _peaceTarget => Ui._peaceTarget;
    private bool _realmArmiesView => Ui._realmArmiesView;
    private GUIStyle _small => Ui._small;

    /// <summary>
    /// Built once from _heading with centred alignment and cached on the host, so later frames
    /// reuse the same style.
    /// </summary>
    internal GUIStyle CenteredHeading => Ui._centeredHeading ??= new GUIStyle(_heading) { alignment = TextAnchor.MiddleCenter };

    internal GUIStyle CenteredSmall => Ui._centeredSmall ??= new GUIStyle(_small) { alignment = TextAnchor.MiddleCenter };

    /// <summary>The whole column an army marker covers, headed by the army's marshal, named one by one.</summary>
    internal string ArmyMarkerDetail(Party p)
    {
        // When the player's own party is merged into an army, the column is headed by that army's
        // head instead of the player's party; otherwise p itself counts as the head.
        var head = C.State.PlayerParty == p && C.IsMergedIntoArmy(p) ? C.ArmyHead(p)! : p;
        // The head comes first, then its merged members. Null entries are dropped, and each party
        // is named by its leader hero or, failing that, its own name, with its combatant count. An
        // example result is "Parties: X (120), Y (45)".
        var members = new[] { head }.Concat(C.MergedMembers(head)).Where(x => x != null)
                                    .Select(x => (C.State.Heroes.Get(x.LeaderHeroId)?.Name ?? x.Name)
                                                 + " (" + C.PartyCombatants(x) + ")");
        return "Parties: " + string.Join(", ", members);
    }

    /// <summary>
    /// Returns a short distance-and-travel-time label and puts a longer explanation in tip.
    /// </summary>
    internal string ArmyDistanceLabel(Party? party, out string tip)
    {
        var player = C.State.PlayerParty;
        tip = "";
        // With either party missing, the label is a dash and tip stays empty.
        if (party is null || player is null) return "—";
        // A party merged into an army that the player heads moves with the player, so no distance
        // is worked out.
        if (C.IsMergedIntoArmy(party) && C.ArmyHead(party)?.Id == player.Id)
        {
            tip = "Merged into your army: it marches with you.";
            return "With you";
        }
        var d = Vec2.Distance(party.Position, player.Position);
        // Speed is floored at 0.1 so that a stopped party cannot cause a division by zero.
        var speed = Math.Max(0.1, C.ComputeSpeed(party).Speed);
        var h = d / speed;
        // Hours under 1 read "<1 h", under 48 they are rounded up in hours, and beyond that they
        // are rounded up in days. For example, 30 km at 4 km/h gives 7.5 h and "~8 h"; 60 h gives
        // ceil(2.5) and "~3 days".
        var time = h < 1 ? "<1 h" : h < 48 ? "~" + Math.Ceiling(h).ToString("0") + " h" : "~" + Math.Ceiling(h / 24).ToString("0") + " days";
        // TrimStart drops the leading tilde so that the tooltip reads "about 8 h" rather than
        // "about ~8 h".
        tip = d.ToString("0.0") + " km from your warband; at its " + speed.ToString("0.0") + " km/h about "
            + time.TrimStart('~') + " to reach you (more if it must go round or stop on the way).";
        // Below 0.05 km the label is just "Here". Distances under 10 km keep one decimal, such as
        // "3.2 km", and longer ones are whole kilometres.
        return d < 0.05 ? "Here" : d.ToString(d < 10 ? "0.0" : "0") + " km · " + time;
    }

    /// <summary>
    /// The bands are: 0.35 and up is winning; 0.10 up to 0.35 is ahead; strictly between −0.10 and
    /// 0.10 is even; above −0.35 up to −0.10 is behind; and the rest is losing. So exactly 0.10
    /// reads "ahead" and exactly −0.10 reads "behind".
    /// </summary>
    internal static string WarBalanceLabel(double advantage) => advantage switch
    {
        >= 0.35 => "winning",
        >= 0.10 => "ahead",
        > -0.10 => "even",
        > -0.35 => "behind",
        _ => "losing"
    };

    /// <summary>
    /// Kingdom names win over clan names; an id that matches neither is returned as it stands.
    /// </summary>
    internal string FactionName(string? id) => C.State.Kingdoms.Get(id)?.Name ?? C.State.Clans.Get(id)?.Name ?? id;

    /// <summary>
    /// With other empty, this lists every agreement of faction and names each counterpart. With
    /// other given, it keeps only agreements that involve other and leaves out the name, since the
    /// caller already shows it.
    /// </summary>
    internal string PactSummary(string faction, string other = "")
    {
        var lines = C.AgreementsOf(faction).Where(x => other.Length == 0 || x.A == other || x.B == other).Select(x =>
        {
            var with = x.A == faction ? x.B : x.A;
            // The days left are clamped at 0, so an agreement past its end day shows "0d" and
            // never a negative number.
            var d = Math.Max(0L, x.EndsDay - C.State.Clock.Day);
            var who = other.Length == 0 ? " with " + FactionName(with) : "";
            switch (x.Kind)
            {
                case AgreementKind.Alliance: return "Allies" + who + " · " + d + "d";
                case AgreementKind.TradeAgreement: return "Trade" + who + " · " + d + "d";
                // Any kind other than alliance or trade is shown as a payment agreement, with the
                // direction taken from PayerFactionId. For example, 50 a day paid by faction with
                // no other given reads "You pay 50/day to X · 12d".
                default:
                    var pays = x.PayerFactionId == faction;
                    return (pays ? "You pay " : "They pay ") + x.DailyAmount + "/day"
                        + (other.Length == 0 ? (pays ? " to " : " from ") + FactionName(with) : "") + " · " + d + "d";
            }
        });
        // Entries are joined with a spaced dot; with no agreements the result is an empty string.
        return string.Join("  ·  ", lines);
    }

    /// <summary>A call to your war, waiting on your answer.</summary>
    internal void DrawPendingCall(Rect r, CallToWarRequest call)
    {
        // The raised surface and Rubric outline mark this as a request awaiting an answer.
        Ui.Surface(r, true);
        Ui.Outline(r, Ui.Rubric, 1f);
        var text = FactionName(call.CallerFactionId) + " calls you to war against " + FactionName(call.EnemyFactionId)
                   + (call.Payment > 0 ? " · offers " + call.Payment.ToString("N0") : "")
                   + " · " + Math.Max(0L, call.ExpiresDay - C.State.Clock.Day) + "d to answer";
        // The width leaves about 420 px on the right for the two answer buttons; the short label
        // is trimmed to 70 characters and the full text goes to the tooltip.
        Ui.IconValue(new Rect(r.x + 14, r.y + 12, r.width - 420, 28), UiIcon.Flag, CampaignUi.Trim(text, 70),
                     text + "\nAccepting declares war on them at once and takes the payment. Refusing (or letting it lapse) cools your ally's friendship.");
        // Both buttons are right-aligned: Refuse sits 14 px from the edge, and Join sits 8 px to
        // its left.
        const float actionWidth = 190, skipWidth = 184, actionGap = 8;
        // Each answer is checked on its own. An empty reason enables the button, and a non-empty
        // one disables it and becomes its tooltip.
        var joinReason = C.AnswerCallToWarReason(call.Id, true);
        if (Ui.IconButton(new Rect(r.xMax - actionWidth - actionGap - skipWidth - 14, r.y + 8, actionWidth, 36),
                UiIcon.Sword, "Join the war", joinReason.Length > 0 ? joinReason : "Declare war on " + FactionName(call.EnemyFactionId) + ".",
                joinReason.Length == 0)) Ui.CommandFeedback(C.AnswerCallToWar(call.Id, true));
        var skipReason = C.AnswerCallToWarReason(call.Id, false);
        if (Ui.IconButton(new Rect(r.xMax - skipWidth - 14, r.y + 8, skipWidth, 36), UiIcon.Close, "Refuse",
                skipReason.Length > 0 ? skipReason : "Stay out of it. " + FactionName(call.CallerFactionId) + " will think less of you.",
                skipReason.Length == 0)) Ui.CommandFeedback(C.AnswerCallToWar(call.Id, false));
    }

    internal void DrawPeaceNegotiation(Rect r)
    {
        // The host's peace target holds the enemy faction id for as long as this screen is open.
        var enemy = _peaceTarget;
        var faction = C.State.FactionOf(C.State.PlayerClan);
        Ui.Icon(new Rect(r.x + 4, r.y + 3, 28, 28), UiIcon.Diplomacy, Ui.Brass);
        GUI.Label(new Rect(r.x + 46, r.y, r.width - 58, 34), "Peace with " + FactionName(enemy), _heading);

        // How the war is going, the same read the AI itself keeps on each side (0 level, + for you).
        var balance = C.WarAdvantage(faction, enemy);
        Ui.IconValue(new Rect(r.x + 4, r.y + 40, r.width - 8, 28), UiIcon.Sword,
                     "The war stands " + WarBalanceLabel(balance) + " for you (" + balance.ToString("+0.00;-0.00;0") + ")",
                     "From −1 (losing badly) to +1 (winning): the strength of each side's warbands and garrisons, and the forts each has taken from the other in this war. The longer the war and the more fronts they fight on, the readier they are for peace.", Ui.Muted);

        const float cardGap = 62, cardRowWidth = 790, btnWidth = 206;
        var offers = C.PeaceOffers(enemy);
        // Labels are picked by position, not by o.Kind, so this assumes PeaceOffers returns at
        // most three offers in white peace, pay, demand order.
        var labels = new[] { "White peace", "Pay tribute", "Demand tribute" };
        for (var i = 0; i < offers.Count; i++)
        {
            var o = offers[i];
            // Cards are stacked 62 px apart starting 80 px below the top; the buy-peace card takes
            // the next slot after the last offer.
            float y = r.y + 80 + i * cardGap;
            Ui.Surface(new Rect(r.x, y, r.width - 8, 54));
            // The terms text follows o.Kind, and any kind other than white peace or paying tribute
            // reads as tribute demanded. The total is the daily amount times the days: 40 × 30
            // shows "1,200 in all".
            var terms = o.Kind == PeaceTermKind.WhitePeace ? "End the war as it stands; a " + 7 + "-day truce."
                      : o.Kind == PeaceTermKind.PayTribute ? "You pay " + o.DailyTribute + " denars a day for " + o.Days + " days (" + (o.DailyTribute * o.Days).ToString("N0") + " in all)."
                      : "They pay you " + o.DailyTribute + " denars a day for " + o.Days + " days (" + (o.DailyTribute * o.Days).ToString("N0") + " in all).";
            GUI.Label(new Rect(r.x + 14, y + 4, 300, 24), labels[i], _heading);
            GUI.Label(new Rect(r.x + 14, y + 28, 520, 22), terms, _small);
            // The icon is Warning when the offer cannot be made, Check when it would be accepted
            // and Close when it would be refused. Refusals draw their detail in the muted colour.
            Ui.IconValue(new Rect(r.x + 560, y + 13, r.width - cardRowWidth, 28),
                         o.Ok ? o.Accepted ? UiIcon.Check : UiIcon.Close : UiIcon.Warning,
                         CampaignUi.Trim(o.Ok ? o.Accepted ? "They would accept" : "They would refuse" : o.Reason, 40), o.Ok ? o.Why : o.Reason,
                         detailColor: o.Accepted ? (Color?)null : Ui.Muted);
            var kind = o.Kind;
            // Propose is enabled only when the offer can be made and would be accepted; otherwise
            // its tooltip gives the reason or the refusal.
            if (Ui.IconButton(new Rect(r.xMax - 222, y + 9, btnWidth, 36), UiIcon.Diplomacy, "Propose",
                    !o.Ok ? o.Reason : o.Accepted ? "Make peace on these terms now." : "They would refuse: " + o.Why, o.Ok && o.Accepted))
            {
                var result = C.NegotiatePeace(enemy, kind);
                Ui.CommandFeedback(result);
                // Success clears the peace target and closes the screen; a failure leaves it open
                // so another term can be tried.
                if (result.Ok) Ui._peaceTarget = "";
            }
        }
        var buy = C.QuoteKingdomPeace(enemy);
        float buyY = r.y + 80 + offers.Count * cardGap;
        Ui.Surface(new Rect(r.x, buyY, r.width - 8, 54));
        GUI.Label(new Rect(r.x + 14, buyY + 4, 300, 24), "Buy peace now", _heading);
        GUI.Label(new Rect(r.x + 14, buyY + 28, 520, 22), "Pay " + buy.Total.ToString("N0") + " denars at once to their ruler; a truce. Always accepted.", _small);
        // Review pays nothing here. It closes this screen and hands the enemy to the host's Peace
        // realm action, which carries out the payment step.
        if (Ui.IconButton(new Rect(r.xMax - 222, buyY + 9, btnWidth, 36), UiIcon.Gold, "Review", buy.Ok ? "Review the payment and truce." : buy.Reason, buy.Ok))
        {
            Ui._peaceTarget = "";
            Ui.BeginRealmAction(CampaignUi.RealmAction.Peace, enemy);
        }
        // Going back only clears the peace target; no offer is made.
        if (Ui.IconButton(new Rect(r.x, r.yMax - 42, 224, 42), UiIcon.Back, "Go back", "Back to the realms. [Escape]")) Ui._peaceTarget = "";
    }

    internal void DrawCallToWar(Rect r)
    {
        var ally = _callAlly;
        var faction = C.State.FactionOf(C.State.PlayerClan);
        const float pickWidth = 254, pickGap = 12;
        Ui.Icon(new Rect(r.x + 4, r.y + 3, 28, 28), UiIcon.Flag, Ui.Brass);
        GUI.Label(new Rect(r.x + 46, r.y, r.width - 58, 34), "Call " + FactionName(ally) + " to war", _heading);

        // The wars your realm fights: any of them is worth an ally's help.
        var enemies = C.State.Stances.Where(s => s.Stance == Stance.War && (s.A == faction || s.B == faction))
                       .Select(s => s.A == faction ? s.B : s.A).Distinct()
                       .Where(e => C.State.Kingdoms.Get(e)?.IsEliminated == false || C.State.Clans.Get(e) != null)
                       .OrderBy(FactionName).ToList();
        // The chosen enemy is kept valid. The list holds each distinct faction at war with the
        // player's faction, keeping live kingdoms and any known clan, sorted by name. If the
        // stored pick is empty or no longer in it, the first entry is chosen, or an empty string
        // when there are no wars.
        if (_callEnemy.Length == 0 || !enemies.Contains(_callEnemy)) Ui._callEnemy = enemies.FirstOrDefault() ?? "";
        GUI.Label(new Rect(r.x + 4, r.y + 44, 200, 24), "Against", _muted);
        // Only the first four enemies get pick buttons; the button for the current pick is drawn
        // as active.
        for (var i = 0; i < enemies.Count && i < 4; i++)
            if (Ui.IconButton(new Rect(r.x + 4 + i * (pickWidth + pickGap), r.y + 72, pickWidth, 34), UiIcon.Sword,
                    CampaignUi.Trim(FactionName(enemies[i]), 24), FactionName(enemies[i]), true, _callEnemy == enemies[i]))
                Ui._callEnemy = enemies[i];

        // What they are asked for their help: their own war, their own soldiers, dying or not.
        GUI.Label(new Rect(r.x + 4, r.y + 122, 200, 24), "Payment", _muted);
        const float buyWidth = 166, buyGap = 12;
        // The payment is one of these four fixed amounts. A click stores it on the host, and the
        // matching button is drawn as active.
        long[] amounts = { 0, 500, 1500, 3000 };
        for (var i = 0; i < amounts.Length; i++)
            if (Ui.IconButton(new Rect(r.x + 4 + i * (buyWidth + buyGap), r.y + 150, buyWidth, 34), UiIcon.Gold,
                    amounts[i] == 0 ? "Nothing" : amounts[i].ToString("N0"), "Offer " + amounts[i] + " denars from your clan treasury, paid only if they accept.", true, _callPayment == amounts[i]))
                Ui._callPayment = amounts[i];

        // With no enemy picked, a quote carrying only a reason is built locally, so the status
        // line and the send button's tooltip show that reason.
        var quote = _callEnemy.Length > 0 ? C.QuoteCallToWar(ally, _callEnemy, _callPayment) : new PactQuote { Reason = "You have no war to call them into." };
        Ui.IconValue(new Rect(r.x + 4, r.y + 204, r.width - 8, 28), quote.Ok ? quote.Accepted ? UiIcon.Check : UiIcon.Close : UiIcon.Warning,
                     CampaignUi.Trim(quote.Ok ? (quote.Accepted ? "They would answer the call: " : "They would refuse: ") + quote.Why : quote.Reason, 99), quote.Ok ? quote.Why : quote.Reason,
                     detailColor: quote.Accepted ? (Color?)null : Ui.Muted);

        // Going back clears the ally being called, which ends this screen without sending
        // anything.
        if (Ui.IconButton(new Rect(r.x, r.yMax - 42, 224, 42), UiIcon.Back, "Go back", "Back to the realms. [Escape]")) Ui._callAlly = "";
        const float sendWidth = 324;
        // Send is enabled whenever the quote is Ok, even if it predicts a refusal. The actual
        // answer comes back through the command result.
        if (Ui.IconButton(new Rect(r.xMax - sendWidth, r.yMax - 42, sendWidth, 42), UiIcon.Flag, "Send the call",
                quote.Ok ? "Ask them now. They answer at once; the payment leaves your treasury only if they join." : quote.Reason, quote.Ok))
        {
            var result = C.CallAllyToWar(ally, _callEnemy, _callPayment);
            Ui.CommandFeedback(result);
            // Only a successful call closes the screen; after a failure the picks stay so the
            // player can change them.
            if (result.Ok) Ui._callAlly = "";
        }
    }

    /// <summary>Switches between your own companions and the realm's AI armies; returns what's left below.</summary>
    internal Rect DrawArmyViewSwitch(Rect r)
    {
        // The active tab follows _realmArmiesView, and a click stores the new view on the host.
        if (Ui.TabButton(new Rect(r.x, r.y, 220, 32), UiIcon.Flag, "Your army", "Gather your companions and kingdom warbands under your command.", true, !_realmArmiesView))
            Ui._realmArmiesView = false;
        // This counts AI armies whose kingdom matches the player's clan's kingdom; the count is
        // shown in the tab only when it is above zero.
        var realm = C.AiArmies.Count(a => a.KingdomId == C.State.PlayerClan?.KingdomId);
        if (Ui.TabButton(new Rect(r.x + 232, r.y, 260, 32), UiIcon.Crown, "Realm armies" + (realm > 0 ? " (" + realm + ")" : ""), "Armies gathered by your realm's lords. A vassal or mercenary may march with one.", enabled: true, active: _realmArmiesView))
            Ui._realmArmiesView = true;
        // The 44 px strip is the 32 px tab row plus a 12 px gap; the caller draws the chosen view
        // in the rectangle returned.
        return new Rect(r.x, r.y + 44, r.width, r.height - 44);
    }

    internal void DrawRealmArmies(Rect r)
    {
        // An empty string stands for serving no realm, and it picks the first message in the
        // empty-state card below.
        var kingdom = C.State.PlayerClan?.KingdomId ?? "";
        var list = C.AiArmies.Where(a => a.KingdomId == kingdom).ToList();
        var width = r.width - 24;
        if (list.Count == 0)
        {
            Ui.Surface(new Rect(r.x, r.y, width, 120));
            Ui.Icon(new Rect(r.x + width / 2 - 16, r.y + 18, 32, 32), UiIcon.Flag, Ui.Muted);
            GUI.Label(new Rect(r.x + 20, r.y + 58, width - 40, 30), kingdom.Length == 0 ? "You serve no realm" : "No army is gathered in your realm", CenteredHeading);
            GUI.Label(new Rect(r.x + 20, r.y + 88, width - 40, 22), "In wartime a realm's marshal gathers lords into an army every few days.", CenteredSmall);
            return;
        }
        var me = C.State.PlayerParty;
        const float armyRowHeight = 136, actionWidth = 220, actionGap = 16, infoGap = 10;
        // At most three armies are drawn, in 136 px rows whose cards are 12 px shorter to leave a
        // gap.
        for (var i = 0; i < list.Count && i < 3; i++)
        {
            var army = list[i];
            float y = r.y + i * armyRowHeight;
            var head = C.State.Parties.Get(army.LeaderPartyId);
            var leader = C.State.Heroes.Get(army.LeaderHeroId);
            Ui.Surface(new Rect(r.x, y, width, armyRowHeight - 12));
            // The army the player has joined gets a brass outline.
            if (army.PlayerJoined) Ui.Outline(new Rect(r.x, y, width, armyRowHeight - 12), Ui.Brass, 1f);
            Ui.IconValue(new Rect(r.x + 14, y + 10, 520, 30), UiIcon.Party, "Army of " + (leader?.Name ?? "a marshal"), "The marshal leads; the others follow and fight in each other's battles.");
            Ui.IconValue(new Rect(r.x + 560, y + 12, 200, 26), UiIcon.Leadership, army.Cohesion.ToString("0") + "% cohesion", "Falls 4 a day; at zero the army breaks up. Your joining restores 10.", Ui.Muted);
            Ui.IconValue(new Rect(r.x + 560 + 200 + infoGap, y + 12, width - (560 + 200 + infoGap) - 16, 26), UiIcon.Shield, C.AiArmyStrength(army).ToString("0") + " strength", "Strength of the marshal and the lords near them.", Ui.Muted);
            // Member ids with no matching party are skipped; each lord is named by hero, else by
            // party name.
            var others = string.Join(", ", army.MemberPartyIds.Select(id => C.State.Parties.Get(id)).Where(p => p != null)
                                                .Select(p => C.State.Heroes.Get(p!.LeaderHeroId)?.Name ?? p.Name));
            Ui.IconValue(new Rect(r.x + 14, y + 48, width - 28, 26), UiIcon.Party, CampaignUi.Trim(others.Length > 0 ? others : "No other lords", 100), others, detailColor: Ui.Muted);
            // The line shows the marshal's current AI task, else the target settlement, else
            // "Gathering".
            var activity = head?.Ai?.Task ?? "";
            var target = C.State.Settlements.Get(army.TargetSettlementId);
            Ui.IconValue(new Rect(r.x + 14, y + 82, 520, 28), UiIcon.Map, CampaignUi.Trim(activity.Length > 0 ? activity : (target != null ? "Bound for " + target.Name : "Gathering"), 52), "What the marshal is doing now.", detailColor: Ui.Muted);
            // A joined army offers only Leave; any other army offers March, and possibly Ride.
            if (army.PlayerJoined)
            {
                if (Ui.IconButton(new Rect(r.x + width - (actionWidth + actionGap), y + 78, actionWidth, 36), UiIcon.Back, "Leave the army", "Your warband is your own again.")) Ui.CommandFeedback(C.LeaveAiArmy());
            }
            else
            {
                // An empty join reason means joining is allowed right now.
                var why = C.JoinAiArmyReason(army.Id);
                if (Ui.IconButton(new Rect(r.x + width - (actionWidth + actionGap), y + 78, actionWidth, 36), UiIcon.Flag, "March with them", why.Length > 0 ? why : "Your warband follows the marshal, joins the army's battles and earns " + 0.5.ToString() + " influence a day. You can leave at any time.", why.Length == 0)) Ui.CommandFeedback(C.JoinAiArmy(army.Id));
                // The Ride button appears only when the join reason begins with "Ride to",
                // compared ordinally. It sits left of the March button and sets the player's
                // course after the marshal's party.
                if (head != null && me != null && why.StartsWith("Ride to", StringComparison.Ordinal) && Ui.IconButton(new Rect(r.x + width - 2 * actionWidth - actionGap - 10, y + 78, actionWidth, 36), UiIcon.Map, "Ride to them", "Set course for the marshal's army.")) Ui.CommandFeedback(C.FollowParty(head.Id));
            }
        }
    }
}

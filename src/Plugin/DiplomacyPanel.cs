/*
 * Draws the realm diplomacy screen with IMGUI: a grid of active kingdoms, the kingdom-founding
 * form and a review screen for war, peace, secession or founding. All view state lives on the host
 * CampaignUi; this panel reads it through shorthand properties and writes it back through Ui. The
 * kingdom grid and the founding form call BeginRealmAction, which records the target, the player's
 * faction, the ruler and the cost. DrawRealmActionConfirmation then checks those against the live
 * campaign every frame before it runs the command. DismissRealmConfirmation closes one open layer
 * per call, innermost first.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Holds no state of its own beyond the host reference, so several instances on one host would
    /// share every field.
    /// </summary>
    internal sealed class DiplomacyPanel
    {
        private readonly CampaignUi Ui;

        internal DiplomacyPanel(CampaignUi host) { Ui = host; }

        /// <summary>
        /// These properties only read the host's fields, so every assignment in this class goes
        /// through Ui directly.
        /// </summary>
        TabsBannerlord.Core.Campaign.Campaign C => Ui.C;
        CampaignUi.RealmAction _realmAction => Ui._realmAction;
    string _realmActionTarget => Ui._realmActionTarget;
    string _realmActionFaction => Ui._realmActionFaction;
    string _realmActionRuler => Ui._realmActionRuler;
    long _realmActionCost => Ui._realmActionCost;
    bool _realmLeaveConfirmation => Ui._realmLeaveConfirmation;
    bool _realmFoundingOpen => Ui._realmFoundingOpen;
    string _realmKingdomName => Ui._realmKingdomName;
    string _peaceTarget => Ui._peaceTarget;
    string _callAlly => Ui._callAlly;
    GUIStyle _heading => Ui._heading;
    GUIStyle _muted => Ui._muted;
    GUIStyle _field => Ui._field;

    /// <summary>
    /// Clears only diplomacy sub-views and scroll; the realm tab and the leave confirmation are
    /// left as they are.
    /// </summary>
    internal void ResetRealmDiplomacyView()
    {
        ClearRealmAction();
        // Chained assignment clears the peace target, the called ally and the chosen enemy
        // together, since the call-to-war view uses both ally and enemy.
        Ui._peaceTarget = Ui._callAlly = Ui._callEnemy = "";
        Ui._realmFoundingOpen = false;
        Ui._realmKingdomName = "";
        Ui._realmDiplomacyScroll = Vector2.zero;
    }
    /// <summary>
    /// Switching tabs also drops any kingdom-army review, leave prompt, diplomacy view and council
    /// view, so no half-finished step survives the switch.
    /// </summary>
    internal void SelectRealmTab(int tab)
    {
        Ui._realmTab = tab;
        Ui._kingdomArmyReview = null;
        Ui._realmLeaveConfirmation = false;
        ResetRealmDiplomacyView();
        Ui.ResetCouncilView();
    }
    /// <summary>
    /// Puts the action snapshot back to its idle values: no action, empty strings and zero cost.
    /// </summary>
    internal void ClearRealmAction()
    {
        Ui._realmAction = CampaignUi.RealmAction.None;
        Ui._realmActionTarget = Ui._realmActionFaction = Ui._realmActionRuler = "";
        Ui._realmActionCost = 0;
    }
    /// <summary>
    /// The checks run from the most nested view outward, and each one closes a single layer and
    /// returns true. False means nothing was open to dismiss.
    /// </summary>
    internal bool DismissRealmConfirmation()
    {
        if (Ui.DismissKingdomArmyConfirmation()) return true;
        if (Ui.DismissCouncilConfirmation()) return true;
        if (_realmAction != CampaignUi.RealmAction.None)
        {
            ClearRealmAction();
            return true;
        }
        // Peace negotiation and call to war share one exit, which also clears the chosen enemy.
        if (_peaceTarget.Length > 0 || _callAlly.Length > 0)
        {
            Ui._peaceTarget = Ui._callAlly = Ui._callEnemy = "";
            return true;
        }
        if (_realmFoundingOpen)
        {
            Ui._realmFoundingOpen = false;
            return true;
        }
        if (_realmLeaveConfirmation)
        {
            Ui._realmLeaveConfirmation = false;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Records the action together with the faction, ruler and cost as they are now. The review
    /// screen compares these against live values to catch changes made before confirming.
    /// </summary>
    internal void BeginRealmAction(CampaignUi.RealmAction action, string target)
    {
        Ui._realmAction = action;
        Ui._realmActionTarget = target ?? "";
        // The faction is stored so the review screen can reject the action if the player's
        // allegiance changes meanwhile.
        Ui._realmActionFaction = C.State.FactionOf(C.State.PlayerClan);
        Ui._realmActionRuler = C.ServiceRuler(target)?.Id ?? "";
        // Peace takes the current quote total, founding a fixed 1000 (the same figure the founding
        // form shows), and war or secession 0.
        Ui._realmActionCost = action == CampaignUi.RealmAction.Peace ? C.QuoteKingdomPeace(target).Total : action == CampaignUi.RealmAction.Found ? 1000 : 0;
    }
    /// <summary>
    /// Founding form. The name field, the cost and renown notes and the list of retained holdings
    /// are redrawn every frame.
    /// </summary>
    internal void DrawRealmFounding(Rect r)
    {
        Ui.Icon(new Rect(r.x + 4, r.y + 3, 28, 28), UiIcon.Crown, Ui.Brass);
        GUI.Label(new Rect(r.x + 46, r.y, r.width - 58, 30), "Found a kingdom", _heading);

        GUI.Label(new Rect(r.x + 4, r.y + 44, 180, 24), "Kingdom name", _muted);
        GUI.SetNextControlName("RealmKingdomName");
        // The field accepts at most 40 characters; a null name is shown as empty.
        Ui._realmKingdomName = GUI.TextField(new Rect(r.x + 4, r.y + 76, 548, 42), _realmKingdomName ?? "", 40, _field);
        Ui.IconValue(new Rect(r.x + 592, r.y + 79, 232, 30), UiIcon.Gold, 1000L.ToString("N0"), "Founding cost, paid once from your treasury.");
        Ui.IconValue(new Rect(r.x + 856, r.y + 79, 256, 30), UiIcon.Leadership, 200.ToString(), "Renown needed. It isn't spent.");
        var holdings = C.ServiceHoldings().ToList();
        // The tooltip lists every retained holding by name, one per line, under the fixed
        // explanation.
        Ui.IconValue(new Rect(r.x + 4, r.y + 140, 548, 28), UiIcon.Castle, holdings.Count + " holdings retained", "You keep your holdings, garrisons, dungeons, governors and projects.\n" + string.Join("\n", holdings.Select(s => s.Name)));
        Ui.IconValue(new Rect(r.x + 592, r.y + 140, 520, 28), UiIcon.Crown, "Your clan rules", "You become the ruling clan. A ruler can't leave their kingdom or serve another.");
        Ui.IconValue(new Rect(r.x + 4, r.y + 183, r.width - 8, 28), UiIcon.Sword, "Wars & truces carry over", "Your wars and truces come with you. Founding won't end a war or get you out of a truce.", Ui.Muted);

        // An empty reason means the name and the player's situation allow founding. Otherwise the
        // reason is shown, cut to 99 characters, with the full text in the tooltip.
        string why = C.FoundKingdomReason(_realmKingdomName);
        if (why.Length > 0) Ui.IconValue(new Rect(r.x + 4, r.y + 228, r.width - 8, 28), UiIcon.Info, CampaignUi.Trim(why, 99), why, Ui.Muted);

        if (Ui.IconButton(new Rect(r.x, r.yMax - 42, 224, 42), UiIcon.Back, "Kingdoms", "Return to the kingdom list.")) Ui._realmFoundingOpen = false;
        // The review button gets why.Length == 0 as its last argument and shows the reason as its
        // tooltip. It passes the trimmed name as the action target, because a kingdom being
        // founded has no id yet.
        if (Ui.IconButton(new Rect(r.xMax - 324, r.yMax - 42, 324, 42), UiIcon.Crown, "Review founding", why.Length > 0 ? why : "Check the name, cost and charter before founding.", why.Length == 0)) BeginRealmAction(CampaignUi.RealmAction.Found, _realmKingdomName.Trim());
    }
    /// <summary>
    /// An open review screen comes first, then peace negotiation, then call to war; each replaces
    /// the grid for the whole frame.
    /// </summary>
    internal void DrawRealmDiplomacy(Rect r)
    {
        if (_realmAction != CampaignUi.RealmAction.None) { DrawRealmActionConfirmation(r); return; }
        if (_peaceTarget.Length > 0) { Ui.DrawPeaceNegotiation(r); return; }
        if (_callAlly.Length > 0) { Ui.DrawCallToWar(r); return; }

        string faction = C.State.FactionOf(C.State.PlayerClan);
        var kingdom = C.State.Kingdoms.Get(faction);
        // Without a kingdom the player's faction is the clan itself, so an independent clan always
        // counts as ruler.
        bool ruler = kingdom == null ? faction == C.State.PlayerClanId : kingdom.RulerClanId == C.State.PlayerClanId;
        // Council membership is only checked for non-rulers inside a kingdom; members get a
        // narrower banner with room for the proposals button.
        bool member = !ruler && kingdom != null && C.CouncilMembers(kingdom.Id).Any(clan => clan.Id == C.State.PlayerClanId);
        Ui.IconValue(new Rect(r.x, r.y, r.width - (member ? 260 : 0), 28), ruler ? UiIcon.Crown : UiIcon.Diplomacy, ruler ? "Speaking for " + CampaignUi.Trim(kingdom?.Name ?? C.State.PlayerClan.Name, 65) : "Your ruler directs diplomacy", ruler ? "War and peace apply to every clan in your faction. Independent clans speak for themselves." : "Your ruler does the talking. Full council members can propose war or peace and vote; mercenaries just follow their kingdom.", Ui.Muted);
        // Returns at once after switching tabs, so the rest of the grid is not drawn this frame.
        if (member && Ui.IconButton(new Rect(r.xMax - 248, r.y - 2, 248, 32), UiIcon.Chronicle, "Council proposals", "Propose and vote on your kingdom's war and peace agreements.")) { SelectRealmTab(4); Ui._councilTab = 4; return; }

        float y = 42;
        var offers = C.PendingCallsTo(faction);
        // Only the first pending call is shown; the list then moves down 62 pixels to make room.
        if (offers.Count > 0) { Ui.DrawPendingCall(new Rect(r.x, r.y + y, r.width - 24, 52), offers[0]); y += 62; }
        var listRect = new Rect(r.x, r.y + y, r.width, r.height - y);
        // Eliminated kingdoms are hidden. Sorting by name then id keeps kingdoms with the same
        // name in a stable order between frames.
        var kingdoms = C.State.Kingdoms.Where(k => !k.IsEliminated).OrderBy(k => k.Name).ThenBy(k => k.Id).ToList();
        float gridWidth = r.width - 24, width = (gridWidth - 14) / 2;
        // Content height is rows times 208, with two kingdoms per row rounded up. For 5 kingdoms
        // (5+1)/2 = 3 rows, giving 624, but never less than the visible list height.
        Ui._realmDiplomacyScroll = GUI.BeginScrollView(listRect, Ui._realmDiplomacyScroll, new Rect(0, 0, gridWidth, Math.Max(listRect.height, ((kingdoms.Count + 1) / 2) * 208)));
        if (kingdoms.Count == 0) Ui.EconomyEmpty(gridWidth, UiIcon.Diplomacy, "No active kingdoms");
        for (int index = 0; index < kingdoms.Count; index++)
        {
            var other = kingdoms[index];
            var rulerClan = C.ServiceRuler(other.Id);
            var rulerHero = C.State.Heroes.Get(rulerClan?.LeaderHeroId ?? "");
            bool own = other.Id == faction, war = C.State.AtWar(faction, other.Id), allied = C.Allied(faction, other.Id);
            long truce = C.TruceDaysRemaining(faction, other.Id);
            // Even indexes go in the left column and odd ones in the right. For index 3: column =
            // width + 14, top = 1 * 208.
            float column = index % 2 * (width + 14), top = index / 2 * 208;
            Ui.Surface(new Rect(column, top, width, 196));
            if (own || allied) Ui.Outline(new Rect(column, top, width, 196), Ui.Brass);
            Ui.Icon(new Rect(column + 14, top + 14, 30, 30), own ? UiIcon.Crown : war ? UiIcon.Sword : allied ? UiIcon.Shield : UiIcon.Peace, CampaignUi.Hex(other.Color), own ? "Your kingdom" : war ? "At war" : allied ? "Your ally" : truce > 0 ? "Protected by a truce" : "At peace");
            Ui.LabelLink(new Rect(column + 56, top + 10, width - 72, 30), new GUIContent(CampaignUi.Trim(other.Name, 34), other.Name), _heading, other.Name, NameLinksPanel.KingdomLink(other.Id));
            Ui.IconValueLink(new Rect(column + 16, top + 49, width - 32, 25), UiIcon.Leadership, CampaignUi.Trim(rulerHero?.Name ?? rulerClan?.Name ?? "No ruler", 42), "Ruler: " + (rulerHero?.Name ?? "Unavailable") + "\nRuling clan: " + (rulerClan?.Name ?? "Unavailable"), Ui.Muted, rulerHero?.Name ?? rulerClan?.Name ?? "", rulerHero != null ? NameLinksPanel.HeroLink(rulerHero.Id) : NameLinksPanel.ClanLink(rulerClan?.Id));
            var record = C.State.FindStance(faction, other.Id);
            // Minutes since the stance began are divided by 1440 per day, so 4320 minutes gives 3.
            // With no stance record the start is taken as now, which gives 0, and Max keeps the
            // result from going negative.
            long days = Math.Max(0, (C.State.Clock.Minute - (record?.SinceMinute ?? C.State.Clock.Minute)) / 1440L);
            string status = own ? "Your kingdom" : war ? "War · " + days + " days · " + CampaignUi.WarBalanceLabel(C.WarAdvantage(faction, other.Id)) : truce > 0 ? "Truce · " + truce + " days" : "At peace";
            string detail = own ? "Your clan shares this kingdom's diplomacy." : war ? "War has lasted " + days + " full days. The balance weighs strength in the field and in forts, and the forts each side has taken in this war. It decides what peace they'll accept." : truce > 0 ? "Neither side can declare war until the truce runs out. " + truce + " campaign days remain." : "No war, no truce.";
            Ui.IconValue(new Rect(column + 16, top + 81, width - 32, 25), truce > 0 ? UiIcon.Warning : war ? UiIcon.Sword : UiIcon.Peace, CampaignUi.Trim(status, 52), detail, Ui.Muted);
            // For the player's own kingdom an empty other id is passed, which asks for the
            // faction's own pact summary.
            var pacts = own ? Ui.PactSummary(faction, "") : Ui.PactSummary(faction, other.Id);
            Ui.IconValue(new Rect(column + 16, top + 112, width - 32, 25), UiIcon.KingdomEffect, CampaignUi.Trim(pacts.Length > 0 ? pacts : "No agreements", 56), pacts.Length > 0 ? pacts : "No alliance, trade agreement or tribute.", pacts.Length > 0 ? (Color?)null : Ui.Muted);
            if (!own)
            {
                // Three buttons share the card's inner width with 8-pixel gaps. A 500-wide card
                // gives (500-44)/3 = 152 each, at offsets 14, 174 and 334.
                float buttonY = top + 148, buttonWidth = (width - 28 - 16) / 3;
                if (war)
                {
                    var peaceOffers = C.PeaceOffers(other.Id);
                    // Only the first peace offer's reason is used; a non-empty reason goes in the
                    // tooltip and is passed into the button's last argument.
                    string reason = peaceOffers.Count > 0 ? peaceOffers[0].Reason : "";
                    if (Ui.IconButton(new Rect(column + 14, buttonY, width - 28, 34), UiIcon.Diplomacy, "Negotiate peace", reason.Length > 0 ? reason : "See the terms they would accept: white peace, paying or demanding tribute, or a payment now.", reason.Length == 0)) Ui._peaceTarget = other.Id;
                }
                else
                {
                    string reason = C.DeclareKingdomWarReason(other.Id);
                    if (Ui.IconButton(new Rect(column + 14, buttonY, buttonWidth, 34), UiIcon.Sword, "War", reason.Length > 0 ? reason : "Review a declaration against every clan in " + other.Name + ".", reason.Length == 0)) BeginRealmAction(CampaignUi.RealmAction.War, other.Id);
                    if (allied)
                    {
                        // True when any war stance involves the player's own faction, whichever
                        // kingdom it is with.
                        bool theyAtWar = C.State.Stances.Any(st => st.Stance == Stance.War && (st.A == faction || st.B == faction));
                        // Opening the call-to-war view clears any earlier enemy choice and sets
                        // the payment back to 500.
                        if (Ui.IconButton(new Rect(column + 22 + buttonWidth, buttonY, buttonWidth, 34), UiIcon.Flag, "Call to war", theyAtWar ? "Ask " + other.Name + " to join one of your wars, for a payment you choose." : "You have no war to call them into.", theyAtWar)) { Ui._callAlly = other.Id; Ui._callEnemy = ""; Ui._callPayment = 500; }
                    }
                    else
                    {
                        var quote = C.QuoteAlliance(other.Id);
                        // Alliance and trade proposals go straight through without the review
                        // screen; the result is shown through CommandFeedback.
                        if (Ui.IconButton(new Rect(column + 22 + buttonWidth, buttonY, buttonWidth, 34), UiIcon.Flag, "Alliance", quote.Ok ? (quote.Accepted ? "They would accept: " : "They would refuse: ") + quote.Why + "\nAn alliance lasts " + 84 + " days: your warbands fight side by side, neither may make war on the other and each may call the other into its wars." : quote.Reason, quote.Ok)) Ui.CommandFeedback(C.ProposeAlliance(other.Id));
                    }
                    var trade = C.QuoteTradeAgreement(other.Id);
                    if (Ui.IconButton(new Rect(column + 30 + 2 * buttonWidth, buttonY, buttonWidth, 34), UiIcon.Gold, "Trade", trade.Ok ? (trade.Accepted ? "They would accept: " : "They would refuse: ") + trade.Why + "\nA trade agreement lasts " + 84 + " days: every town of both realms gains " + 0.2.ToString("0.0") + " prosperity a day." : trade.Reason, trade.Ok)) Ui.CommandFeedback(C.ProposeTradeAgreement(other.Id));
                }
            }
        }
        GUI.EndScrollView();
    }
    /// <summary>
    /// Recomputes everything from live campaign state every frame, so a change made between
    /// starting and confirming is caught before any command runs.
    /// </summary>
    internal void DrawRealmActionConfirmation(Rect r)
    {
        var action = _realmAction;
        var target = C.State.Kingdoms.Get(_realmActionTarget);
        // For founding, the target string is the new kingdom's name rather than a kingdom id.
        string targetName = action == CampaignUi.RealmAction.Found ? _realmActionTarget : target?.Name ?? "Unavailable kingdom";
        var ruler = C.ServiceRuler(_realmActionTarget);
        string title = action == CampaignUi.RealmAction.Peace ? "Peace with " + targetName : action == CampaignUi.RealmAction.Secede ? "Secede from " + targetName : action == CampaignUi.RealmAction.Found ? "Found " + targetName : "War with " + targetName;
        UiIcon icon = action == CampaignUi.RealmAction.Peace ? UiIcon.KingdomEffect : action == CampaignUi.RealmAction.Found ? UiIcon.Crown : UiIcon.Sword;

        Ui.Icon(new Rect(r.x + 4, r.y + 3, 28, 28), icon, Ui.Brass);
        GUI.Label(new Rect(r.x + 46, r.y, r.width - 58, 34), new GUIContent(CampaignUi.Trim(title, 83), title), _heading);
        // Peace has no separate reason call here; it falls back to the reason in the current peace
        // quote.
        string reason = action == CampaignUi.RealmAction.Found ? C.FoundKingdomReason(_realmActionTarget) : action == CampaignUi.RealmAction.Secede ? C.SecedeKingdomReason() : action == CampaignUi.RealmAction.War ? C.DeclareKingdomWarReason(_realmActionTarget) : null;
        var peace = action == CampaignUi.RealmAction.Peace ? C.QuoteKingdomPeace(_realmActionTarget) : null;
        // Peace uses the live quote total; the other actions keep the cost recorded at the start.
        long cost = peace?.Total ?? _realmActionCost;
        if (reason == null) reason = peace?.Reason ?? "";
        // These checks run after the normal reason and overwrite it, so a changed allegiance or
        // service kingdom always blocks the confirm button.
        if (_realmActionFaction != C.State.FactionOf(C.State.PlayerClan)) reason = "Your allegiance changed. Go back and check again.";
        if (action == CampaignUi.RealmAction.Secede && C.State.ClanService.KingdomId != _realmActionTarget) reason = "Your kingdom changed. Go back and check again.";
        // Set when the peace price or the receiving ruler differs from the recorded terms. For
        // example, recorded 2000 and now quoted 2400 asks the player to review again.
        bool recalculate = action == CampaignUi.RealmAction.Peace && (cost != _realmActionCost || (ruler?.Id ?? "") != _realmActionRuler);

        if (action == CampaignUi.RealmAction.Found)
        {
            RealmConfirmationFact(r, 58, UiIcon.Gold, 1000L.ToString("N0") + " founding cost", "Paid from your treasury. You keep your renown.");
            RealmConfirmationFact(r, 102, UiIcon.Crown, C.State.PlayerClan.Name + " becomes the ruling clan", "Your clan rules " + targetName + ". A ruler can't leave their kingdom or serve another.");
            RealmConfirmationFact(r, 146, UiIcon.Castle, "Holdings, wars & truces retained", "Nothing is added or taken away. Your wars and truces become the new kingdom's.");
        }
        else if (action == CampaignUi.RealmAction.Secede)
        {
            RealmConfirmationFact(r, 58, UiIcon.Castle, C.ServiceHoldings().Count() + " holdings retained", "Your fiefs, garrisons, dungeons, governors and projects stay yours.");
            RealmConfirmationFact(r, 102, UiIcon.Sword, "War with every clan in " + targetName, "You go independent, and to war with your old kingdom. Its parties and settlements turn hostile.");
            RealmConfirmationFact(r, 146, UiIcon.Diplomacy, "All kingdom influence forfeited", "You lose your influence. Breaking away doesn't make you a kingdom; founding one is separate.");
        }
        else if (action == CampaignUi.RealmAction.War)
        {
            RealmConfirmationFact(r, 58, UiIcon.Sword, "Every clan in " + targetName + " becomes hostile", "Against every clan, party and settlement of that kingdom.");
            RealmConfirmationFact(r, 102, UiIcon.Flag, "Your whole faction goes to war", "Your own parties go too. If you rule a kingdom, every clan in it does.");
            RealmConfirmationFact(r, 146, UiIcon.Gold, "No declaration fee", "War is free. Peace has to be paid for.");
        }
        else
        {
            RealmConfirmationFact(r, 58, UiIcon.Gold, cost.ToString("N0") + " to " + (ruler?.Name ?? "the ruling clan"), "Paid at once from your treasury to their ruler's.");
            RealmConfirmationFact(r, 102, UiIcon.Clock, 7 + "-day truce", "Peace for every clan. Neither side can declare war during the truce.");
            RealmConfirmationFact(r, 146, UiIcon.Shield, "End war for every clan on both sides", "No more fighting or raids between them. Everyone keeps their land, prisoners and troops; ransoms are a separate deal.");
        }
        // A blocking reason takes the warning row ahead of the changed-terms notice.
        if (reason.Length > 0) RealmConfirmationFact(r, 202, UiIcon.Warning, reason, reason);
        else if (recalculate) RealmConfirmationFact(r, 202, UiIcon.Warning, "Terms changed · review the current payment", "The price or the clan receiving it changed. Check again before you confirm.");

        if (Ui.IconButton(new Rect(r.x, r.yMax - 42, 224, 42), UiIcon.Back, "Go back", "Change nothing. [Escape]")) ClearRealmAction();
        string confirmText = recalculate ? "Review new terms" : action == CampaignUi.RealmAction.Peace ? "Pay & make peace" : action == CampaignUi.RealmAction.Secede ? "Keep fiefs & secede" : action == CampaignUi.RealmAction.Found ? "Found kingdom" : "Declare war";
        if (Ui.IconButton(new Rect(r.xMax - 404, r.yMax - 42, 404, 42), icon, confirmText, reason.Length > 0 ? reason : recalculate ? "Take these terms to the next step. Nothing is paid yet." : "Confirm " + title + ".", reason.Length == 0))
        {
            // The first press only adopts the new terms and pays nothing. On the next frame
            // recalculate is false, so a second press pays.
            if (recalculate) { Ui._realmActionCost = cost; Ui._realmActionRuler = ruler?.Id ?? ""; return; }
            var result = action == CampaignUi.RealmAction.War ? C.DeclareKingdomWar(_realmActionTarget) : action == CampaignUi.RealmAction.Secede ? C.SecedeKingdom() : action == CampaignUi.RealmAction.Found ? C.FoundKingdom(_realmActionTarget) : C.MakeKingdomPeace(_realmActionTarget);
            Ui.CommandFeedback(result);
            // Views are reset only on success; after a failure the review screen stays open so the
            // player can see why.
            if (result.Ok) { ClearRealmAction(); Ui._realmLeaveConfirmation = Ui._realmFoundingOpen = false; Ui._realmKingdomName = ""; Ui._realmScroll = Ui._realmDiplomacyScroll = Vector2.zero; }
        }
    }
    /// <summary>
    /// Draws one muted fact row at a fixed offset from the top of the panel; the review screen uses
    /// offsets 58, 102, 146 and 202.
    /// </summary>
    internal void RealmConfirmationFact(Rect r, float y, UiIcon icon, string text, string tooltip)
    {
        Ui.IconValue(new Rect(r.x + 4, r.y + y, r.width - 8, 30), icon, CampaignUi.Trim(text, 99), tooltip, Ui.Muted);
    }
}
}

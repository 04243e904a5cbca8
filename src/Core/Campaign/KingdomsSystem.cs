using System;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    // Kingdom lifecycle for the player's clan.
    //
    // Lifecycle:
    //  - An independent clan may FoundKingdom. Its diplomacy moves onto the new kingdom,
    //    which it rules.
    //  - A vassal may SecedeKingdom. It becomes independent and is at war with its old
    //    kingdom.
    internal sealed class KingdomsSystem
    {
        private readonly global::TabsBannerlord.Core.Campaign.Campaign C;
        internal KingdomsSystem(global::TabsBannerlord.Core.Campaign.Campaign host) { C = host; }
        private CampaignState State => C.State;

        // The cargo command's checks come first; then the clan leader has to be fit,
        // out of any fighting, and in a town or castle the clan owns.
        internal string KingdomCourtReason()
        {
            // An empty string means allowed; otherwise it is the first failing reason, taken in
            // this order.
            string cargo = C.CargoCommandReason();
            if (cargo.Length > 0) return cargo;
            Clan clan = State.PlayerClan;
            Hero hero = State.PlayerHero;
            Party party = State.PlayerParty;
            if (clan.IsEliminated || clan.IsBandit)
                return "Your clan can't hold court.";
            // One hero has to be the clan's member, the clan's leader and the player party's
            // leader at once.
            if (hero == null || !hero.CanFight || hero.ClanId != clan.Id ||
                clan.LeaderHeroId != hero.Id || party.LeaderHeroId != hero.Id)
                return "Your clan leader has to be fit and free to lead.";
            if (!string.IsNullOrEmpty(State.Player.PendingEncounterId) || !string.IsNullOrEmpty(party.EncounterId) ||
                C.DiplomacyFactionReserved(State.FactionOf(clan)))
                return "Wait for the fighting involving your warbands to finish.";
            Settlement home = C.CurrentSettlement();
            if (home == null || party.State != PartyState.InSettlement || home.OwnerClanId != clan.Id ||
                (home.Type != SettlementType.Town && home.Type != SettlementType.Castle) ||
                Vec2.Distance(party.Position, home.Position) > 0.01)
                return "Hold court from a town or castle of your own.";
            return "";
        }

        // The name has to be 3–40 characters of plain text, no tags, no control
        // characters, and not in use by a kingdom still on the map.
        public string FoundKingdomReason(string name)
        {
            string cantHold = KingdomCourtReason();
            if (cantHold.Length > 0) return cantHold;
            ClanServiceState cs = State.ClanService;
            if (cs == null || !cs.Initialized || cs.Kind != ClanServiceKind.None ||
                !string.IsNullOrEmpty(cs.KingdomId) || !string.IsNullOrEmpty(State.PlayerClan.KingdomId))
                return "You have to be independent to found a kingdom.";
            // Truces is enumerated below, so a null list is refused here instead of throwing
            // there.
            if (State.Diplomacy == null || !State.Diplomacy.Initialized || State.Diplomacy.Truces is null)
                return "Diplomacy is unavailable.";
            string trimmed = (name ?? "").Trim();
            // Length is counted after trimming: "  ab  " has 2 characters and is rejected. The
            // kingdom keeps the trimmed name.
            if (trimmed.Length < 3 || trimmed.Length > 40 ||
                trimmed.Any(ch => char.IsControl(ch) || ch == '<' || ch == '>'))
                return "Pick a name 3 to 40 characters long, plain text only.";
            // Eliminated kingdoms free their names; "North Realm" and " north realm" count as the
            // same name.
            if (State.Kingdoms.Any(k => !k.IsEliminated && string.Equals(k.Name?.Trim(), trimmed, StringComparison.OrdinalIgnoreCase)))
                return "A kingdom already goes by that name.";
            // NaN fails every comparison, so without this check a NaN renown would slip past the
            // 200 threshold.
            if (double.IsNaN(State.PlayerClan.Renown) || double.IsInfinity(State.PlayerClan.Renown) ||
                State.PlayerClan.Renown < 200)
                return "Earn " + 200 + " renown before founding a kingdom.";
            if (State.PlayerClan.Gold < 1000)
                return "Founding a kingdom costs " + 1000 + " denars.";
            // Every faction whose stance or truce with the clan moves over has to be out of
            // its fights first.
            foreach (StanceRecord s in State.Stances.Where(s => s.A == State.PlayerClanId || s.B == State.PlayerClanId))
                if (C.DiplomacyFactionReserved(s.A == State.PlayerClanId ? s.B : s.A))
                    return "Wait for the other side's fights to finish.";
            foreach (DiplomaticTruce t in State.Diplomacy.Truces.Where(t => t.A == State.PlayerClanId || t.B == State.PlayerClanId))
                if (C.DiplomacyFactionReserved(t.A == State.PlayerClanId ? t.B : t.A))
                    return "Wait for the other side's fights to finish.";
            return "";
        }

        public CommandResult FoundKingdom(string name)
        {
            // Gold was checked against the 1000 cost here, so the charge below leaves the clan at
            // zero or more.
            string reason = FoundKingdomReason(name);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Clan clan = State.PlayerClan;
            string id;
            do id = State.Ids.Allocate("kingdom");
            while (State.Kingdoms.Contains(id) || State.Clans.Contains(id));
            Kingdom realm = new Kingdom { Id = id, Name = name.Trim(), CultureId = clan.CultureId,
                RulerClanId = clan.Id, Color = clan.Color, Symbol = clan.Symbol };
            State.Transact(clan, -1000, LedgerAccount.Other, "Founded kingdom: " + realm.Name, false);
            // The realm is listed before diplomacy migrates, so the moved stances and truces never
            // name a kingdom absent from State.Kingdoms.
            State.Kingdoms.Add(realm);
            C.MigrateIndependentDiplomacy(clan.Id, realm.Id);
            clan.KingdomId = realm.Id;
            ClanServiceState svc = State.ClanService;
            svc.Kind = ClanServiceKind.Ruler;
            svc.KingdomId = realm.Id;
            svc.StartedDay = State.Clock.Day; svc.EndsDay = -1;
            svc.LastPaidDay = State.Clock.Day; svc.LastPayment = 0;
            State.AddLog(LogCategory.Politics, clan.Name + " founded " + realm.Name +
                ". Its wars and truces carry on.", realm.Id, clan.Id);
            C.OnDiplomacyChanged();
            C.CutScenesSystem.OnKingdomFounded(realm);
            C.TrainDiplomacy(100);
            State.Touch();
            return CommandResult.Success(realm.Name + " founded. You rule it; your wars and truces carry on.");
        }

        public string SecedeKingdomReason()
        {
            string cantHold = KingdomCourtReason();
            if (cantHold.Length > 0) return cantHold;
            ClanServiceState cs = State.ClanService;
            if (cs == null || !cs.Initialized || cs.Kind != ClanServiceKind.Vassal || string.IsNullOrEmpty(cs.KingdomId) ||
                State.PlayerClan.KingdomId != cs.KingdomId)
                return "Only a landed vassal can break away and keep its fiefs.";
            Clan ruler = C.ServiceRuler(cs.KingdomId);
            // A clan can't secede from a realm that its own clan rules.
            if (ruler == null || ruler.Id == State.PlayerClanId) return "There's no ruler to break away from.";
            // The old kingdom and the clan both have to be clear of fights before war is set
            // between them.
            if (C.DiplomacyFactionReserved(cs.KingdomId) || C.DiplomacyFactionReserved(State.PlayerClanId))
                return "Wait for the fighting involving your warbands to finish.";
            return "";
        }

        // Breaking away from a throne you hold under — distinct from FoundKingdom: nothing
        // is bought, and the old realm is at war for it.
        public CommandResult SecedeKingdom()
        {
            string reason = SecedeKingdomReason();
            if (reason.Length > 0) return CommandResult.Fail(reason);
            // Read before BecomeIndependent, so the war and the log below still have the old
            // kingdom's id.
            string oldId = State.ClanService.KingdomId;
            C.BecomeIndependent();
            // The old realm is the enemy now.
            State.SetStance(State.PlayerClanId, oldId, Stance.War);
            State.AddLog(LogCategory.Politics, State.PlayerClan.Name + " seceded from " +
                State.Kingdoms.Require(oldId).Name + ", kept its fiefs and went to war with its old kingdom. " +
                "Its influence there is gone.", State.PlayerClanId, oldId);
            C.OnDiplomacyChanged();
            State.Touch();
            return CommandResult.Success("Independent. You keep your fiefs, and your old kingdom is at war with you.");
        }
    }
}

/*
 * The rest of the player's encounter: giving up to the enemy, talking to their leader over a
 * bribe or a tribute, backing out of the battle's preparation, and checking who the player sends
 * in first.
 */
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    public sealed partial class Campaign
    {
        /// <summary>
        /// The player gives up: the encounter ends as a surrender their side loses, committed like
        /// a battle, so the player and their host are taken by the enemy.
        /// </summary>
        public CommitResult ChooseSurrender()
        {
            Encounter e = PendingPlayerEncounter;
            if (e == null) return new CommitResult { Error = "There is no encounter." };
            if (e.Phase != EncounterPhase.Pending) return new CommitResult { Error = "The battle is already being prepared." };
            if (!GetEncounterOptions().CanSurrender) return new CommitResult { Error = "Surrender is unavailable for this encounter." };
            BattleSide enemy = e.PlayerSide == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker;
            BeginAttempt(e, 0);
            var result = new BattleResult { CampaignId = State.CampaignId, EncounterId = e.Id, AttemptId = e.CurrentAttemptId, ExpectedRevision = e.ExpectedRevision,
                EndKind = BattleEndKind.Surrender, Winner = enemy == BattleSide.Attacker ? WinnerSide.Attacker : WinnerSide.Defender, LosingSide = e.PlayerSide };
            result.Outcomes.AddRange(e.Manifest.Combatants.Select(x => new CombatantResult { Id = x.Id, Outcome = CombatOutcome.Unhurt }));
            CommitResult cr = OutcomeCommitter.Commit(this, result);
            if (!cr.Success) RecoverPlayerEncounter(cr.Error);
            return cr;
        }

        /// <summary>The bargain talk at an encounter offers: a bribe to one attacked, a tribute to the attacker.</summary>
        BarterKind EncounterBarterKind(Encounter e) => e?.InitiatorPartyId == State.PlayerPartyId ? BarterKind.Tribute : BarterKind.Bribe;

        /// <summary>Why the player cannot talk to the enemy's leader now ("" when they can).</summary>
        public string EncounterTalkReason()
        {
            Encounter e = PendingPlayerEncounter;
            return e == null ? "There is no encounter." : BarterSystem.Reason(EncounterBarterKind(e), "", "");
        }

        /// <summary>Opens a talk with the enemy's leader with the bribe or tribute on the table, or null when refused.</summary>
        public Conversation StartEncounterTalk()
        {
            if (EncounterTalkReason().Length > 0) return null;
            Encounter e = PendingPlayerEncounter;
            BarterKind kind = EncounterBarterKind(e);
            BarterSession s = BarterSystem.Start(kind, "", "");
            bool bandits = State.Clans.Get(s.ClanId)?.IsBandit == true;
            return new Conversation
            {
                HeroId = s.HeroId, Role = "enemy", Name = s.Counterparty, Title = State.Clans.Get(s.ClanId)?.Name ?? "",
                Barter = s, Topic = kind == BarterKind.Bribe ? "bribe" : "tribute", EncounterId = e.Id,
                Lines = { kind == BarterKind.Tribute ? "What do you want from us?" : bandits ? "Your purse or your life." : "Speak, if you have something worth hearing." },
                Options = { new ConversationOption { Id = "bye", Text = "Never mind." } }
            };
        }

        /// <summary>Backs out of the battle being prepared: the plan is dropped and the encounter waits on the player again.</summary>
        public void CancelPreparation()
        {
            Encounter e = PendingPlayerEncounter;
            if (e == null || e.Phase != EncounterPhase.Preparing) return;
            e.Phase = EncounterPhase.Pending;
            e.Manifest = null;
            UpdatePlayerTimeStates();
        }

        /// <summary>
        /// Why the player's opening pick cannot start the planned battle ("" when it can): the plan
        /// must be the one being prepared, and the pick distinct combatants of the player's side
        /// filling no more slots than the side's allowance.
        /// </summary>
        public string ValidateInitialSelection(BattlePlan plan, IList<int> selection)
        {
            if (plan == null || selection == null) return "No battle is being prepared.";
            Encounter e = PendingPlayerEncounter;
            if (e == null || plan.Encounter != e || e.Phase != EncounterPhase.Preparing || plan.Manifest != e.Manifest) return "This battle plan is out of date.";
            if (selection.Count == 0) return "Choose at least one fighter to start the battle.";
            if (selection.Distinct().Count() != selection.Count) return "A fighter is chosen twice.";
            int slots = 0;
            foreach (int id in selection)
            {
                Combatant c = plan.Manifest.Get(id);
                if (c == null || c.Side != plan.PlayerSide) return "Only fighters of your side can start the battle.";
                slots += c.Slots;
            }
            return slots > plan.PlayerSideAllowance ? "Your opening fills " + slots + " slots; your side has " + plan.PlayerSideAllowance + "." : "";
        }
    }
}

/*
 * Runs the campaign's weekly job board. RefreshContractOffers builds deterministic offers for each
 * friendly settlement. Each accept, complete and abandon command is paired with a Reason check
 * that returns an empty string on success. DailyContracts fails invalid jobs, returns leftover
 * escrow and then refreshes offers. All state lives in State.Contracts, which EnsureContractFields
 * must create before the other methods run. Accepting moves the reward from the issuing clan into
 * Escrow; completion pays Escrow to the player, while abandonment, failure and the daily sweep
 * return it through RefundContract.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
	// Town posting board. Each week every friendly settlement that has a notable posts a small, deterministic set of offers: a local
	// supply request, and for towns also a delivery to the nearest neighbour and a bounty on a nearby bandit party. Once accepted, the
	// reward is taken from the issuing clan and held in escrow until the job is completed, abandoned or fails.
	internal sealed class ContractsSystem
	{
		/// <summary>
		/// Host campaign, used for helpers such as notables, cargo counts, market stock and the
		/// current meeting settlement.
		/// </summary>
		private readonly Campaign C;
		internal ContractsSystem(Campaign host) { C = host; }

		private TabsBannerlord.Core.State.CampaignState State { get { return C.State; } }
		/// <summary>
		/// Creates the list on first use; every other method here dereferences State.Contracts
		/// without a null check.
		/// </summary>
		public void EnsureContractFields() { if (State.Contracts == null) { State.Contracts = new List<ContractState>(); State.Touch(); } }
		// Offers are generated at most once per week; unclaimed offers from earlier weeks lapse.
		public void RefreshContractOffers()
		{
			// Week index by integer division, so days 14 to 20 are all week 2; it keys offer ids,
			// OfferedDay and the offer deadline.
			long weeks = State.Clock.Day / 7L;
			bool offersChanged = false;
			// stale unclaimed offers from earlier weeks lapse; anything taken or finished stays as history
			foreach (ContractState old in State.Contracts.Where(x => x.Status == ContractStatus.Available && x.OfferedDay / 7L < weeks).ToList()) { old.Status = ContractStatus.Cancelled; offersChanged = true; }
			// Hideouts never issue offers, and ordinal id order keeps generation, and which offers
			// MakeContractSpace lets in, identical on every run.
			foreach (Settlement town in State.Settlements.Where(x => x.Type != SettlementType.Hideout).OrderBy(x => x.Id, System.StringComparer.Ordinal))
			{
				if (!ContractFriendlySettlement(town) || town.OwnerClanId == State.PlayerClanId) continue; // offers come from friendly settlements that aren't your own
				// Ids embed the town id and the week, so a second call in the same week finds the
				// existing ids and adds nothing.
				string prefix = "contract." + town.Id + "." + weeks + ".";
				string issuer = C.SettlementNotable(town.Id)?.Id ?? ""; // needs a notable to issue the offer
				if (issuer.Length == 0) continue;
				// Because of the short-circuit, MakeContractSpace runs only when this offer is
				// missing, so an existing offer never causes a removal.
				if (!State.Contracts.Any(x => x.Id == prefix + "supply") && MakeContractSpace(weeks))
				{
					// Villages ask for tools, everywhere else for cloth.
					string need = town.Type == SettlementType.Village ? "good.tools" : "good.cloth";
					TradeGoodDef supplyGood = TradeGoods.All.First(x => x.Id == need);
					// Reward is BasePrice times 7.5 plus 75 with integer division: a BasePrice of
					// 41 gives 41*3*5 = 615, halved to 307, plus 75 = 382. The deadline is the
					// first minute of the next week, e.g. week 2 gives (14+7)*1440 = 30240.
					State.Contracts.Add(new ContractState { Id = prefix + "supply", Kind = ContractKind.SettlementSupply,
						IssuerSettlementId = town.Id, IssuerClanId = town.OwnerClanId, IssuerNotableId = issuer, TargetSettlementId = town.Id, GoodId = supplyGood.Id,
						Quantity = 3, Reward = supplyGood.BasePrice * 3L * 5L / 2L + 75L, OfferedDay = weeks * 7L,
						DeadlineMinute = (weeks * 7L + 7L) * 1440L,
						Description = "Bring " + 3 + " " + supplyGood.Name.ToLowerInvariant() + " to " + town.Name + "." });
					offersChanged = true;
				}
				if (town.Type == SettlementType.Town)
				{
					// The destination is the closest other friendly town or village; if there is
					// none, no delivery is posted but the bounty is still considered.
					Settlement dest = State.Settlements.Where(x => x.Id != town.Id && (x.Type == SettlementType.Town || x.Type == SettlementType.Village) && ContractFriendlySettlement(x)).OrderBy(x => Vec2.Distance(town.Position, x.Position)).ThenBy(x => x.Id, System.StringComparer.Ordinal).FirstOrDefault(); // nearest neighbour (ties by id)
					if (dest != null && !State.Contracts.Any(x => x.Id == prefix + "delivery") && MakeContractSpace(weeks))
					{
						// The good depends only on the town id's hash modulo the number of goods,
						// so a town asks for the same good every week.
						TradeGoodDef deliveryGood = TradeGoods.All[(int)(StableHash.Fnv1a64(town.Id) % (ulong)TradeGoods.All.Count)];
						// Reward works out to BasePrice*10 + 100; a BasePrice of 40 gives 500.
						State.Contracts.Add(new ContractState { Id = prefix + "delivery", Kind = ContractKind.Delivery,
							IssuerSettlementId = town.Id, IssuerClanId = town.OwnerClanId, IssuerNotableId = issuer, TargetSettlementId = dest.Id, GoodId = deliveryGood.Id,
							Quantity = 4, Reward = deliveryGood.BasePrice * 4L * 5L / 2L + 100L, OfferedDay = weeks * 7L,
							DeadlineMinute = (weeks * 7L + 7L) * 1440L,
							Description = "Supply " + 4 + " " + deliveryGood.Name.ToLowerInvariant() + " to " + dest.Name + ". Buy it or bring your own." });
						offersChanged = true;
					}
					// Bounties: the nearest hostile roaming bandit party within 45 map units (hideout guards don't count).
					Party refParty = State.ActiveParties.Where(x => x.Kind == PartyKind.Bandit && string.IsNullOrEmpty(x.HideoutGuardOf) && State.AreHostile(State.PlayerClan, State.Clans.Get(x.ClanId))).Where(x => Vec2.Distance(town.Position, x.Position) <= 45.0).OrderBy(x => Vec2.Distance(town.Position, x.Position)).ThenBy(x => x.Id, System.StringComparer.Ordinal).FirstOrDefault();
					// Posted only if such a party exists when the week's offers are built; the
					// reward is a flat 315 whichever party it is.
					if (refParty != null && !State.Contracts.Any(x => x.Id == prefix + "bounty") && MakeContractSpace(weeks))
					{
						State.Contracts.Add(new ContractState { Id = prefix + "bounty", Kind = ContractKind.BanditBounty,
							IssuerSettlementId = town.Id, IssuerClanId = town.OwnerClanId, IssuerNotableId = issuer, TargetPartyId = refParty.Id,
							Reward = 315L, OfferedDay = weeks * 7L,
							DeadlineMinute = (weeks * 7L + 7L) * 1440L,
							Description = "Defeat " + refParty.Name + " and return to " + town.Name + "." });
						offersChanged = true;
					}
				}
			}
			if (offersChanged) State.Touch();
		}

		/// <summary>
		/// Below 60 entries it always succeeds. At 60 or more it removes the oldest entry that is
		/// not active, holds no escrow and comes from an earlier week (ties broken by id), then
		/// succeeds. If there is no such entry, it returns false and the caller skips that offer.
		/// Active jobs, escrow holders and this week's offers are never removed.
		/// </summary>
		internal bool MakeContractSpace(long week)
		{
			if (State.Contracts.Count < 60) return true;
			ContractState drop = State.Contracts.Where(x => x.Status != ContractStatus.Active && x.Escrow == 0 && x.OfferedDay / 7L < week).OrderBy(x => x.OfferedDay).ThenBy(x => x.Id, System.StringComparer.Ordinal).FirstOrDefault();
			if (drop == null) return false;
			State.Contracts.Remove(drop); return true;
		}

		/// <summary>
		/// Open offers issued by the settlement that CompanionMeetingSettlement(false) returns,
		/// ordered by kind then id; the result is empty when that call returns null.
		/// </summary>
		public IEnumerable<ContractState> CurrentContractOffers()
		{
			Settlement town = C.CompanionMeetingSettlement(false);
			if (town == null) return Enumerable.Empty<ContractState>();
			return State.Contracts.Where(x => x.Status == ContractStatus.Available && x.IssuerSettlementId == town.Id && x.DeadlineMinute > State.Clock.Minute).OrderBy(x => x.Kind).ThenBy(x => x.Id, System.StringComparer.Ordinal).ToList();
		}

		/// <summary>
		/// A null settlement, a missing, eliminated or bandit owner, or an owner hostile to the
		/// player clan all count as unfriendly.
		/// </summary>
		internal bool ContractFriendlySettlement(Settlement settlement) { Clan owner = settlement == null ? null : State.Clans.Get(settlement.OwnerClanId); return owner != null && !owner.IsEliminated && !owner.IsBandit && !State.AreHostile(State.PlayerClan, owner); }

		// Full validation used at accept and complete time (the target party handling is at the call sites, which differ).
		internal string ContractValidityReason(ContractState contract)
		{
			// Returns an empty string when the contract is valid, otherwise the first failing
			// reason. The deadline is checked last, and AbandonContract and DailyContracts compare
			// against its exact text, so that message must stay identical in all three places.
			Settlement issuer = State.Settlements.Get(contract.IssuerSettlementId);
			// A null issuer fails ContractFriendlySettlement first, so issuer is non-null below; a
			// change of owner also invalidates the job.
			if (!ContractFriendlySettlement(issuer) || issuer.OwnerClanId != contract.IssuerClanId) return "The issuer can't honour this any more.";
			if (contract.IssuerClanId == State.PlayerClanId) return "Your own clan can't hire you.";
			// Skipped when no notable id was recorded; otherwise that notable must be alive and
			// still at the issuing settlement.
			if (!string.IsNullOrEmpty(contract.IssuerNotableId) && !State.Notables.Any(x => x.Id == contract.IssuerNotableId && x.IsAlive && x.SettlementId == issuer.Id)) return "Whoever asked for this is gone.";
			if (IsCargoContract(contract))
			{
				if (contract.Kind == ContractKind.SettlementSupply && contract.TargetSettlementId != contract.IssuerSettlementId) return "This local supply request has an invalid destination.";
				Settlement target = State.Settlements.Get(contract.TargetSettlementId);
				if (!ContractFriendlySettlement(target)) return "The destination's gone.";
				if (contract.Quantity <= 0 || !TradeGoods.All.Any(x => x.Id == contract.GoodId)) return "This delivery is invalid.";
			}
			else if (contract.Kind == ContractKind.BanditBounty)
			{
				Party target = State.Parties.Get(contract.TargetPartyId);
				// Once Progress is set, the bounty stays valid even if the target party is
				// destroyed afterwards, so the player can still collect.
				if (contract.Progress == 0 && (target == null || target.Kind != PartyKind.Bandit || target.State == PartyState.Destroyed || target.State == PartyState.Disbanded)) return "Someone else got the bounty target.";
			}
			else return "Unknown contract type.";
			if (contract.DeadlineMinute <= State.Clock.Minute) return "This contract expired.";
			return "";
		}

		public static bool IsCargoContract(ContractState contract) { return contract != null && (contract.Kind == ContractKind.Delivery || contract.Kind == ContractKind.SettlementSupply); }

		public string ContractAcceptReason(string id)
		{
			// The first non-empty reason wins, and ContractValidityReason runs only after the
			// offer is known to exist and be available.
			string crr = C.DisguiseBlockReason(); if (crr.Length > 0) return crr;
			string src = C.CargoCommandReason(); if (src.Length > 0) return src;
			ContractState contract = State.Contracts.FirstOrDefault(x => x.Id == id); if (contract == null || contract.Status != ContractStatus.Available) return "That offer's gone.";
			Settlement issuer0 = C.CompanionMeetingSettlement(false); if (issuer0 == null || issuer0.Id != contract.IssuerSettlementId) return "Accept it where it was offered.";
			src = ContractValidityReason(contract); if (src.Length > 0) return src;
			if (State.Contracts.Count(x => x.Status == ContractStatus.Active) >= 3) return "Three contracts at a time. Finish one first.";
			// The validity check already required the issuer clan to exist and match IssuerClanId,
			// so this Get is non-null.
			if (contract.Reward <= 0 || State.Clans.Get(contract.IssuerClanId).Gold < contract.Reward) return "They can't pay what they promised.";
			return "";
		}

		public CommandResult AcceptContract(string id)
		{
			string reason = ContractAcceptReason(id);
			if (reason.Length > 0) return CommandResult.Fail(reason);
			ContractState contract = State.Contracts.First(x => x.Id == id);
			// The issuer pays the whole reward up front; Escrow records it so that every later
			// path pays it out or returns it exactly once.
			State.Transact(State.Clans.Get(contract.IssuerClanId), -contract.Reward, LedgerAccount.Quest, "Reward held until done", false);
			contract.Escrow = contract.Reward; // the issuer's reward is held in escrow until the job ends
			// The deadline restarts at seven days (10080 minutes) from acceptance, replacing the
			// end-of-week offer deadline.
			contract.Status = ContractStatus.Active; contract.WasAccepted = true; contract.DeadlineMinute = State.Clock.Minute + 7 * 24 * 60;
			State.AddLog(LogCategory.Info, "Accepted: " + contract.Description, contract.IssuerSettlementId);
			State.Touch(); return CommandResult.Success("Accepted. You have seven days.");
		}

		public string ContractCompleteReason(string id)
		{
			string crr = C.CargoCommandReason(); if (crr.Length > 0) return crr;
			ContractState contract = State.Contracts.FirstOrDefault(x => x.Id == id);
			if (contract == null || contract.Status != ContractStatus.Active) return "That contract isn't active.";
			string reason = ContractValidityReason(contract); if (reason.Length > 0) return reason;
			Settlement here = C.CompanionMeetingSettlement(false);
			// Cargo jobs are handed in at the target settlement, bounties back at the issuer.
			string endingTown = IsCargoContract(contract) ? contract.TargetSettlementId : contract.IssuerSettlementId;
			if (here == null || here.Id != endingTown) return "Visit " + State.Settlements.Get(endingTown)?.Name + " to complete this contract.";
			if (contract.Escrow != contract.Reward || contract.Escrow <= 0) return "The contract has no valid reward escrow.";
			// Refuses a payout that would overflow the player clan's gold.
			if (State.PlayerClan.Gold > long.MaxValue - contract.Escrow) return "Your treasury can't take the reward.";
			if (IsCargoContract(contract))
			{
				if (C.CargoCount(State.PlayerParty, contract.GoodId) < contract.Quantity) return "Bring " + contract.Quantity + " units of the requested cargo.";
				// Market stock after delivery may not exceed 500: with 497 in stock and a quantity
				// of 4, 497 > 496 refuses the hand-in.
				if (C.MarketStock(here, contract.GoodId) > 500 - contract.Quantity) return "The market there has no room for it.";
			}
			else if (contract.Progress <= 0) return "Beat the named bandits first.";
			return "";
		}

		public CommandResult CompleteContract(string id)
		{
			string reason = ContractCompleteReason(id);
			if (reason.Length > 0) return CommandResult.Fail(reason);
			ContractState contract = State.Contracts.First(x => x.Id == id);
			if (IsCargoContract(contract))
			{
				// ContractCompleteReason guaranteed at least Quantity units, so left is never
				// negative; a used-up good is removed from the cargo dictionary rather than kept
				// at zero.
				int left = C.CargoCount(State.PlayerParty, contract.GoodId) - contract.Quantity;
				if (left == 0) State.PlayerParty.Cargo.Remove(contract.GoodId); else State.PlayerParty.Cargo[contract.GoodId] = left;
				Settlement there = State.Settlements.Require(contract.TargetSettlementId);
				there.Market.Stock[contract.GoodId] = C.MarketStock(there, contract.GoodId) + contract.Quantity;
			}
			// Escrow is zeroed right after the payout so the sweep in DailyContracts can't also
			// return it to the issuer.
			State.Transact(State.PlayerClan, contract.Escrow, LedgerAccount.Quest, "Contract completed", false); contract.Escrow = 0;
			contract.Status = ContractStatus.Completed;
			C.GrantSkillExperience(State.PlayerHero, IsCargoContract(contract) ? "trade" : "leadership", 20.0, true);
			// A delivery to another settlement also raises relation with that settlement's
			// notable; supply jobs and bounties affect only the issuer's notable.
			if (!string.IsNullOrEmpty(contract.IssuerNotableId)) { C.AdjustNotableRelation(contract.IssuerNotableId, 5, "contract completed"); if (contract.Kind == ContractKind.Delivery && contract.TargetSettlementId != contract.IssuerSettlementId) C.AdjustNotableRelation(C.SettlementNotable(contract.TargetSettlementId)?.Id, 5, "supplies delivered"); }
			State.PlayerClan.Renown++;
			State.AddLog(LogCategory.Economy, "Contract completed for " + contract.Reward + " denars: " + contract.Description, contract.IssuerSettlementId);
			State.Touch(); return CommandResult.Success("Contract completed: " + contract.Reward + " denars.");
		}

		public string ContractAbandonReason(string id)
		{
			string src = C.CargoCommandReason();
			if (src.Length > 0) return src;
			ContractState contract = State.Contracts.FirstOrDefault(x => x.Id == id);
			if (contract == null || contract.Status != ContractStatus.Active) return "That contract isn't active.";
			return "";
		}

		public CommandResult AbandonContract(string id)
		{
			string reason = ContractAbandonReason(id);
			if (reason.Length > 0) return CommandResult.Fail(reason);
			ContractState contract = State.Contracts.First(x => x.Id == id);
			string warning = ContractValidityReason(contract);
			RefundContract(contract); contract.Status = ContractStatus.Cancelled;
			// The warning was taken before the refund and status change. A job that is still valid
			// or merely expired costs 2 relation, while one invalidated on the issuer's side costs
			// nothing.
			if (warning.Length == 0 || warning == "This contract expired.") C.AdjustNotableRelation(contract.IssuerNotableId, -2, "contract abandoned"); // walking away from a valid job costs you with the issuer
			State.AddLog(LogCategory.Info, "Abandoned: " + contract.Description, contract.IssuerSettlementId);
			State.Touch(); return CommandResult.Success("Contract dropped; the reward went back to the issuer.");
		}

		// Returns any remaining escrow to the issuer. Safe to call repeatedly (escrow is zeroed).
		internal void RefundContract(ContractState contract)
		{
			// If the issuer clan is gone or its gold would overflow, Escrow is left as it is and
			// the daily sweep tries again.
			Clan issuer = State.Clans.Get(contract.IssuerClanId);
			if (issuer != null && contract.Escrow > 0 && issuer.Gold <= long.MaxValue - contract.Escrow) { State.Transact(issuer, contract.Escrow, LedgerAccount.Quest, "Unused contract escrow returned", false); contract.Escrow = 0; }
		}

		public void DailyContracts()
		{
			bool contractChanged = false;
			// Iterates a copy because statuses change inside the loop; any invalid active job
			// fails and is refunded, but only expiry lowers relations.
			foreach (ContractState contract in State.Contracts.Where(x => x.Status == ContractStatus.Active).ToList())
			{
				string problem = ContractValidityReason(contract);
				if (problem.Length == 0) continue;
				RefundContract(contract);
				contract.Status = ContractStatus.Failed;
				// Letting a contract run out sours the issuer.
				if (problem == "This contract expired.") C.AdjustNotableRelation(contract.IssuerNotableId, -2, "contract expired");
				State.AddLog(LogCategory.Info, "Contract closed: " + problem + " " + contract.Description, contract.IssuerSettlementId);
				contractChanged = true;
			}
			// Return escrow still held by contracts that are no longer active.
			foreach (ContractState done in State.Contracts.Where(x => x.Status != ContractStatus.Active && x.Escrow > 0).ToList()) { long before = done.Escrow; RefundContract(done); if (before != done.Escrow) contractChanged = true; }
			if (contractChanged) State.Touch();
			// Runs every day, but the week-keyed ids mean offers are added only once per week.
			RefreshContractOffers();
		}

		// Marks active bandit bounties as fulfilled when their target fought on the losing side of a battle the player won.
		public void RecordContractBattle(Encounter encounter, BattleResult result, BattleReport report)
		{
			// Continues only when the player party fought on the player's side, the battle had a
			// winner, and that winner was the player's side; draws and losses leave bounties
			// untouched.
			if (encounter == null || result == null || report == null || !encounter.PlayerInvolved || !encounter.PartiesOn(encounter.PlayerSide).Contains(State.PlayerPartyId) ||
				(result.Winner != WinnerSide.Attacker && result.Winner != WinnerSide.Defender) ||
				((result.Winner == WinnerSide.Attacker) != (encounter.PlayerSide == BattleSide.Attacker))) return;
			BattleSide losingSide = result.Winner == WinnerSide.Attacker ? BattleSide.Defender : BattleSide.Attacker;
			foreach (ContractState contract in State.Contracts.Where(x => x.Status == ContractStatus.Active && x.Kind == ContractKind.BanditBounty && x.Progress == 0))
			{
				if (contract.DeadlineMinute <= State.Clock.Minute) continue;
				// The target must appear on the losing side both in the encounter and in the
				// battle report.
				if (!encounter.PartiesOn(losingSide).Contains(contract.TargetPartyId)) continue;
				if (report.Parties.FirstOrDefault(x => x.PartyId == contract.TargetPartyId && x.Side == losingSide) == null) continue;
				// Progress 1 is what ContractCompleteReason requires for a bounty; the player
				// still has to reach the issuer before the deadline.
				contract.Progress = 1;
				report.Lines.Add("Bounty fulfilled: return to " + State.Settlements.Get(contract.IssuerSettlementId)?.Name + ".");
			}
		}
	}
}

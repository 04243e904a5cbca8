/*
 * Lets disloyal towns and castles build unrest, revolt into new rebel clans, and later see each
 * revolt settled. DailyRebellions runs at most once per campaign day. It raises or lowers each
 * fortified settlement's unrest, asks RebellionRiskReason whether the place may rise, and rolls a
 * chance before calling StartRebellion. It then passes every still-holding record to
 * AdvanceRebellion, which ends it through CrushRebellion, by joining a kindred kingdom, or by
 * recognition and peace. All of this lives in State.Rebellions, which EnsureRebellionFields must
 * set up first. DeveloperStartRebellion skips the loyalty, unrest and chance checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
	internal sealed class RebellionsSystem
	{
		private readonly TabsBannerlord.Core.Campaign.Campaign C;
		private ContentDatabase Content
		{
			get
			{
				return C.Content;
			}
		}
		private CampaignState State
		{
			get
			{
				return C.State;
			}
		}
		internal RebellionsSystem(TabsBannerlord.Core.Campaign.Campaign host)
		{
			C = host;
		}
		/// <summary>
		/// Can be called more than once: it fills only what is missing and calls Touch only if it
		/// changed something. Setting LastDay to today on first setup makes DailyRebellions skip
		/// the current day, so the first pass runs the next day. Unrest that is NaN, infinite or
		/// negative is reset to 0 so the min/max clamps in DailyRebellions keep working.
		/// </summary>
		public void EnsureRebellionFields()
		{
			bool changed = false;
			bool noState = State.Rebellions == null;
			if (noState)
			{
				State.Rebellions = new RebellionState();
				changed = true;
			}
			RebellionState r = State.Rebellions;
			bool noRecords = r.Records == null;
			if (noRecords)
			{
				r.Records = new List<RebellionRecord>();
				changed = true;
			}
			bool initialized = r.Initialized;
			if (!initialized)
			{
				r.Initialized = true;
				r.LastDay = State.Clock.Day;
				changed = true;
			}
			foreach (Settlement settlement in State.Settlements)
			{
				bool badUnrest = double.IsNaN(settlement.Unrest) || double.IsInfinity(settlement.Unrest) || settlement.Unrest < 0.0;
				if (badUnrest)
				{
					settlement.Unrest = 0.0;
					changed = true;
				}
			}
			if (changed)
			{
				State.Touch();
			}
		}
		public bool RebellionsEnabled
		{
			get
			{
				return C.Settings.Rebellions;
			}
		}
		/// <summary>
		/// Only the setting changes. RebellionRiskReason is the only place that reads it, so
		/// AdvanceRebellion keeps resolving existing records either way.
		/// </summary>
		public CommandResult SetRebellionsEnabled(bool on)
		{
			C.Settings.Rebellions = on;
			State.AddLog(LogCategory.Info, "Rebellions: " + (on ? "on." : "off."), Array.Empty<string>());
			State.Touch();
			return CommandResult.Success(on ? "Rebellions are on: disloyal towns and castles may rise." : "Rebellions are off: no town or castle will rise (those already in revolt carry on).");
		}
		/// <summary>
		/// Returns false for null, so callers can pass an unresolved Get result straight in.
		/// </summary>
		internal static bool Fortified(Settlement s)
		{
			return s != null && (s.Type == SettlementType.Town || s.Type == SettlementType.Castle);
		}
		/// <summary>
		/// Daily unrest gain for a disloyal settlement. From 0, reaching the 7-day threshold takes
		/// 7 days, or 14 where the Bailiffs law applies at 0.5 a day.
		/// </summary>
		public double UnrestRate(Settlement s)
		{
			bool noBailiffs = !C.LawAt(s, KingdomLaw.Bailiffs);
			double result;
			if (noBailiffs)
			{
				result = 1.0;
			}
			else
			{
				result = 0.5;
			}
			return result;
		}
		/// <summary>
		/// Matches records of any outcome, so a clan stays a rebel clan in IsRebelClan after its
		/// rebellion is crushed, joined or recognised. A null state or list gives null, not an
		/// exception.
		/// </summary>
		public RebellionRecord RebellionOf(string clanId)
		{
			RebellionState r = State.Rebellions;
			RebellionRecord result;
			if (r == null)
			{
				result = null;
			}
			else
			{
				List<RebellionRecord> records = r.Records;
				result = ((records != null) ? records.FirstOrDefault((RebellionRecord r2) => r2.ClanId == clanId) : null);
			}
			return result;
		}
		public bool IsRebelClan(string clanId)
		{
			return RebellionOf(clanId) != null;
		}
		/// <summary>
		/// Returns an empty string only when the settlement may rise. Otherwise it returns the
		/// first blocking reason in this fixed order. The enabled setting is checked last, so while
		/// rebellions are off players still see the more specific reasons, and unrest still builds.
		/// </summary>
		public string RebellionRiskReason(Settlement s)
		{
			bool notFortified = !Fortified(s);
			string result;
			if(notFortified) { result = "Only towns and castles rise."; return result; }
			Clan clan = State.Clans.Get(s.OwnerClanId);
			bool unheld = clan == null || clan.IsBandit || clan.IsEliminated;
			if (unheld)
			{
				result = "Nobody holds it.";
			}
			else
			{
				bool loyal = s.Loyalty >= 25.0;
				if (loyal)
				{
					result = "Loyal enough (" + 25.0.ToString("0") + " or more).";
				}
				else
				{
					bool building = s.Unrest < 7.0;
					if (building)
					{
						result = "Unrest is building (" + s.Unrest.ToString("0.#") + " of " + 7.0.ToString("0") + " days).";
					}
					else
					{
						bool besieged = C.SiegeForSettlement(s.Id) != null;
						if (besieged)
						{
							result = "Under siege.";
						}
						else
						{
							bool guarded = OrderKeptBy(s) != null;
							if (guarded)
							{
								result = OrderKeptBy(s).Name + " keeps order there.";
							}
							else
							{
								// Rising needs militia strictly greater than healthy garrison
								// troops, e.g. militia 20 against 20 healthy is still held.
								bool garrisonHolds = s.Garrison.TotalHealthy >= s.Militia;
								if (garrisonHolds)
								{
									result = "The garrison (" + s.Garrison.TotalHealthy.ToString() + ") is a match for the militia (" + s.Militia.ToString() + ").";
								}
								else
								{
									bool disabled = !C.Settings.Rebellions;
									if (disabled)
									{
										result = "Rebellions are off in this campaign.";
									}
									else
									{
										result = "";
									}
								}
							}
						}
					}
				}
			}
			return result;
		}
		/// <summary>
		/// Any party inside the settlement keeps order if it is the player's party, whatever its
		/// faction. A lord or notable party counts only if its faction matches the owner clan's
		/// faction.
		/// </summary>
		internal Party OrderKeptBy(Settlement s)
		{
			string faction = State.FactionOf(State.Clans.Get(s.OwnerClanId));
			return State.Parties.FirstOrDefault((Party p) => p.State == PartyState.InSettlement && p.CurrentSettlementId == s.Id && (p.Id == State.PlayerPartyId || ((p.Kind == PartyKind.Lord || p.Kind == PartyKind.Notable) && State.FactionOfParty(p) == faction)));
		}
		internal void DailyRebellions()
		{
			RebellionState r = State.Rebellions;
			// The LastDay guard lets the pass run once per day even if it is called repeatedly. It
			// also keeps it idle until EnsureRebellionFields has run.
			bool skip = r == null || !r.Initialized || r.LastDay >= State.Clock.Day;
			if (!skip)
			{
				r.LastDay = State.Clock.Day;
				State.Touch();
				RandomStream rng = State.Random.Get("rebellions");
				// Settlements are copied and ordered by Id so random draws happen in the same
				// order each run. The copy also protects the loop when StartRebellion changes
				// ownership.
				foreach (Settlement settlement in State.Settlements.Where(Fortified).OrderBy((Settlement s) => s.Id, StringComparer.Ordinal).ToList<Settlement>())
				{
					bool disloyal = settlement.Loyalty < 25.0;
					if (disloyal)
					{
						settlement.Unrest = Math.Min(30.0, settlement.Unrest + UnrestRate(settlement));
					}
					else
					{
						// Loyal places lose 2 unrest a day, so a capped value of 30 takes 15 days
						// to clear.
						settlement.Unrest = Math.Max(0.0, settlement.Unrest - 2.0);
					}
					// The chance roll runs last, so random numbers are drawn only for eligible
					// settlements whose faction is not reserved.
					bool rises = RebellionRiskReason(settlement).Length <= 0 && !C.DiplomacyFactionReserved(State.FactionOf(State.Clans.Get(settlement.OwnerClanId))) && rng.Chance(0.35);
					if (rises)
					{
						StartRebellion(settlement, rng);
					}
				}
				// Records are filtered after today's revolts are added, so a rebellion started
				// today is advanced the same day. With zero days elapsed and its town still held,
				// it simply stays Holding.
				foreach (RebellionRecord record in (from x in r.Records
					where x.Outcome == RebellionOutcome.Holding
					select x).ToList<RebellionRecord>())
				{
					AdvanceRebellion(record);
				}
			}
		}
		/// <summary>
		/// Builds the rebel clan, leader and kin, turns militia into the new garrison, and seizes
		/// the town with its owner's bound villages. It then splits troops into a lord party,
		/// declares war on the former faction and stores a Holding record. The caller supplies the
		/// random stream.
		/// </summary>
		internal RebellionRecord StartRebellion(Settlement s, RandomStream rng)
		{
			Clan owner = State.Clans.Require(s.OwnerClanId);
			string Former = State.FactionOf(owner);
			CultureDef culture = (Content.Cultures.Get(s.CultureId) ?? Content.Cultures.Get(owner.CultureId));
			string cultureId = ((culture != null) ? culture.Id : null) ?? owner.CultureId;
			string rebelId;
			// Allocation repeats until the id clashes with neither an existing clan nor a kingdom,
			// since stances are keyed by these ids.
			do
			{
				rebelId = State.Ids.Allocate("clan.rebels");
			}
			while (State.Clans.Contains(rebelId) || State.Kingdoms.Contains(rebelId));
			Clan rebels = new Clan
			{
				Id = rebelId,
				Name = RebelClanName(s, culture),
				CultureId = cultureId,
				KingdomId = "",
				Gold = 1500L + (long)Math.Max(0.0, s.Prosperity),
				Renown = 50.0,
				Influence = 0.0
			};
			string color;
			if (culture == null)
			{
				color = null;
			}
			else
			{
				color = culture.Color;
			}
			rebels.Color = (color ?? "#7a2b2b");
			string symbol;
			if (culture == null)
			{
				symbol = null;
			}
			else
			{
				symbol = culture.Symbol;
			}
			rebels.Symbol = (symbol ?? "✊");
			State.Clans.Add(rebels);
			HashSet<string> usedNames = new HashSet<string>(State.Heroes.Select((Hero h) => h.Name), StringComparer.Ordinal);
			bool hasSurnames = State.Families != null && State.Families.ClanSurnames != null;
			// The surname entry is written before any hero of the clan is created, and it is
			// seeded by a hash of the clan id so it is the same on every run.
			if (hasSurnames)
			{
				State.Families.ClanSurnames[rebels.Id] = Wanderers.Surname(cultureId, StableHash.Fnv1a64("rebel surname|" + rebels.Id));
			}
			Hero hero = C.NewKin(rebels, rng.Chance(0.7) ? HeroSex.Male : HeroSex.Female, rng.Range(28, 46), s, rng, usedNames, true, cultureId);
			hero.Level = 8;
			rebels.LeaderHeroId = hero.Id;
			int kinCount = rng.Range(1, 3);
			for (int i = 0; i < kinCount; i++)
			{
				C.NewKin(rebels, rng.Chance(0.6) ? HeroSex.Male : HeroSex.Female, rng.Range(19, 40), s, rng, usedNames, true, cultureId);
			}
			// The old garrison is counted for the message and then wiped entirely.
			int garrisonLost = s.Garrison.TotalTroops;
			s.Garrison.Stacks.Clear();
			// The uprising raises 60% of the militia, with a floor of 12. Militia 20 raises 12
			// recruits and leaves 8 militia. Militia 5 raises round(7.2)=7 recruits and leaves 0.
			int militiaStrength = Math.Max(12, s.Militia);
			List<WeightedUnit> recruits = ((culture != null) ? culture.TownRecruits : null) ?? new List<WeightedUnit>();
			int raised = (int)Math.Round((double)militiaStrength * 0.6);
			for (int k = 0; k < raised; k++)
			{
				// A recruit with no weighted pool falls back to the culture's basic troop. Picks
				// whose unit id is empty or unknown are dropped, so the garrison can end up
				// smaller than raised.
				int pick = (recruits.Count == 0) ? -1 : rng.PickWeighted(recruits.Select((WeightedUnit w) => w.Weight).ToList<double>());
				string unitId = (pick >= 0) ? recruits[pick].Unit : ((culture != null) ? culture.BasicTroop : null);
				bool known = !string.IsNullOrEmpty(unitId) && C.UnitDef(unitId) != null;
				if (known)
				{
					s.Garrison.Add(unitId, 1, 0, 0);
				}
			}
			s.Militia = Math.Max(0, s.Militia - raised);
			// Villages bound to the town but held by other clans are left alone.
			List<Settlement> seized = (from x in State.Settlements
				where x.Id == s.Id || (x.Type == SettlementType.Village && x.BoundTo == s.Id && x.OwnerClanId == owner.Id)
				select x).ToList<Settlement>();
			foreach (Settlement s2 in seized)
			{
				C.ChangeSettlementOwner(s2, rebels.Id);
			}
			s.Loyalty = 65.0;
			s.Security = Math.Max(30.0, s.Security);
			s.Unrest = 0.0;
			Party party = C.CreateLordParty(hero, s);
			// Iterates a copied list, best tier first, so RemoveHealthy can change the garrison
			// during the loop. Transfers stop once the garrison is down to raised/2 healthy.
			// Example: raised 12 with 12 healthy in stacks of 5 and 7. The first stack moves 5,
			// the second moves 1, then moved is 0 and the loop breaks, leaving 6 in each.
			foreach (TroopStack troopStack in s.Garrison.Stacks.OrderByDescending((TroopStack x) => C.UnitDef(x.UnitId)?.Tier ?? 1).ThenBy((TroopStack x) => x.UnitId, StringComparer.Ordinal).ToList<TroopStack>())
			{
				int moved = Math.Min(troopStack.Healthy, Math.Max(0, s.Garrison.TotalHealthy - raised / 2));
				bool done = moved <= 0;
				if (done)
				{
					break;
				}
				s.Garrison.RemoveHealthy(troopStack.UnitId, moved);
				party.Troops.Add(troopStack.UnitId, moved, 0, 0);
			}
			// A party with fewer than 3 combatants gets 8 basic troops, but only if the culture
			// defines one.
			bool understrength = C.PartyCombatants(party) < 3 && !string.IsNullOrEmpty((culture != null) ? culture.BasicTroop : null);
			if (understrength)
			{
				party.Troops.Add(culture.BasicTroop, 8, 0, 0);
			}
			State.SetStance(rebels.Id, Former, Stance.War);
			C.AdjustClanRelation(rebels.Id, owner.Id, -50);
			// The former liege also loses relation with the rebels, unless the owner is that ruler
			// already penalised above.
			Clan ruler = (State.Kingdoms.Get(Former) != null) ? C.ServiceRuler(Former) : null;
			bool otherRuler = ruler != null && ruler.Id != owner.Id;
			if (otherRuler)
			{
				C.AdjustClanRelation(rebels.Id, ruler.Id, -30);
			}
			RebellionRecord record = new RebellionRecord
			{
				Id = State.Ids.Allocate("rebellion"),
				ClanId = rebels.Id,
				SettlementId = s.Id,
				FormerOwnerClanId = owner.Id,
				FormerFactionId = Former,
				RoseDay = State.Clock.Day,
				Outcome = RebellionOutcome.Holding
			};
			State.Rebellions.Records.Add(record);
			string message = string.Concat(new string[]
			{
				s.Name,
				" has risen against ",
				owner.Name,
				"! ",
				hero.Name,
				" leads ",
				rebels.Name,
				", who now hold ",
				s.Name,
				(seized.Count > 1) ? " and its villages" : "",
				" and are at war with ",
				C.DiplomacyFactionName(Former),
				".",
				(garrisonLost > 0) ? (" The garrison of " + garrisonLost.ToString() + " was cut down.") : ""
			});
			State.AddLog(LogCategory.Politics, message, new string[] { s.Id, rebels.Id, owner.Id });
			// The event is a Rebellion when the player's clan or faction lost the town; otherwise
			// it is only Unrest.
			bool concernsPlayer = (owner.Id == State.PlayerClanId || Former == State.FactionOf(State.PlayerClan));
			C.Raise(concernsPlayer ? CampaignEventKind.Rebellion : CampaignEventKind.Unrest, message, owner.Id == State.PlayerClanId, new string[]
			{
				s.Id,
				rebels.Id
			});
			C.OnDiplomacyChanged();
			State.Touch();
			return record;
		}
		/// <summary>
		/// Names repeat with a counter starting at 2: "X Rebels", then "X Rebels 2", then "X Rebels
		/// 3".
		/// </summary>
		internal string RebelClanName(Settlement s, CultureDef culture)
		{
			string text = s.Name + " Rebels";
			int n = 2;
			while (State.Clans.Any((Clan c) => c.Name == text))
			{
				text = s.Name + " Rebels " + n.ToString();
				n++;
			}
			return text;
		}
		/// <summary>
		/// Checks run in priority order. First a vanished clan, then one that already has a
		/// kingdom. If either faction is reserved, nothing happens this day. Next comes a clan with
		/// no fortified holding and no siege, then joining after 30 days, then recognition after
		/// 60. For a rise on day 100, joining is tried from day 130 and recognition from day 160.
		/// </summary>
		internal void AdvanceRebellion(RebellionRecord record)
		{
			Clan clan = State.Clans.Get(record.ClanId);
			bool gone = clan == null || clan.IsEliminated;
			if (gone)
			{
				// Closing as Crushed here skips CrushRebellion's cleanup, since the clan is
				// already gone.
				EndRebellion(record, RebellionOutcome.Crushed, "");
			}
			else
			{
				bool joined = !string.IsNullOrEmpty(clan.KingdomId);
				if (joined)
				{
					EndRebellion(record, RebellionOutcome.JoinedKingdom, clan.KingdomId);
				}
				else
				{
					bool reserved = C.DiplomacyFactionReserved(clan.Id) || C.DiplomacyFactionReserved(record.FormerFactionId);
					if (!reserved)
					{
						// Holding no town or castle is not enough while a siege still runs at one
						// of the clan's settlements.
						bool lost = !State.Settlements.Any((Settlement s) => Fortified(s) && s.OwnerClanId == clan.Id) && SiegeForClan(clan.Id) == null;
						if (lost)
						{
							CrushRebellion(record, clan);
						}
						else
						{
							long days = State.Clock.Day - record.RoseDay;
							bool longEnough = days >= 30L;
							if (longEnough)
							{
								Settlement home = State.Settlements.Where((Settlement s) => Fortified(s) && s.OwnerClanId == clan.Id).OrderBy((Settlement s) => s.Id, StringComparer.Ordinal).FirstOrDefault<Settlement>();
								// Candidate kingdoms share the clan's culture, are not the former
								// faction or player-ruled, and have a living, unreserved ruler.
								// The nearest wins, measured from any of its fortified settlements
								// to the rebels' home. A kingdom with no fortified settlement
								// sorts last at double.MaxValue, and ties go by ordinal Id. With
								// no home, every distance is 0, so Id alone decides.
								Kingdom kingdom = State.Kingdoms.Where((Kingdom k) => !k.IsEliminated && k.CultureId == clan.CultureId && k.Id != record.FormerFactionId && k.RulerClanId != State.PlayerClanId && C.LivingDiplomacyRuler(k.Id) != null && !C.DiplomacyFactionReserved(k.Id))
									.OrderBy((Kingdom k) => (home != null) ? State.Settlements.Where((Settlement s) => Fortified(s) && State.Clans.Get(s.OwnerClanId)?.KingdomId == k.Id).Select((Settlement s) => Vec2.Distance(s.Position, home.Position)).DefaultIfEmpty(double.MaxValue).Min() : 0.0)
									.ThenBy((Kingdom k) => k.Id, StringComparer.Ordinal)
									.FirstOrDefault<Kingdom>();
								bool found = kingdom != null;
								if (found)
								{
									C.ClearClanIndependentDiplomacy(clan.Id);
									clan.KingdomId = kingdom.Id;
									clan.Influence = 0.0;
									C.RecordClanAllegiance(clan, "", kingdom.RulerClanId, ClanAllegianceChange.Swore, 0L);
									C.AdjustClanRelation(clan.Id, kingdom.RulerClanId, 20);
									string text = string.Concat(new string[]
									{
										clan.Name,
										" of ",
										home?.Name ?? "the rebellion",
										" swore fealty to ",
										kingdom.Name,
										", bringing ",
										home?.Name ?? "their holdings",
										" into the realm",
										State.AtWar(kingdom.Id, record.FormerFactionId) ? (", already at war with " + C.DiplomacyFactionName(record.FormerFactionId) + ".") : "."
									});
									State.AddLog(LogCategory.Politics, text, new string[]
									{
										clan.Id,
										kingdom.Id
									});
									C.Raise(CampaignEventKind.Info, text, false, new string[]
									{
										clan.Id,
										kingdom.Id
									});
									EndRebellion(record, RebellionOutcome.JoinedKingdom, kingdom.Id);
									C.OnDiplomacyChanged();
									// Returning here keeps a clan that has just joined a kingdom
									// from also being recognised.
									return;
								}
							}
							// A rebellion against the player's own faction is never recognised
							// here. It ends only by being crushed or joining a kingdom.
							bool recognise = days >= 60L && record.FormerFactionId != State.FactionOf(State.PlayerClan) && State.AtWar(clan.Id, record.FormerFactionId);
							if (recognise)
							{
								State.SetStance(clan.Id, record.FormerFactionId, Stance.Peace);
								C.AddDiplomacyTruce(clan.Id, record.FormerFactionId, "", "", 0L);
								string text2 = C.DiplomacyFactionName(record.FormerFactionId) + " recognised " + clan.Name + " after " + days.ToString() + " days of rebellion; they are at peace.";
								State.AddLog(LogCategory.Politics, text2, new string[]
								{
									clan.Id,
									record.FormerFactionId
								});
								EndRebellion(record, RebellionOutcome.Recognised, "");
								C.OnDiplomacyChanged();
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Finds a siege that has not ended at any settlement the clan owns, not only at the
		/// rebels' original town.
		/// </summary>
		internal SiegeState SiegeForClan(string clanId)
		{
			return State.Sieges.FirstOrDefault((SiegeState s) => s.Stage != SiegeStage.Ended && State.Settlements.Get(s.SettlementId)?.OwnerClanId == clanId);
		}
		/// <summary>
		/// A null kingdom id is stored as an empty string.
		/// </summary>
		internal void EndRebellion(RebellionRecord record, RebellionOutcome outcome, string kingdomId)
		{
			record.Outcome = outcome;
			record.EndedDay = State.Clock.Day;
			record.KingdomId = (kingdomId ?? "");
			State.Touch();
		}
		/// <summary>
		/// Villages go back first, while the clan still exists. Each one returns to the owner of
		/// the town it is bound to, or else to the former owner. If neither is a live, non-bandit
		/// clan, the village stays with the rebels. Lord parties caught in an encounter are not
		/// disbanded.
		/// </summary>
		internal void CrushRebellion(RebellionRecord record, Clan clan)
		{
			foreach (Settlement village in (from s in State.Settlements
				where s.OwnerClanId == clan.Id && !Fortified(s)
				select s).ToList<Settlement>())
			{
				Settlement town = State.Settlements.Get(village.BoundTo);
				Clan owner = State.Clans.Get(((town != null) ? town.OwnerClanId : null) ?? "");
				bool invalid = owner == null || owner.IsEliminated || owner.IsBandit || owner.Id == clan.Id;
				if (invalid)
				{
					owner = State.Clans.Get(record.FormerOwnerClanId);
				}
				bool valid = owner != null && !owner.IsEliminated && !owner.IsBandit;
				if (valid)
				{
					C.ChangeSettlementOwner(village, owner.Id);
				}
			}
			foreach (Party party in (from p in State.Parties
				where p.ClanId == clan.Id && p.Kind == PartyKind.Lord && p.State != PartyState.Destroyed && p.State != PartyState.Disbanded
				where string.IsNullOrEmpty(p.EncounterId)
				select p).ToList<Party>())
			{
				C.DisbandLordParty(party, "the rebellion was crushed");
			}
			foreach (Hero hero in (from h in State.Heroes
				where h.ClanId == clan.Id && (h.State == HeroState.Active || h.State == HeroState.Inactive)
				select h).ToList<Hero>())
			{
				C.HeroDies(hero, "in exile");
			}
			clan.IsEliminated = true;
			C.ClearClanIndependentDiplomacy(clan.Id);
			string text = "The rebellion of " + (State.Settlements.Get(record.SettlementId)?.Name ?? clan.Name) + " has been crushed; " + clan.Name + " are no more. Their surviving lords fled into exile.";
			State.AddLog(LogCategory.Politics, text, new string[] { clan.Id, record.SettlementId });
			C.Raise(CampaignEventKind.Info, text, false, new string[]
			{
				record.SettlementId
			});
			EndRebellion(record, RebellionOutcome.Crushed, "");
			C.OnDiplomacyChanged();
		}
		/// <summary>
		/// Validation stops at the first failing check, and the order decides which message is
		/// shown. Unlike the daily pass, loyalty, unrest, order keepers, garrison, the enabled
		/// setting and the chance roll are all ignored. A null settlement fails the fortified
		/// check.
		/// </summary>
		public CommandResult DeveloperStartRebellion(string settlementId)
		{
			string reason = C.DeveloperCampaignReason();
			bool refused = reason.Length > 0;
			CommandResult result;
			if (refused) { result = CommandResult.Fail(reason); return result; }
			Settlement settlement = State.Settlements.Get(settlementId);
			bool notFortified = !Fortified(settlement);
			if (notFortified) { result = CommandResult.Fail("Choose a town or castle."); return result; }
			Clan clan = State.Clans.Get(settlement.OwnerClanId);
			bool unheld = clan == null || clan.IsBandit || clan.IsEliminated;
			if (unheld) { result = CommandResult.Fail("Nobody holds " + settlement.Name + "."); return result; }
			bool besieged = C.SiegeForSettlement(settlement.Id) != null;
			if (besieged) { result = CommandResult.Fail(settlement.Name + " is under siege."); return result; }
			bool playerInside = State.PlayerParty?.CurrentSettlementId == settlement.Id && State.PlayerParty.State == PartyState.InSettlement;
			if (playerInside) { result = CommandResult.Fail("Leave " + settlement.Name + " first."); return result; }
			bool reserved = C.DiplomacyFactionReserved(State.FactionOf(clan));
			if (reserved) { result = CommandResult.Fail("Wait for " + clan.Name + "'s battles to finish."); return result; }
			// StartRebellion adds to State.Rebellions.Records, so the state is set up first if it
			// is missing.
			bool notReady = State.Rebellions == null || !State.Rebellions.Initialized;
			if (notReady) { EnsureRebellionFields(); }
			RebellionRecord rebellionRecord = StartRebellion(settlement, State.Random.Get("rebellions"));
			result = CommandResult.Success("Developer: " + settlement.Name + " rose; " + State.Clans.Get(rebellionRecord.ClanId).Name + " hold it.");
			return result;
		}
	}
}

/*
 * Forecasts a mercenary's retainer pay, moves settlements between clans while cancelling raids on
 * them and updating their governor, management and notable, and passes player allegiance changes
 * on to the diplomacy refresh.
 */
namespace TabsBannerlord.Core.Campaign;
using System;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
internal sealed class AllegianceSystem
{
    private readonly Campaign C;
    internal AllegianceSystem(Campaign host) { C = host; }
    private State.CampaignState State => C.State;
    /// <summary>
    /// Returns 0 unless the player is in an active mercenary contract with the service kingdom
    /// before its end day, under a ruler clan that is not the player's. Otherwise it returns 50,
    /// capped by the ruler's non-negative gold and by the room left in the player's gold. For
    /// example, a ruler holding 30 gives 30.
    /// </summary>
    public double ServiceRetainerForecast()
    {
        State.ClanServiceState? service = State.ClanService;
        State.Clan? player = State.PlayerClan;
        if (service is null || !service.Initialized
            || service.Kind != ClanServiceKind.Mercenary
            || player is null || player.IsEliminated || player.KingdomId != service.KingdomId
            || State.Clock.Day >= service.EndsDay)
            return 0d;
        State.Clan? ruler = C.ServiceRuler(service.KingdomId);
        return ruler is null || ruler.Id == player.Id ? 0d : Math.Min(50L, Math.Min(Math.Max(0, ruler.Gold), long.MaxValue - player.Gold));
    }
    /// <summary>
    /// Throws when the settlement is not the registered instance, is a hideout, or the new owner is
    /// unknown, bandit or eliminated. A transfer to the current owner does nothing. Otherwise,
    /// raids on the settlement are cancelled before the governor, management and notable follow the
    /// new owner.
    /// </summary>
    public void ChangeSettlementOwner(Settlement settlement, string ownerClanId)
    {
        State.Clan? newOwner = State.Clans.Get(ownerClanId);
        if (settlement is null || State.Settlements.Get(settlement.Id) != settlement
            || settlement.Type == SettlementType.Hideout || newOwner is null
            || newOwner.IsBandit || newOwner.IsEliminated)
            throw new InvalidOperationException("Invalid settlement ownership transfer.");
        if (settlement.OwnerClanId == ownerClanId)
            return;
        settlement.OwnerClanId = ownerClanId;
        foreach (Party attacker in State.Parties.Where(p => p.ActiveRaid?.SettlementId == settlement.Id || p.Order.Kind == OrderKind.Raid && p.Order.TargetId == settlement.Id).ToList())
            C.CancelRaid(attacker, "the village changed hands", giveUp: true);
        C.ReleaseSettlementGovernor(settlement, "their holding changed hands");
        C.SyncSettlementManagementOwner(settlement);
        NotableState? notable = C.SettlementNotable(settlement.Id);
        if (notable is not null) notable.OwnerClanId = ownerClanId;
        State.Touch();
    }
    public void OnPlayerAllegianceChanged() => C.OnDiplomacyChanged();
}

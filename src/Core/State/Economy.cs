/*
 * The economy's saved state: market gold, caravans, workshops, the job board's contracts and the
 * party fields trade and food need. Plain data; the economy systems hold the rules.
 */
using System;
using System.Collections.Generic;

namespace TabsBannerlord.Core.State
{
    /// <summary>The board and the panel name an open offer and a delivery two ways; each pair is one value.</summary>
    public enum ContractStatus { Available, Active, Completed, Failed, Cancelled, Offered = Available }
    public enum ContractKind { SettlementSupply, Delivery, BanditBounty, DeliverCargo = Delivery }

    public sealed partial class MarketState
    {
        /// <summary>What the settlement's merchants can pay out.</summary>
        public long Gold;
        /// <summary>Stock and gold have been laid down.</summary>
        public bool Initialized;
    }

    public sealed partial class Party
    {
        public string DestinationSettlementId = "", MerchantTownId = "";
        /// <summary>Days in a row the party went short of food.</summary>
        public int StarvingDays;
    }

    /// <summary>A trading caravan and its books; its party is in State.Parties under PartyId.</summary>
    public sealed class CaravanState
    {
        public string Id = "", PartyId = "", OwnerClanId = "", HomeSettlementId = "", LastArrivalSettlementId = "";
        /// <summary>Trading, Returning, Recalled, Waiting, Disbanded or Lost.</summary>
        public string Status = "Trading";
        public long StartedMinute, LastArrivalMinute, LastTradeProfit, TotalTradeProfit;
        public bool Merchant, ClanCaravan, RecallRequested;
        /// <summary>What the cargo now carried cost to buy, by good.</summary>
        public SortedDictionary<string, long> CargoCosts = new SortedDictionary<string, long>(StringComparer.Ordinal);
        public bool IsActive { get { return Status != "Disbanded" && Status != "Lost"; } }
    }

    public sealed class WorkshopState
    {
        public string Id = "", OwnerClanId = "", SettlementId = "", SettlementOwnerClanId = "", TypeId = "";
        public string Status = "Ready";
        public bool Enabled = true;
        public long PurchasePrice, Capital, LastProfit, TotalProfit;
        /// <summary>The last day it ran; -1 before its first.</summary>
        public long LastDay = -1;
    }

    public sealed class ContractState
    {
        public string Id = "", IssuerSettlementId = "", IssuerClanId = "", IssuerNotableId = "";
        public string TargetSettlementId = "", TargetPartyId = "", GoodId = "", Description = "";
        public ContractKind Kind;
        public ContractStatus Status;
        public int Quantity, Progress;
        public long Reward, Escrow, OfferedDay, DeadlineMinute;
        public bool WasAccepted;
    }

    public sealed partial class CampaignState
    {
        public List<CaravanState> Caravans = new List<CaravanState>();
        public List<WorkshopState> Workshops = new List<WorkshopState>();
        public List<ContractState> Contracts = new List<ContractState>();
        /// <summary>The minute each AI clan's next caravan is due, by clan id.</summary>
        public SortedDictionary<string, long> ClanCaravanDue = new SortedDictionary<string, long>(StringComparer.Ordinal);
        /// <summary>What the goods in the player's cargo cost to buy, by good, so a sale knows its margin.</summary>
        public SortedDictionary<string, long> PlayerCargoCosts = new SortedDictionary<string, long>(StringComparer.Ordinal);
    }
}

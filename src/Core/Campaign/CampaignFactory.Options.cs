/*
 * The rest of the new-campaign factory: the choices a new campaign is made from, the plan for a
 * generated world of chosen realms, and the check on the names the player types.
 */
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign;

/// <summary>Everything the new-campaign screens choose.</summary>
public sealed class NewCampaignOptions
{
    public ulong Seed;
    public string ScenarioId = "", StartId = "", CampaignId = "", PlayerName = "", ClanName = "", PlayerCulture = "", PlayerHeroUnit = "";
    public HeroSex PlayerSex = HeroSex.Male;
    public string BannerColor = "", BannerEmblemColor = "", BannerSymbol = "";
    /// <summary>Realm cultures of a generated continent, built-in or custom; empty for the stock set.</summary>
    public List<string> Realms = new List<string>();
    public List<CustomFactionDef> CustomFactions = new List<CustomFactionDef>();
    public IDictionary<string, string> LifeStages = new SortedDictionary<string, string>(System.StringComparer.Ordinal);
    public int StartingAge;
    public SortedDictionary<string, int> CreationFocus = new SortedDictionary<string, int>(System.StringComparer.Ordinal);
    public string BackgroundId = "", TrainingId = "", TraitId = "", StartSettlementId = "";
    public bool DeveloperTools;
    public CampaignSettings Settings = new CampaignSettings();
    public HeroEquipmentState Looks;
}

/// <summary>A generated continent's realms, the custom content they need and the scenario made for them.</summary>
public sealed class RealmPlan
{
    public List<RealmSpec> Realms = new List<RealmSpec>();
    public CustomContent Custom = new CustomContent();
    public ScenarioDef Scenario;
}

public static partial class CampaignFactory
{
    public const int MaxNameLength = 32;

    /// <summary>
    /// Adds why a typed name cannot be used: empty (unless optional), longer than MaxNameLength
    /// once trimmed, or holding control characters or the angle brackets the interface reads as
    /// markup.
    /// </summary>
    internal static void ValidateName(string name, string what, bool optional, List<string> errors)
    {
        string n = (name ?? "").Trim();
        if (n.Length == 0) { if (!optional) errors.Add("Enter a " + what + " name."); return; }
        if (n.Length > MaxNameLength) errors.Add("The " + what + " name is too long (" + MaxNameLength + " characters at most).");
        if (n.Any(ch => char.IsControl(ch) || ch == '<' || ch == '>')) errors.Add("The " + what + " name cannot hold control characters or < >.");
    }
}

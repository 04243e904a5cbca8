using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin;

/// <summary>The war overlays on the map, split out of CampaignUi.</summary>
internal sealed class WarPanel
{
    private readonly CampaignUi Ui;

    internal WarPanel(CampaignUi host) { Ui = host; }

    private Core.Campaign.Campaign C => Ui.C;

    /// <summary>True when the player's clan is at war with this settlement's owner, bandits and hideouts aside.</summary>
    internal bool SettlementAtWar(Settlement s, Clan owner)
    {
        // Null input, hideouts and bandit owners never count as war targets.
        if (s == null || owner == null || s.Type == SettlementType.Hideout || owner.IsBandit) return false;
        var pc = C.State.PlayerClan;
        // With no player clan, nothing is at war.
        return pc != null && C.State.AreHostile(pc, owner);
    }

    internal void DrawEnemySettlementFrame(Vector2 pos, float size)
    {
        // pulse runs from 0.55 to 1.0 and back, about 1.25 s per full cycle. Unscaled time keeps
        // it moving when game time is paused or sped up.
        var pulse = 0.55f + 0.45f * Mathf.PingPong(Time.unscaledTime * 1.6f, 1f);
        var halo  = CampaignUi.WarRed;
        // Halo alpha runs from about 0.60 to 0.80.
        halo.a = 0.35f + 0.45f * pulse;
        Ui.Fill(new Rect(pos.x - size / 2 - 6, pos.y - size / 2 - 6, size + 12, size + 12), halo);
        // The solid 3.5 px ring is drawn after the 6 px halo so it sits on top of it.
        Ui.Fill(new Rect(pos.x - size / 2 - 3.5f, pos.y - size / 2 - 3.5f, size + 7, size + 7),
                CampaignUi.WarRed);
    }

    /// <summary>An inked red sword badge riding the marker's corner.</summary>
    internal void DrawEnemySettlementBadge(Vector2 pos, float size)
    {
        // A 17 px badge set 10 px out from the marker's top-left corner, so it overhangs the
        // marker.
        var b = new Rect(pos.x - size / 2 - 10, pos.y - size / 2 - 10, 17, 17);
        Ui.Fill(b, Ui.Ink);
        Ui.Fill(new Rect(b.x + 1, b.y + 1, b.width - 2, b.height - 2), CampaignUi.WarRed);
        Ui.Icon(new Rect(b.x + 2, b.y + 2, 13, 13), UiIcon.Sword, Ui.Paper);
    }
}

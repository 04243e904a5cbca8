using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using UnityEngine;
using UnityEngine.Audio;

namespace TabsBannerlord.Core
{
    /// <summary>The "What's new" notes: one Release per version, newest last, each a list of (title, text).</summary>
    public static class WhatsNew
    {
        public sealed class Release
        {
            public string Version = "";
            public List<(string, string)> Items = new List<(string, string)>();
        }

        public static readonly List<Release> Notes = new List<Release>
        {
            new Release
            {
                Version = "0.3.0",
                Items =
                {
                    ("Bannerlord maps", "The mod's battlefields open in TABS's own sandbox: a castle siege, an open field, the arena, a town's streets or a castle. Pick one from the BANNERLORD MAPS button on the main menu."),
                    ("How each map looks", "Stone or log forts, winter, the time of day, breaches, towers and a ram for towns, and ground, hills, rivers, villages, ruins and camps for open fields."),
                },
            },
        };

        /// <summary>
        /// The releases newer than the one last seen. A first start with no saves shows nothing:
        /// there is nothing it changed for that player.
        /// </summary>
        public static List<Release> Pending(string lastSeen, bool hadSaves)
        {
            Version seen = Parse(lastSeen);
            if (seen == null && !hadSaves) return new List<Release>();
            return Notes.Where(r => seen == null || Parse(r.Version) > seen).OrderByDescending(r => Parse(r.Version)).ToList();
        }

        static Version Parse(string v) => System.Version.TryParse(v ?? "", out Version p) ? p : null;
    }
}

namespace TabsBannerlord.Core.Audio
{
    /// <summary>Where the player is, for the music.</summary>
    public enum MusicScene { Outside, CampaignMap, BattleLoading, Town, Tournament, Battle, Victory, Defeat, BattleFailed }

    /// <summary>A piece of music; None is silence.</summary>
    public enum MusicCue { None, Map, Town, Tournament, Battle, Siege, Victory, Defeat }

    public static class MusicCues
    {
        public static MusicCue Choose(MusicScene scene, bool siege, bool won) => scene switch
        {
            MusicScene.CampaignMap => MusicCue.Map,
            MusicScene.Town or MusicScene.BattleLoading => MusicCue.Town,
            MusicScene.Tournament => MusicCue.Tournament,
            MusicScene.Battle => siege ? MusicCue.Siege : MusicCue.Battle,
            MusicScene.Victory => MusicCue.Victory,
            MusicScene.Defeat => won ? MusicCue.Victory : MusicCue.Defeat,
            _ => MusicCue.None,
        };
    }
}

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Plays music from PluginDir/music: one file per cue named after it (map.ogg, battle.ogg…).
    /// None ship with this build and nothing is decoded here, so a cue without its clip is
    /// silent; the source and its mixer group still exist for the interface's sounds to join.
    /// </summary>
    internal sealed class MusicPlayer : IDisposable
    {
        readonly GameObject _host;
        readonly AudioSource _source;
        readonly Dictionary<MusicCue, AudioClip> _clips = new Dictionary<MusicCue, AudioClip>();
        MusicCue _playing = MusicCue.None;

        internal MusicPlayer(BannerlordPlugin plugin, string dir)
        {
            _host = new GameObject("TabsBannerlordMaps.Music");
            UnityEngine.Object.DontDestroyOnLoad(_host);
            _source = _host.AddComponent<AudioSource>();
            _source.loop = true; _source.playOnAwake = false;
            // The game's own music group, when it has one, so its music volume setting applies.
            MusicGroup = Resources.FindObjectsOfTypeAll<AudioMixerGroup>().FirstOrDefault(g => g.name == "Music");
            _source.outputAudioMixerGroup = MusicGroup;
        }

        internal AudioMixerGroup MusicGroup { get; }

        internal void Update(MusicCue cue, bool inMode, float volume)
        {
            if (!inMode) cue = MusicCue.None;
            _source.volume = Mathf.Clamp01(volume);
            if (cue == _playing) return;
            _playing = cue;
            _source.Stop();
            if (cue != MusicCue.None && _clips.TryGetValue(cue, out AudioClip clip)) { _source.clip = clip; _source.Play(); }
        }

        public void Dispose() { if (_host != null) UnityEngine.Object.Destroy(_host); }
    }

    /// <summary>
    /// The new campaign's opening card: who you are, where you start and what the scenario is
    /// about. A click, Enter, Space or Escape ends it, and it clears the plug-in's Intro itself.
    /// </summary>
    internal sealed class IntroPlayer : IDisposable
    {
        readonly BannerlordPlugin _p;
        readonly string _title, _text;
        readonly float _started;

        IntroPlayer(BannerlordPlugin plugin, string title, string text) { _p = plugin; _title = title; _text = text; _started = Time.unscaledTime; }

        internal static IntroPlayer Play(BannerlordPlugin plugin, Campaign campaign)
        {
            Hero hero = campaign?.State.PlayerHero;
            if (hero == null) return null;
            var scenario = campaign.Content.Scenarios.Get(campaign.State.ScenarioId);
            string where = campaign.State.Settlements.Get(campaign.State.PlayerParty?.CurrentSettlementId ?? "")?.Name ?? "";
            string text = (scenario?.Description ?? "") + (where.Length > 0 ? "\n\nYou set out from " + where + "." : "");
            return new IntroPlayer(plugin, hero.Name + " of " + (campaign.State.PlayerClan?.Name ?? ""), text.Trim());
        }

        internal void OnGUI()
        {
            float scale = Mathf.Min(UnityEngine.Screen.width / CampaignUi.RefW, UnityEngine.Screen.height / CampaignUi.RefH);
            Matrix4x4 was = GUI.matrix;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
            float w = UnityEngine.Screen.width / scale, h = UnityEngine.Screen.height / scale;
            float fade = Mathf.Clamp01((Time.unscaledTime - _started) / 1.5f);
            UiSkin.Fill(new Rect(0f, 0f, w, h), new Color(0f, 0f, 0f, 0.92f));
            var title = new GUIStyle(GUI.skin.label) { fontSize = 40, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            var body = new GUIStyle(GUI.skin.label) { fontSize = 20, alignment = TextAnchor.UpperCenter, wordWrap = true };
            title.normal.textColor = new Color(0.93f, 0.88f, 0.77f, fade);
            body.normal.textColor = new Color(0.85f, 0.8f, 0.7f, fade);
            GUI.Label(new Rect(w / 2f - 500f, h * 0.3f, 1000f, 60f), _title, title);
            GUI.Label(new Rect(w / 2f - 420f, h * 0.3f + 80f, 840f, 300f), _text, body);
            GUI.Label(new Rect(w / 2f - 300f, h - 80f, 600f, 30f), "Click to begin", body);
            Event e = Event.current;
            bool done = e.type == EventType.MouseDown
                || e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.Space || e.keyCode == KeyCode.Escape);
            GUI.matrix = was;
            if (!done || Time.unscaledTime - _started < 0.3f) return;
            e.Use();
            Dispose();
        }

        public void Dispose() { if (_p.Intro == this) _p.Intro = null; }
    }
}

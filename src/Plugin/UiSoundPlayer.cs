using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Audio;
using UnityEngine;
using UnityEngine.Audio;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Plays the interface's short sounds on one 2D source. Each sound is a short generated tone
    /// (the folder it is given is where recorded sounds would go; none ship). Requests made between
    /// frames are played on the next Update, one of each kind, and only while the mode is entered.
    /// </summary>
    internal sealed class UiSoundPlayer : IDisposable
    {
        readonly GameObject _host;
        readonly AudioSource _source;
        readonly Dictionary<UiSound, AudioClip> _clips = new Dictionary<UiSound, AudioClip>();
        readonly HashSet<UiSound> _pending = new HashSet<UiSound>();

        internal UiSoundPlayer(BannerlordPlugin plugin, string dir)
        {
            _host = new GameObject("TabsBannerlordMaps.UiSounds");
            UnityEngine.Object.DontDestroyOnLoad(_host);
            _source = _host.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.spatialBlend = 0f;
            foreach (UiSound s in Enum.GetValues(typeof(UiSound))) _clips[s] = Tone(s);
        }

        // A 60-120 ms decaying tone, pitched by kind: confirmations high, denials low.
        static AudioClip Tone(UiSound s)
        {
            (float hz, float secs) = s switch
            {
                UiSound.Confirm => (880f, 0.1f), UiSound.Accept => (1046f, 0.12f), UiSound.Deny => (196f, 0.12f),
                UiSound.Hint => (660f, 0.08f), UiSound.Close => (330f, 0.07f), UiSound.Open => (523f, 0.07f), _ => (1400f, 0.03f),
            };
            const int rate = 22050;
            int n = (int)(rate * secs);
            var data = new float[n];
            for (int i = 0; i < n; i++) data[i] = Mathf.Sin(2f * Mathf.PI * hz * i / rate) * (1f - (float)i / n) * 0.4f;
            AudioClip clip = AudioClip.Create("ui-" + s, n, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        internal void Request(UiSound sound) => _pending.Add(sound);

        internal void Update(bool inMode, float volume, AudioMixerGroup group = null)
        {
            if (group != null) _source.outputAudioMixerGroup = group;
            if (inMode && volume > 0f)
                foreach (UiSound s in _pending) _source.PlayOneShot(_clips[s], Mathf.Clamp01(volume));
            _pending.Clear();
        }

        public void Dispose()
        {
            if (_host != null) UnityEngine.Object.Destroy(_host);
            foreach (AudioClip c in _clips.Values) UnityEngine.Object.Destroy(c);
            _clips.Clear();
        }
    }

    /// <summary>
    /// The start screen's moving backdrop: a slow drift of light over the table. It asks for the
    /// fallback (the plain table) to be drawn under it, and reports Idle once it has not been drawn
    /// for a while, so CampaignUi can drop it.
    /// </summary>
    internal sealed class MenuBackdrop : IDisposable
    {
        readonly BannerlordPlugin _p;
        float _lastDrawn;
        internal MenuBackdrop(BannerlordPlugin plugin) { _p = plugin; _lastDrawn = Time.unscaledTime; }

        internal bool Idle => Time.unscaledTime - _lastDrawn > 5f;

        /// <summary>Draws the backdrop; false asks the caller to draw its own instead.</summary>
        internal bool Draw(float w, float h, Action fallback)
        {
            _lastDrawn = Time.unscaledTime;
            if (fallback == null) return false;
            fallback();
            float t = Time.unscaledTime * 0.05f;
            UiSkin.Fill(new Rect(0f, 0f, w, h), new Color(0f, 0f, 0f, 0.15f + 0.05f * Mathf.Sin(t * 6.28f)));
            return true;
        }

        public void Dispose() { }
    }
}

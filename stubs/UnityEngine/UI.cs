// Stand-in for the Unity engine (uGUI, TextMesh Pro, audio, navigation, Unity.Mathematics): RectTransform, CanvasGroup, AudioClip and AudioSource (samples kept, nothing heard), UnityEngine.UI, UnityEngine.EventSystems, TMPro, UnityEngine.Audio, UnityEngine.AI, Unity.Mathematics.float3, as plain components and data.
using System;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// RectTransform carries no size, anchors or pivot here, unlike Unity's, which adds those to
    /// Transform.
    /// </summary>
    public class RectTransform : Transform { }
    public class CanvasGroup : Component
    {
        public float alpha = 1f;
        public bool interactable = true, blocksRaycasts = true;
    }
}

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] _data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        /// <summary>
        /// The stream argument is ignored here, and the clip always holds its full sample buffer;
        /// Unity uses it to create a streamed clip.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples) { Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels)); return true; }
        public bool GetData(float[] data, int offsetSamples) { Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels)); return true; }
    }

    /// <summary>Plays nothing aloud: it only keeps time, so isPlaying is true for the clip's length (or for good when looping).</summary>
    public class AudioSource : Behaviour
    {
        float _startedAt = float.NegativeInfinity, _pausedAt = -1f, _until;
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend;
        public bool loop, mute, playOnAwake = true;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying => _pausedAt < 0 && (loop ? _startedAt > float.NegativeInfinity : Time.unscaledTime < _until);
        public float time => _startedAt == float.NegativeInfinity ? 0f : ((_pausedAt < 0 ? Time.unscaledTime : _pausedAt) - _startedAt) * pitch % Math.Max(1e-6f, clip?.length ?? 1f);
        public void Play() { _startedAt = Time.unscaledTime; _pausedAt = -1f; _until = _startedAt + (clip?.length ?? 0f) / Math.Max(0.01f, Math.Abs(pitch)); }
        public void Stop() { _startedAt = float.NegativeInfinity; _until = 0f; _pausedAt = -1f; }
        public void Pause() { if (isPlaying) _pausedAt = Time.unscaledTime; }
        public void UnPause() { if (_pausedAt >= 0) { var d = Time.unscaledTime - _pausedAt; _startedAt += d; _until += d; _pausedAt = -1f; } }
        public void PlayOneShot(AudioClip c) => PlayOneShot(c, 1f);
        /// <summary>
        /// volumeScale is ignored here, unlike Unity, where it scales the one-shot's loudness.
        /// </summary>
        public void PlayOneShot(AudioClip c, float volumeScale) { if (c != null) _until = Math.Max(_until, Time.unscaledTime + c.length); }
    }
}

namespace UnityEngine.UI
{
    public class Button : Behaviour
    {
        public bool interactable = true;
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        /// <summary>What a click on the button does (the host's stand-in for a pointer click).</summary>
        public void Press() { if (isActiveAndEnabled && interactable) onClick.Invoke(); }
    }
    public static class LayoutRebuilder
    {
        /// <summary>Layout is not computed here; children keep the positions they have.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
    public class EventSystem : UIBehaviour
    {
        /// <summary>The first live, enabled event system, as Unity picks it.</summary>
        public static EventSystem current => Object.FindObjectsOfType<EventSystem>().FirstOrDefault();
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Behaviour
    {
        public string text = "";
    }
    public class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f, stoppingDistance, radius = 0.5f;
        public bool isStopped;
        public Vector3 destination;
    }
}

namespace Unity.Mathematics
{
    public struct float3 : IEquatable<float3>
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static implicit operator float3(UnityEngine.Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator UnityEngine.Vector3(float3 v) => new UnityEngine.Vector3(v.x, v.y, v.z);
        public bool Equals(float3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is float3 f && Equals(f);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => "float3(" + x + "f, " + y + "f, " + z + "f)";
    }
}

/*
 * Plain data holders for character looks with no logic of their own: a LookRule names pieces to
 * remove, pieces to add and a voice, and a CultureLook groups one culture's hair, beard and voice
 * choices.
 */
using System.Collections.Generic;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// One rule for a look: the pieces it takes away, the pieces it adds and
    /// the voice it gives.
    /// </summary>
    internal sealed class LookRule
    {
        public List<string> Remove = new List<string>();
        public List<LookPiece> Add = new List<LookPiece>();
        public string Voice = "";
    }

    /// <summary>One piece of a look, with its scale and offset.</summary>
    internal sealed class LookPiece
    {
        public string Name = "";
        /// <summary>
        /// A new piece defaults to unit scale and zero offset.
        /// </summary>
        public UnityEngine.Vector3 Scale = UnityEngine.Vector3.one;
        public UnityEngine.Vector3 Offset = UnityEngine.Vector3.zero;
    }

    internal sealed class CultureLook
    {
        public LookPiece WomanHairCovered;
        public LookPiece ManHair;
        public LookPiece ManBeard;
        public List<LookPiece> WomanHair = new List<LookPiece>();
        // The voices a woman uses, and the one a man uses.
        public List<string> WomanVoice = new List<string>();
        public string ManVoice = "";
    }
}

using System;

namespace TabsBannerlord.Plugin
{
    /// <summary>The battlefields the sandbox maps screen offers.</summary>
    internal enum SandboxMapKind { Siege, Field, Arena, Town, Castle }

    /// <summary>The ground of an open field.</summary>
    internal enum FieldGround { Grass, Snow, Sand, Swamp, Ash }

    /// <summary>The woods' season or look on an open field.</summary>
    internal enum FieldFlavor { None, Summer, Autumn, Golden, Sakura, Volcanic }

    /// <summary>
    /// What the sandbox maps screen has chosen. Public fields, because the screen's buttons take
    /// them by ref; the launch works on a Clone so later clicks leave a running sandbox alone.
    /// </summary>
    internal sealed class SandboxMapOptions : ICloneable
    {
        public SandboxMapKind Kind = SandboxMapKind.Siege;
        public bool Timber, Snow, WorkingSiege = true, LeftBreach, RightBreach, LeftTower, RightTower = true, Ram = true, Artillery;
        public FieldGround Ground = FieldGround.Grass;
        public bool Hill = true, River, Village, Ruins, Camp;
        public FieldFlavor Flavor = FieldFlavor.Summer;
        public int Seed = 1, Hour = 12;

        internal static string Name(SandboxMapKind kind) => kind switch
        {
            SandboxMapKind.Siege => "Siege",
            SandboxMapKind.Field => "Open field",
            SandboxMapKind.Arena => "Arena",
            SandboxMapKind.Town => "Town",
            _ => "Castle",
        };

        internal string Label => Name(Kind).ToLowerInvariant() + (Snow && Kind != SandboxMapKind.Field ? " in winter" : "")
            + (Kind == SandboxMapKind.Field ? " (" + Ground.ToString().ToLowerInvariant() + ")" : "");

        public object Clone() => MemberwiseClone();
    }
}

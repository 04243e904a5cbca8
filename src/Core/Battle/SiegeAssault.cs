using System;

namespace TabsBannerlord.Core.Battle
{
    /// <summary>The fight for a town gate: a ram (of the strength given, 0 for none) or men with axes wear it
    /// down while they outnumber the defenders contesting it; Tick says when it breaks.</summary>
    public sealed class SiegeAssault
    {
        const double RamRate = 0.02, HandRate = 0.004;
        readonly double _ram;

        public SiegeAssault(double ram) { _ram = Math.Max(0, Math.Min(1, ram)); }

        public double GateIntegrity { get; private set; } = 1;
        public bool GateOpen { get; private set; }
        public bool HasRam => _ram > 0;
        public bool RamWorking { get; private set; }
        public bool GateWorking { get; private set; }

        /// <summary>Works the gate for dt seconds with crew men at it; true on the tick it breaks.</summary>
        public bool Tick(double dt, int crew, int contesting, bool fighting)
        {
            bool working = fighting && !GateOpen && crew > 0 && crew > contesting;
            RamWorking = working && HasRam;
            GateWorking = working && !HasRam;
            if (!working) return false;
            double rate = HasRam ? RamRate * (0.5 + 0.5 * _ram) * Math.Sqrt(crew) : HandRate * crew;
            GateIntegrity = Math.Max(0, GateIntegrity - rate * Math.Max(0, dt));
            if (GateIntegrity > 0) return false;
            GateOpen = true;
            RamWorking = GateWorking = false;
            return true;
        }
    }
}

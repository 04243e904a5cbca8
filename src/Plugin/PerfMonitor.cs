using System;
using System.Diagnostics;
using System.Linq;

namespace TabsBannerlord.Plugin
{
    /// <summary>Time spent per part of a frame, as a decaying average in milliseconds.</summary>
    internal sealed class PerfTimes<TPart> where TPart : struct, Enum
    {
        readonly double[] _ms = new double[Enum.GetValues(typeof(TPart)).Length];

        internal void Add(TPart part, long started)
        {
            int i = Convert.ToInt32(part);
            double ms = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
            _ms[i] = _ms[i] * 0.9 + ms * 0.1;
        }

        internal string Report(string title)
            => title + ": " + string.Join(" · ", Enum.GetValues(typeof(TPart)).Cast<TPart>().Select(p => p + " " + _ms[Convert.ToInt32(p)].ToString("0.00") + " ms"));
    }

    /// <summary>The campaign interface's timings: the map's update and render, and the interface.</summary>
    internal static class PerfMonitor
    {
        internal enum Part { Interface, MapUpdate, MapRender }
        static readonly PerfTimes<Part> Times = new PerfTimes<Part>();
        internal static long Start() => Stopwatch.GetTimestamp();
        internal static void Stop(Part part, long started) => Times.Add(part, started);
        internal static string Report() => Times.Report("Interface");
    }

    /// <summary>A battle's timings: physics, paths, the siege planner and the interface.</summary>
    internal static class BattlePerf
    {
        internal enum Part { PhysicsStep, Paths, SiegePlan, SiegeScan, SiegeWork, Interface, UiRepaint, UiLayout }
        static readonly PerfTimes<Part> Times = new PerfTimes<Part>();
        internal static long Start() => Stopwatch.GetTimestamp();
        internal static void Stop(Part part, long started) => Times.Add(part, started);
        internal static string Report() => Times.Report("Battle");
    }

    /// <summary>Frame capture for recordings. No capture runs in this build, so Active stays false.</summary>
    internal sealed class FrameCapture
    {
        internal static bool Active => false;
        internal bool HideInterface;
    }
}

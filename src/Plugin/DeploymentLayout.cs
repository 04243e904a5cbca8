using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;

namespace TabsBannerlord.Plugin
{
    /// <summary>Where a side may deploy: a band HalfWidth to each side of Center, from BackDepth to FrontGap
    /// behind it (forward coordinates -BackDepth..-FrontGap).</summary>
    internal sealed class DeploymentArea
    {
        public readonly Vec2 Center, Forward, Right;
        public readonly double HalfWidth, BackDepth, FrontGap;

        public DeploymentArea(Vec2 center, Vec2 forward, double halfWidth, double backDepth, double frontGap)
        {
            Center = center;
            Forward = forward.Normalized == Vec2.Zero ? new Vec2(0, 1) : forward.Normalized;
            Right = new Vec2(Forward.Y, -Forward.X);
            HalfWidth = halfWidth; BackDepth = backDepth; FrontGap = frontGap;
        }

        public bool Contains(Vec2 p, double radius)
        {
            var rel = p - Center;
            double right = Vec2.Dot(rel, Right), forward = Vec2.Dot(rel, Forward);
            return Math.Abs(right) + radius <= HalfWidth + 1e-7 && forward - radius >= -BackDepth - 1e-7 && forward + radius <= -FrontGap + 1e-7;
        }
    }

    /// <summary>One soldier's spot on the deployment ground; yaw 0 faces +z, 90 faces +x.</summary>
    internal sealed class DeploymentPlacement
    {
        public readonly int CombatantId;
        public readonly Vec2 Position;
        public readonly double YawDegrees, Radius;
        public DeploymentPlacement(int combatantId, Vec2 position, double yawDegrees, double radius)
        {
            CombatantId = combatantId; Position = position; YawDegrees = yawDegrees; Radius = radius;
        }
    }

    /// <summary>The geometry of deploying: moving and turning a selection, forming it up, and checking it fits.</summary>
    internal static class DeploymentLayout
    {
        public static bool IsFinite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
        public static double NormalizeDegrees(double d) { d %= 360d; return d < 0 ? d + 360d : d; }

        public static Vec2 Rotate(Vec2 v, double degrees)
        {
            double r = degrees * Math.PI / 180d, c = Math.Cos(r), s = Math.Sin(r);
            // Clockwise seen from above, as yaw turns from +z towards +x.
            return new Vec2(v.X * c + v.Y * s, -v.X * s + v.Y * c);
        }

        public static Vec2 Centroid(IEnumerable<DeploymentPlacement> placements)
        {
            var list = placements.ToList();
            return list.Count == 0 ? Vec2.Zero : list.Aggregate(Vec2.Zero, (a, p) => a + p.Position) / list.Count;
        }

        public static int DefaultColumns(DeploymentFormation formation, int count)
        {
            count = Math.Max(1, count);
            switch (formation)
            {
                case DeploymentFormation.Column: return Math.Min(count, 3);
                case DeploymentFormation.ShieldWall: return Math.Max(1, (count + 1) / 2);
                case DeploymentFormation.Square: case DeploymentFormation.Circle: case DeploymentFormation.Wedge: return Math.Max(1, (int)Math.Ceiling(Math.Sqrt(count)));
                default: return Math.Max(1, (int)Math.Ceiling(count / 3d));
            }
        }

        /// <summary>Moves the selection so its centre lands on target, turned by turn degrees about it. Proposed is
        /// null only when there is nothing to move; otherwise it is the whole layout, valid or not.</summary>
        public static bool TryTransform(IEnumerable<DeploymentPlacement> layout, ICollection<int> selected, Vec2 target, double turn,
            DeploymentArea area, out List<DeploymentPlacement> proposed, out string reason)
        {
            proposed = null;
            var all = layout.ToList();
            var moving = all.Where(p => selected.Contains(p.CombatantId)).ToList();
            if (moving.Count == 0 || !IsFinite(target.X) || !IsFinite(target.Y) || !IsFinite(turn)) { reason = "Select troops to move."; return false; }
            var pivot = Centroid(moving);
            proposed = all.Select(p => selected.Contains(p.CombatantId)
                ? new DeploymentPlacement(p.CombatantId, target + Rotate(p.Position - pivot, turn), NormalizeDegrees(p.YawDegrees + turn), p.Radius)
                : p).ToList();
            return TryValidate(proposed, selected, area, out reason);
        }

        /// <summary>Every selected soldier inside the area and clear of every other soldier.</summary>
        public static bool TryValidate(List<DeploymentPlacement> proposed, ICollection<int> selected, DeploymentArea area, out string reason)
        {
            reason = "";
            foreach (var p in proposed.Where(p => selected.Contains(p.CombatantId)))
            {
                if (!IsFinite(p.Position.X) || !IsFinite(p.Position.Y)) { reason = "Choose a valid position."; return false; }
                if (area != null && !area.Contains(p.Position, p.Radius)) { reason = "The troops must stay inside the deployment zone."; return false; }
                foreach (var other in proposed)
                    if (other.CombatantId != p.CombatantId && Vec2.Distance(other.Position, p.Position) < p.Radius + other.Radius - 1e-7)
                    { reason = "Soldiers would stand on each other."; return false; }
            }
            return true;
        }

        /// <summary>Lays the selection out in a formation around centre, facing heading; the others stay put.</summary>
        public static bool TryForm(List<DeploymentPlacement> all, IEnumerable<int> selected, Vec2 centre, double heading, DeploymentFormation formation,
            int columns, double spacing, DeploymentArea area, out List<DeploymentPlacement> proposed, out string error)
        {
            var ids = selected.OrderBy(id => id).ToList();
            var byId = all.ToDictionary(p => p.CombatantId);
            proposed = null;
            if (ids.Count == 0 || ids.Any(id => !byId.ContainsKey(id))) { error = "Select troops to form up."; return false; }
            double gap = 2 * ids.Max(id => byId[id].Radius) * Math.Max(0.5, spacing) + 0.1;
            var slots = Slots(formation, ids.Count, Math.Max(1, columns), gap);
            var middle = slots.Aggregate(Vec2.Zero, (a, s) => a + s) / slots.Count;
            var placed = new Dictionary<int, DeploymentPlacement>();
            for (int i = 0; i < ids.Count; i++)
                placed[ids[i]] = new DeploymentPlacement(ids[i], centre + Rotate(slots[i] - middle, heading), NormalizeDegrees(heading), byId[ids[i]].Radius);
            proposed = all.Select(p => placed.TryGetValue(p.CombatantId, out var q) ? q : p).ToList();
            return TryValidate(proposed, ids, area, out error);
        }

        /// <summary>Local spots, x to the right and y forward, the front rank at y = 0.</summary>
        static List<Vec2> Slots(DeploymentFormation formation, int n, int columns, double gap)
        {
            var slots = new List<Vec2>();
            switch (formation)
            {
                case DeploymentFormation.Circle:
                    double radius = Math.Max(gap, n * gap / (2 * Math.PI));
                    for (int i = 0; i < n; i++) slots.Add(new Vec2(Math.Cos(2 * Math.PI * i / n) * radius, Math.Sin(2 * Math.PI * i / n) * radius));
                    return slots;
                case DeploymentFormation.Wedge:
                    for (int i = 0, row = 0, place = 0; i < n; i++, place++)
                    {
                        if (place > row) { row++; place = 0; }
                        slots.Add(new Vec2((place - row / 2d) * gap, -row * gap));
                    }
                    return slots;
                case DeploymentFormation.Square: columns = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(n))); break;
                case DeploymentFormation.ShieldWall: gap *= 0.85; break;
                case DeploymentFormation.Loose: case DeploymentFormation.Scatter: gap *= 1.8; break;
            }
            for (int i = 0; i < n; i++)
            {
                int row = i / columns, col = i % columns, inRow = Math.Min(columns, n - row * columns);
                double jitter = Jitter(formation, i, gap);
                slots.Add(new Vec2((col - (inRow - 1) / 2d) * gap + jitter, -row * gap - jitter));
            }
            return slots;
        }

        /// <summary>Scatter's fixed unevenness of the i-th place, gap apart (none for the other formations); the battle's orders use it too.</summary>
        internal static double Jitter(DeploymentFormation formation, int i, double gap)
            => formation == DeploymentFormation.Scatter ? ((i * 7919) % 5 - 2) * gap * 0.1 : 0;
    }
}

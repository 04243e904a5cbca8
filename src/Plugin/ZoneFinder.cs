/*
 * Builds entry zones for both armies, using the map's authored zones when they cover both sides
 * and otherwise searching mirrored candidate spots for two level areas facing each other. Each
 * searched side gets a main zone plus flank zones that pass a height check. Compass names a
 * direction for reports, and SlotOffset with Slots lay out formation positions behind a zone's
 * centre.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Content;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    internal static class ZoneFinder
    {
        public static List<FieldZone> Find(BattleMapDef def, BattleSide playerSide, out string report)
        {
            var zones = new List<FieldZone>();
            // Authored zones are kept only if at least one grounded zone exists for each side;
            // otherwise the list is cleared and the search below runs instead.
            if (def != null && def.EntryZones.Count > 0)
            {
                foreach (EntryZoneDef e in def.EntryZones)
                {
                    Vector3 c;
                    if (!TabsAdapter.Ground(new Vector3((float)e.X, 0f, (float)e.Z), out c)) continue;
                    // Any side string other than "Defender" is treated as attacker.
                    var side = e.Side == "Defender" ? BattleSide.Defender : BattleSide.Attacker;
                    // The facing yaw rotates world forward into the zone's forward vector, while
                    // Direction is named from the reverse of that vector.
                    Vector3 fwd = Quaternion.Euler(0f, (float)e.FacingDegrees, 0f) * Vector3.forward;
                    zones.Add(new FieldZone { Id = e.Id, Side = side, Center = c, Forward = fwd, Direction = Compass(-fwd) });
                }
                if (zones.Any(z => z.Side == BattleSide.Attacker) && zones.Any(z => z.Side == BattleSide.Defender))
                {
                    report = "Authored entry zones: " + zones.Count;
                    return zones;
                }
                zones.Clear();
            }

            // The first combination in array order whose two areas both pass AreaClear wins, out
            // of 50 tries; for example, dist 28 with offset 10 on the x axis tests (-28,0,10)
            // against (28,0,10).
            float[] distances = { 28f, 22f, 34f, 16f, 12f };
            float[] offsets = { 0f, 10f, -10f, 20f, -20f };
            foreach (float dist in distances)
            foreach (float off in offsets)
            foreach (bool xAxis in new[] { true, false })
            {
                Vector3 aPos = xAxis ? new Vector3(-dist, 0f, off) : new Vector3(off, 0f, -dist);
                Vector3 dPos = xAxis ? new Vector3(dist, 0f, off) : new Vector3(off, 0f, dist);
                Vector3 aGround, dGround;
                if (!AreaClear(aPos, out aGround) || !AreaClear(dPos, out dGround)) continue;
                // Zeroing y before normalising keeps the facing horizontal even when the two
                // grounds differ in height.
                Vector3 aFwd = dGround - aGround;
                aFwd.y = 0f;
                aFwd.Normalize();
                Vector3 aRight = Vector3.Cross(Vector3.up, aFwd);
                AddSide(zones, BattleSide.Attacker, aGround, aFwd, aRight);
                // Reversing both forward and right for the defender makes its left and right
                // flanks mirror the attacker's.
                AddSide(zones, BattleSide.Defender, dGround, -aFwd, -aRight);
                report = string.Format(
                    "Searched entry zones at ±{0} m ({1} axis, offset {2}); log these to author battlemaps.json.",
                    dist, xAxis ? "x" : "z", off);
                return zones;
            }
            report = "No clear ground found for entry zones.";
            return zones;
        }

        private static void AddSide(List<FieldZone> zones, BattleSide s, Vector3 center, Vector3 fwd, Vector3 right)
        {
            zones.Add(new FieldZone { Id = s + "-main", Side = s, Center = center, Forward = fwd,
                Direction = Compass(-fwd), Searched = true });
            foreach ((string tag, float sign) in new[] { ("left", -1f), ("right", 1f) })
            {
                // Flanks sit 14 units sideways and 4 units back, and are dropped when their ground
                // is 4 or more units off the main zone's height.
                Vector3 p = center + right * sign * 14f - fwd * 4f;
                if (TabsAdapter.Ground(p, out Vector3 g) && Math.Abs(g.y - center.y) < 4f)
                    zones.Add(new FieldZone { Id = s + "-" + tag, Side = s, Center = g, Forward = fwd,
                        Direction = Compass(-fwd) + " (" + tag + " flank)", Searched = true });
            }
        }

        private static bool AreaClear(Vector3 p, out Vector3 ground)
        {
            if (!TabsAdapter.Ground(p, out ground)) return false;
            // Samples a 6 by 4 grid at 2.5 spacing, from -7.5 to 5 on x and -5 to 2.5 on z, so it
            // is not centred on p; 17 of the 24 samples must lie within 3 units of height.
            int good = 0, total = 0;
            for (int x = -3; x <= 2; x++)
            for (int z = -2; z <= 1; z++)
            {
                total++;
                if (TabsAdapter.Ground(p + new Vector3(x * 2.5f, 0f, z * 2.5f), out Vector3 g) && Math.Abs(g.y - ground.y) < 3f)
                    good++;
            }
            return good >= total * 0.7f;
        }

        public static string Compass(Vector3 dir)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude < 1e-6f) return "the field";
            // Atan2(x, z) measures clockwise from +z, so +z is north and +x east; an angle of 350
            // rounds to 8, which the modulo folds back to north.
            float angle = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            if (angle < 0f) angle += 360f;
            string[] points = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
            return points[(int)Math.Round(angle / 45f) % 8];
        }

        public static (float back, float shoulder) SlotOffset(int index, int columns, float spacing, float backOffset)
        {
            // With 5 columns and spacing 2, index 7 is row 1, column 2, giving back = backOffset +
            // 2 and shoulder 0, the centre file.
            int row = index / columns, col = index % columns;
            return (backOffset + row * spacing, (col - (columns - 1) * 0.5f) * spacing);
        }

        public static List<Vector3> Slots(FieldZone zone, int count, float spacing,
            int startIndex = 0, int columns = 0, float backOffset = 0f)
        {
            var slots = new List<Vector3>();
            Vector3 right = Vector3.Cross(Vector3.up, zone.Forward);
            // The default width is sqrt(count*2.5) rounded up and clamped to 4–14, so 40 troops
            // get 10 columns.
            columns = columns > 0 ? columns : Math.Max(4, Math.Min(14, (int)Math.Ceiling(Math.Sqrt(count * 2.5))));
            // Rejected spots are skipped and later indices fill in, but at most 4*count indices
            // are tried, so fewer than count slots can return.
            for (int index = startIndex; slots.Count < count && index < startIndex + count * 4; index++)
            {
                (float back, float shoulder) = SlotOffset(index, columns, spacing, backOffset);
                var p = zone.Center - zone.Forward * back + right * shoulder;
                if (TabsAdapter.Ground(p, out Vector3 g) && Math.Abs(g.y - zone.Center.y) < 4f) slots.Add(g);
            }
            return slots;
        }
    }
}

/*
 * A world's discovery sites: ruins, shrines and camps off the roads, each at a point of the map,
 * with what exploring it tells and the legend who may live there.
 */
using System.Collections.Generic;

namespace TabsBannerlord.Core.Content
{
    public enum SiteKind { Ruins, Shrine, Camp }

    public sealed class SiteDef
    {
        public string Id = "", Name = "", Outcome = "", Legend = "";
        public SiteKind Kind;
        public double X, Y;
    }

    public sealed partial class WorldDef { public List<SiteDef> Sites = new List<SiteDef>(); }
}

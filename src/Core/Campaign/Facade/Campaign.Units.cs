/*
 * The unit lookup the economy's files and others call, in its plainest real form.
 */
using System.Linq;
using TabsBannerlord.Core.Content;

namespace TabsBannerlord.Core.Campaign
{
    public sealed partial class Campaign
    {
        /// <summary>A unit of the content pack or of the campaign's own custom content; null when unknown.</summary>
        public UnitDef UnitDef(string id)
        {
            return Content.Units.Get(id) ?? State.CustomContent?.Units?.FirstOrDefault(u => !string.IsNullOrEmpty(id) && u.Id == id);
        }
    }
}

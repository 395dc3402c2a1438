using CloudantService.Domain.Model;
using System.Collections.Generic;
using System.Linq;

namespace CloudantService.Infrastructure.Util
{
    public static class AlertUtil
    {
        /// <summary>
        /// Takes a device's two newest readings, newest first. The frame counter must grow
        /// between them; a counter of 0 is a restart, which has its own alert.
        /// </summary>
        public static bool HasAnomalyBetweenData(ICollection<Geolocation> lastTwoData)
        {
            if (lastTwoData.Count < 2)
            {
                return false;
            }

            Geolocation newer = lastTwoData.ElementAt(0);
            Geolocation older = lastTwoData.ElementAt(1);

            return newer.FrameCounter != 0 && newer.FrameCounter <= older.FrameCounter;
        }
    }
}

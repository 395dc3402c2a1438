/*
 * Links a notification, by NotifyId, to a device alert of AlertDeviceEnum type, plus the
 * geolocation and area ids involved.
 */
using CloudantService.Domain.Enum;
using System;

namespace CloudantService.Domain.Model
{
    public class NotifyDevice
    {
        public long Id { get; set; }

        public AlertDeviceEnum Type { get; set; }

        public long NotifyId { get; set; }

        public Device Device { get; set; }

        public long GeolocationId { get; set; }

        public long AreaId { get; set; }
    }
}

/*
 * Plain data holders for a device: its code, its model, a fallen flag and a set of per-alert
 * switches.
 */
namespace CloudantService.Domain.Model
{
    public class Device
    {
        public long Id { get; set; }

        public string Code { get; set; }

        public DeviceModel DeviceModel { get; set; }

        public DeviceAlertPermissions DeviceAlertPermissions { get; set; }

        public bool Fallen { get; set; }
    }

    /// <summary>
    /// One boolean flag per alert kind, attached to a Device through DeviceAlertPermissions; all of
    /// them default to false.
    /// </summary>
    public class DeviceAlertPermissions
    {
        public bool BatteryAlert { get; set; }
        public bool AnimalOutAreaAlert { get; set; }
        public bool AnimalOutPropertyAlert { get; set; }
        public bool AnomalyOnDeviceAlert { get; set; }
        public bool DeviceResetAlert { get; set; }
        public bool FallenDeviceAlert { get; set; }
        public bool ReturnToActiveAlert { get; set; }
    }
}

namespace CloudantService.Domain.Enum
{
    /// <summary>
    /// Device alert kinds, stored by their numeric code in "NotifyDevice"."Type".
    /// </summary>
    public enum AlertDeviceEnum : byte
    {
        Battery = 1,
        AnimalOutArea = 2,
        AnimalOutProperty = 3,
        DeviceReset = 4,
        FallenDevice = 5,
        ReturnToActive = 6,
        AnomalyOnDevice = 7
    }
}

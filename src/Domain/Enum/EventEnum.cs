namespace CloudantService.Domain.Enum
{
    /// <summary>
    /// Events forwarded to a property's URL, sent by their numeric code.
    /// </summary>
    public enum EventEnum : byte
    {
        DataTransmission = 0,
        Battery15Percent,
        Battery10Percent,
        Battery5Percent,
        AnimalOutArea,
        AnimalOutProperty,
        DeviceRestart,
        DeviceFell,
        DeviceRestoreService
    }
}

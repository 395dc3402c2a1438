namespace CloudantService.Domain.Enum
{
    /// <summary>
    /// Field names kept in "PropertyForwarderFields"."LorvenoName".
    /// </summary>
    public enum PropertyForwarderFieldsEnum
    {
        AnimalId,
        Comments,
        DateEvent,
        Geocode,
        Latitude,
        Longitude,
        PropertyId
    }
}

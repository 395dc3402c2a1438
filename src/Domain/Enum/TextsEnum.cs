namespace CloudantService.Domain.Enum
{
    /// <summary>
    /// Keys of the translated texts returned by get_texts_translations: the animal genders and
    /// the texts of the alert e-mails ("Alert" followed by an AlertDeviceEnum name).
    /// </summary>
    public enum TextsEnum
    {
        Male,
        Female,
        Animal,
        Device,
        Date,
        Coordinate,
        Battery,
        Area,
        AlertBattery,
        AlertAnimalOutArea,
        AlertAnimalOutProperty,
        AlertDeviceReset,
        AlertFallenDevice,
        AlertReturnToActive,
        AlertAnomalyOnDevice
    }
}

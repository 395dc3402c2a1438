namespace CloudantService.Domain.Enum
{
    /// <summary>
    /// Kind of a "Notify" row.
    /// </summary>
    public enum AlertEnum
    {
        Device = 1
    }
}

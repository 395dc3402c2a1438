namespace CloudantService.Domain.Enum
{
    /// <summary>
    /// Kinds of gateway notices, stored as a smallint in "NotifyGateway"."Type".
    /// </summary>
    public enum NotifyGatewayTypeEnum
    {
        Disconnected = 1,
        Reconnected = 2
    }
}

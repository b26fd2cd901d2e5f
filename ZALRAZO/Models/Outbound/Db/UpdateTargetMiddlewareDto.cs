namespace ZALRAZO.Models.Outbound.Db
{
    /// <summary>
    /// <inheritdoc/>
    /// </summary>
    public record UpdateTargetMiddlewareDto : MiddlewareBaseDto
    {}
}

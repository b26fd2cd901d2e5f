namespace ZALRAZO.Models.Outbound.Db
{
    /// <summary>
    /// <inheritdoc/>
    /// </summary>
    public record UpdateSourceFlagMiddlewareDto : MiddlewareBaseDto
    {}
}

/*
 * Defines per-step middleware settings for outbound HTTP calls, grouped in
 * OutboundHttpMiddlewareDto. Most step records add nothing to MiddlewareBaseDto;
 * ParameterMiddlewareDto adds a token URL, and NextApiDtoMiddlewareDto describes a follow-up
 * interface with its own null test.
 */
namespace ZALRAZO.Models.Outbound.Http
{
    public record OutboundHttpMiddlewareDto
    {
        public RouteApiMiddlewareDto RouteApiDto { get; set; }
        public PrepareMiddlewareDto PrepareDto { get; set; }
        public GetRequestDataMiddlewareDto GetRequestDataDto { get; set; }
        public ParameterMiddlewareDto ParameterDto { get; set; }
        public SendRequestMiddlewareDto SendRequestDto { get; set; }
        public UpdateFlagMiddlewareDto UpdateFlagDto { get; set; }
        public NextApiDtoMiddlewareDto NextApiDto { get; set; }
    }

    public record RouteApiMiddlewareDto : MiddlewareBaseDto
    {
    }

    public record PrepareMiddlewareDto : MiddlewareBaseDto
    {
    }

    public record ParameterMiddlewareDto : MiddlewareBaseDto
    {
        public string TokenUrl { get; set; }
    }

    public record GetRequestDataMiddlewareDto : MiddlewareBaseDto
    {
    }

    public record SendRequestMiddlewareDto : MiddlewareBaseDto
    {
    }

    public record UpdateFlagMiddlewareDto : MiddlewareBaseDto
    {
    }

    public record NextApiDtoMiddlewareDto: MiddlewareBaseDto
    {
        public string Type { get; set; }
        public string Interface { get; set; }
        public bool IsBeforeUpdateFlag { get; set; }

        /// <summary>
        /// Hides the base IsNull with new, so it applies only through a NextApiDtoMiddlewareDto
        /// reference, while a MiddlewareBaseDto reference still gets the base result. It is true
        /// only when Type equals "Inbound" ignoring case and base.IsNull is true: "INBOUND" with
        /// base.IsNull true gives true, while a null or "Outbound" Type gives false.
        /// </summary>
        public new bool IsNull => !string.IsNullOrEmpty(Type) && string.Compare(Type,"Inbound",true) == 0 && base.IsNull;
    }
}

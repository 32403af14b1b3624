/*
 * Progress snapshot for one setup stage: the step, serialised by enum name, plus an optional
 * message, parameters and percent.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using PostInstall;

namespace PostInstall;

public class SetupState<StepsEnum>
{
    [JsonConverter(typeof(StringEnumConverter))]
    public StepsEnum Step { get; set; }

    public string? Message { get; set; }

    public object? MessageParams { get; set; }

    public decimal? CurrentActionPercent { get; set; }
}

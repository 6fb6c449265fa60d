/*
 * Carries the program ids of a completed legacy purchase as strings, under the JSON key
 * programIds.
 */
using Newtonsoft.Json;

namespace LanviVo.Core.Models.Messages;

/// <summary>Wire payload for <c>PurchaseLegacyCompleted</c>.</summary>
public sealed class PurchaseLegacyCompletedPayload
{
    /// <summary>
    /// It has no default, so a missing key leaves it null.
    /// </summary>
    [JsonProperty("programIds")]
    public string[]? ProgramIds { get; set; }
}

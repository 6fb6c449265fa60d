using Newtonsoft.Json;

namespace LanviVo.Core.Models.Messages;

/// <summary>Wire payload for <c>PurchaseFlowProcessing</c>; serialize with Newtonsoft.Json only.</summary>
public sealed class PurchaseFlowProcessingPayload
{
    /// <summary>
    /// JSON names are camelCase; renaming a property keeps the wire name.
    /// </summary>
    [JsonProperty("userId")]
    public int UserId { get; set; }

    /// <summary>
    /// Order identifiers are 64-bit, so UserId and OrderId differ in width.
    /// </summary>
    [JsonProperty("orderId")]
    public long OrderId { get; set; }

    [JsonProperty("orderNumber")]
    public string? OrderNumber { get; set; }

    /// <summary>
    /// Phase is a free-form string; no set of values is enforced here.
    /// </summary>
    [JsonProperty("phase")]
    public string? Phase { get; set; }
}

/// <summary>Wire payload for <c>PurchaseFlowCompleted</c>; serialize with Newtonsoft.Json only.</summary>
public sealed class PurchaseFlowCompletedPayload
{
    [JsonProperty("userId")]
    public int UserId { get; set; }

    [JsonProperty("orderId")]
    public long OrderId { get; set; }

    /// <summary>
    /// The default false is kept when the field is absent from the payload.
    /// </summary>
    [JsonProperty("fulfillmentComplete")]
    public bool FulfillmentComplete { get; set; }

    /// <summary>Program identifiers for every card merged into this flow.</summary>
    [JsonProperty("programIds")]
    public string[] ProgramIds { get; set; } = Array.Empty<string>();
}

using System.Text.Json.Nodes;

namespace RalmeRex.Core.Protocol;

/// <summary>One request frame: the payload travels as JSON text so that a signature covers it
/// exactly as it was sent.</summary>
public sealed class RequestEnvelope
{
    public string? Uid { get; set; }

    /// <summary>The <see cref="RequestPayload"/> as JSON text, signed as it stands.</summary>
    public string? Payload { get; set; }

    /// <summary>Base64 signature over the payload, for pages with a trusted certificate.</summary>
    public string? Signature { get; set; }

    /// <summary>SHA256, SHA384 or SHA512; null means <see cref="RalmeRex.Core.Security.RequestSigning.DefaultAlgorithm"/>.</summary>
    public string? Algorithm { get; set; }
}

/// <summary>The parsed payload of a request.</summary>
public sealed class RequestPayload
{
    public string Call { get; set; } = "";

    public JsonObject? Params { get; set; }

    /// <summary>Unix time in milliseconds when the page made the request.</summary>
    public long Timestamp { get; set; }

    public string? Nonce { get; set; }
}

/// <summary>The answer to one request: a result or an error.</summary>
public sealed class ResponseEnvelope
{
    public string? Uid { get; set; }

    public JsonNode? Result { get; set; }

    public ErrorInfo? Error { get; set; }
}

/// <summary>A machine-readable code (see <see cref="ErrorCodes"/>) and its text.</summary>
public sealed class ErrorInfo
{
    public string Code { get; set; } = "";

    public string Message { get; set; } = "";
}

/// <summary>A push message that answers no request.</summary>
public sealed class EventEnvelope
{
    public string Event { get; set; } = "";

    public JsonNode? Data { get; set; }
}

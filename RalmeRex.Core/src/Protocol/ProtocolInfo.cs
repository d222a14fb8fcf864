using System.Collections.ObjectModel;

namespace RalmeRex.Core.Protocol;

/// <summary>Protocol failure carrying a machine-readable error code.</summary>
public sealed class ProtocolException : Exception
{
    /// <summary>
    /// Code is meant for machine handling, and message is the human-readable text passed to the
    /// base exception.
    /// </summary>
    public ProtocolException(string code, string message, Exception? inner = null) : base(message, inner) => Code = code;

    public string Code { get; }
}

/// <summary>
/// Protocol constants shared between console and agent.
/// </summary>
public static class ProtocolInfo
{
    public const string ProductName = "RalmeRex";
    /// <summary>
    /// Default secure data ports.
    /// </summary>
    /// <remarks>Immutable so callers cannot change the port list.</remarks>
    public static readonly IReadOnlyList<int> SecurePorts = new ReadOnlyCollection<int>(
    [
        48596,
        48598,
        48600,
        48602,
    ]);

    /// <summary>Default clear-text data ports. See <see cref="SecurePorts"/>.</summary>
    public static readonly IReadOnlyList<int> InsecurePorts = new ReadOnlyCollection<int>(
    [
        48597,
        48599,
        48601,
        48603,
    ]);

    public const string ProtocolName = "ralmerex";

    public const int ProtocolVersion = 2;

    /// <summary>Upper bound on a single framed payload, to stop hostile length prefixes exhausting memory.</summary>
    public const int MaxMessageBytes = 128 * 1024 * 1024;

    /// <summary>
    /// ToString(3) gives major.minor.build, for example 2.1.0, and "0.0.0" is used when the
    /// assembly has no version.
    /// </summary>
    public static string AgentVersion =>
        typeof(ProtocolInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}

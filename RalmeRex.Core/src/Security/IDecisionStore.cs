namespace RalmeRex.Core.Security;

/// <summary>Stores remembered run-level access decisions.</summary>
public interface IDecisionStore
{
    /// <summary>Return true/false for a stored exact-match decision, or null if none exists.</summary>
    bool? Find(string origin, string fingerprint);

    /// <summary>Store a remembered access decision.</summary>
    void Remember(string origin, string fingerprint, bool allow);
}

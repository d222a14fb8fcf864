using System.Threading;
using System.Threading.Tasks;

namespace RalmeRex.Core.Security;

/// <summary>Presents a human-readable prompt and returns the user's answer.</summary>
public interface IUserPrompt
{
    /// <summary>Ask the user to allow or deny a connection request.</summary>
    Task<PromptResult> AskAsync(PromptRequest request, CancellationToken ct);
}

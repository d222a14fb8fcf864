/*
 * Enumerates trust modes; default(TrustMode) is Prompt (0), so Strict has to be chosen explicitly.
 */
namespace RalmeRex.Core.Security;

public enum TrustMode
{
    Prompt,
    Strict,
}

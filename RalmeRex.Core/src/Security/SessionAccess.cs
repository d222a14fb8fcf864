/*
 * Enumerates session access states; an unset field defaults to None, the first member (0).
 */
namespace RalmeRex.Core.Security;

public enum SessionAccess
{
    None,
    Granted,
    Signed,
    PolicyAllowed,
    UserAllowed,
    Refused,
}

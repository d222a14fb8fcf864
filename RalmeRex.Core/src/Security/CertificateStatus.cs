/*
 * Enumerates certificate check results; an unset field defaults to NoCertificate, the first member
 * (0).
 */
namespace RalmeRex.Core.Security;

public enum CertificateStatus
{
    NoCertificate,
    Trusted,
    Untrusted,
    Expired,
    NotYetValid,
    Revoked,
    Blocked,
    WrongUsage,
    OriginMismatch,
    Malformed,
}

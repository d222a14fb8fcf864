namespace RalmeRex.Host.Setup;

/// <summary>
/// One certificate authority carried by an installer body, with what the installer shows
/// about it.
/// </summary>
internal sealed record PayloadCertificate(
    string FileName,
    byte[] Bytes,
    string Subject,
    DateTime NotAfter,
    string Sha256);

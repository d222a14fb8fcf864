namespace RalmeRex.Core.Devices;

/// <summary>One connected NFC reader.</summary>
public sealed record NfcReaderInfo(string Name, string Kind);

/// <summary>Small PC/SC boundary for NFC readers.</summary>
public interface INfcBackend
{
    /// <summary>
    /// Lists the readers currently seen; WatchAsync reports card events until ct is canceled.
    /// </summary>
    IReadOnlyList<NfcReaderInfo> ListReaders();
    Task WatchAsync(INfcObserver observer, CancellationToken ct);
}

/// <summary>
/// Receives card events from INfcBackend.WatchAsync, keyed by reader name.
/// </summary>
public interface INfcObserver
{
    void CardPresented(string reader, string uid);
    void CardRemoved(string reader);
    void ReaderProblem(string reader, string message);
}

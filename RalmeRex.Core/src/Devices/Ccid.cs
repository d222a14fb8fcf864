namespace RalmeRex.Core.Devices;

/// <summary>
/// CCID (USB smartcard interface) command construction and UID parsing. Pure byte
/// manipulation with no USB dependency, so the framing is unit-testable.
/// </summary>
public static class Ccid
{
    /// <summary>Bulk-OUT endpoint address.</summary>
    public const byte EndpointOut = 0x02;
    /// <summary>Bulk-IN endpoint address.</summary>
    public const byte EndpointIn = 0x82;

    /// <summary>Size of one bulk-IN read.</summary>
    public const int ReadSize = 256;

    /// <summary>ICC power on.</summary>
    public static readonly byte[] IccPowerOn =
        [0x62, 0, 0, 0, 0, 0, 0, 0x01, 0, 0];

    /// <summary>PICC operating parameters so that tags are not polled automatically;
    /// only the explicit InListPassiveTarget command detects them.</summary>
    public static readonly byte[] PiccOperatingParams = [0xFF, 0x00, 0x51, 0x00, 0x00];

    /// <summary>
    /// ACR122U native firmware version (PN532 communication passthrough).
    /// </summary>
    public static readonly byte[] Pn532GetFirmware =
        [0xFF, 0x00, 0x00, 0x00, 0x02, 0xD4, 0x02];

    /// <summary>
    /// PN532 passthrough: detect one ISO 14443A tag (card-type code 0x00).
    /// </summary>
    public static readonly byte[] Pn532InListPassive =
        [0xFF, 0x00, 0x00, 0x00, 0x04, 0xD4, 0x4A, 0x01, 0x00];

    /// <summary>Acknowledgement pulse on the reader's LED and buzzer.</summary>
    public static readonly byte[] LedSuccessPulse =
        [0xFF, 0x00, 0x40, 0x50, 0x04, 0x01, 0x00, 0x01, 0x00];

    /// <summary>Get Data APDU asking the card for its UID, expecting <paramref name="length"/> bytes.</summary>
    public static byte[] GetUid(int length) =>
        [0xFF, 0xCA, 0x00, 0x00, (byte)length];

    /// <summary>Wraps an APDU in a PC_to_RDR_XfrBlock envelope (10-byte header).</summary>
    public static byte[] XfrBlock(byte sequence, ReadOnlySpan<byte> apdu)
    {
        var command = new byte[10 + apdu.Length];
        command[0] = 0x6F;
        // The little-endian dwLength field at bytes 1..4 carries the APDU length; slot, parameters
        // and the other header bytes stay zero.
        BitConverter.TryWriteBytes(command.AsSpan(1, 4), apdu.Length);
        command[6] = sequence;
        apdu.CopyTo(command.AsSpan(10));
        return command;
    }

    /// <summary>Extracts a card UID from an RDR_to_PC reply to <see cref="Pn532InListPassive"/>.
    /// Returns null when the reply carries no plausible UID.</summary>
    public static string? ParseUid(ReadOnlySpan<byte> reply)
    {
        const int Header = 10;
        if (reply.Length < Header + 2 || reply[0] != 0x80 /* RDR_to_PC_DataBlock */)
            return null;

        // A reply counts as data only when the declared length is between 2 and 300 bytes.
        var dataLength = BitConverter.ToInt32(reply.Slice(1, 4));
        if (dataLength < 2 || dataLength > 300)
            return null;

        // The slice is cut to the bytes actually received, so a truncated reply can never read
        // past the end.
        var data = reply.Slice(Header, Math.Min(dataLength, reply.Length - Header));
        // The InListPassive layout is tried first; a plain Get Data reply is the fallback.
        return ParseInListPassive(data) ?? ParseGetUid(data);
    }

    /// <summary>
    /// PN532 InListPassiveTarget response (D5 4B NbTg Tg SENS_RES SEL_RES len UID)
    /// followed by the 90 00 status word.
    /// </summary>
    private static string? ParseInListPassive(ReadOnlySpan<byte> data)
    {
        // Scans every offset because the PN532 frame may sit after other bytes in the block.
        for (var i = 0; i + 8 < data.Length; i++)
        {
            if (data[i] != 0xD5 || data[i + 1] != 0x4B || data[i + 2] != 0x01 ||
                data[i + 7] is not (4 or 7 or 10))
            {
                continue;
            }
            var length = data[i + 7];
            var end = i + 8 + length;
            // A candidate counts only when the UID is followed immediately by 90 00 and the reply
            // holds all of it.
            if (end + 2 > data.Length || data[end] != 0x90 || data[end + 1] != 0x00)
                continue;
            var uid = data.Slice(i + 8, length);
            if (Plausible(uid))
                return Convert.ToHexStringLower(uid);
        }
        return null;
    }

    /// <summary>
    /// A bare UID reply: 4-, 7- or 10-byte UID followed by the 90 00 status word.
    /// </summary>
    private static string? ParseGetUid(ReadOnlySpan<byte> data)
    {
        var le = data.Length;
        // The minimum of six is a four-byte UID plus the status word.
        if (le < 6 || data[le - 2] != 0x90 || data[le - 1] != 0x00)
            return null;

        var uid = data.Slice(0, le - 2);
        if (uid[0] is 0xD5 /* PN532 response code; a card UID cannot start with it */
            || uid.Length is not (4 or 7 or 10) || !Plausible(uid))
        {
            return null;
        }
        return Convert.ToHexStringLower(uid);
    }

    /// <summary>An all-zero or all-FF "UID" is noise, not a card.</summary>
    private static bool Plausible(ReadOnlySpan<byte> uid) =>
        uid.Length is 4 or 7 or 10
        && uid.IndexOfAnyExcept((byte)0x00) >= 0
        && uid.IndexOfAnyExcept((byte)0xFF) >= 0;

    /// <summary>Masks all but the last four characters, for logs and status text.</summary>
    public static string Mask(string uid) =>
        uid.Length > 4 ? "•••• " + uid[^4..] : "••••";
}

namespace RalmeRex.Core.Languages;

/// <summary>The label/receipt command family a printer speaks.</summary>
public enum PrinterLanguage
{
    /// <summary>
    /// Unknown is the default value and means no command family has been found yet.
    /// </summary>
    Unknown,
    Zpl,
    Epl,
    Tspl,
    EscPos,
    Cpcl,
    Sbpl,
    Dpl,
}

/// <summary>How an image is compressed inside a ZPL graphic download.</summary>
public enum ZplCompression
{
    /// <summary>
    /// Z64 is the first member and so the default value of this enum.
    /// </summary>
    Z64,
    Acs,
    Hex,
}

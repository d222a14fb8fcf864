namespace RalmeRex.Core.Imaging;

/// <summary>A 1-bit-per-pixel bitmap, MSB first left to right, 1 meaning black.</summary>
/// <remarks>This is the byte layout raw printer languages want on the wire (ZPL ^GF, TSPL BITMAP, EPL GW). Black is a set bit here; EPL and TSPL count the other way round, so <see cref="InvertedData"/> exists for them.</remarks>
public sealed class MonoBitmap
{
    public int Width { get; }
    public int Height { get; }
    public int BytesPerRow { get; }
    public byte[] Data { get; }

    public MonoBitmap(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        Width = width;
        Height = height;
        // Rows are padded to whole bytes: a 10-dot width takes 2 bytes per row, and the padding
        // bits stay zero.
        BytesPerRow = (width + 7) / 8;
        Data = new byte[BytesPerRow * height];
    }

    public bool this[int x, int y]
    {
        // Bit 7 of each byte is the leftmost pixel, so x = 9 is mask 0x40 of the second byte in
        // the row.
        get => (Data[y * BytesPerRow + (x >> 3)] & (0x80 >> (x & 7))) != 0;
        set
        {
            ref byte b = ref Data[y * BytesPerRow + (x >> 3)];
            b = value ? (byte)(b | (0x80 >> (x & 7))) : (byte)(b & ~(0x80 >> (x & 7)));
        }
    }

    public ReadOnlySpan<byte> Row(int y) => Data.AsSpan(y * BytesPerRow, BytesPerRow);

    public byte[] InvertedData()
    {
        byte[] d = new byte[Data.Length];
        // Padding bits past Width are inverted too, so they turn into set bits in the inverted
        // copy.
        for (int i = 0; i < d.Length; i++) d[i] = (byte)~Data[i];
        return d;
    }

    public int CountBlack()
    {
        int n = 0;
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
                if (this[x, y]) n++;
        return n;
    }
}

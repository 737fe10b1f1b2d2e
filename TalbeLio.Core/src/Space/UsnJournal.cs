using System.Buffers.Binary;
using System.Text;

namespace TalbeLio.Core.Space;

/// <summary>
/// One raw row of the volume's Master File Table enumeration: the file reference (48-bit record
/// index plus the high 16 bits of sequence counter), the parent's the same way, plus the attributes
/// and name. Timestamps and sizes are not in the record.
/// </summary>
public readonly record struct UsnEntry(ulong FileReference, ulong ParentReference, uint Attributes, string Name)
{
    public const uint AttributeDirectory = 0x10;

    /// <summary>
    /// Attribute bits for reparse points and cloud placeholders.
    /// </summary>
    public const uint AttributeReparsePoint = 0x0400;
    /// <summary>
    /// Placeholders are detected by any bit of this mask being set. PINNED (0x0008_0000) is not in
    /// it: a file kept on the device is fully downloaded.
    /// </summary>
    public const uint CloudMask = 0x0054_1000;

    public bool IsDirectory => (Attributes & AttributeDirectory) != 0;
    public bool IsCloudPlaceholder => (Attributes & CloudMask) != 0;
    /// <summary>
    /// Keeps the low 48 bits, the record index, and drops the sequence number held in the top 16
    /// bits.
    /// </summary>
    public ulong Index => FileReference & 0x0000_FFFF_FFFF_FFFF;
}

/// <summary>
/// Parser for the Master File Table enumeration of a mounted NTFS volume. Binary layouts follow the
/// Windows SDK (MFT_ENUM_DATA_V0, USN_RECORD_V2/V3) field for field.
/// </summary>
public static class UsnRecordParser
{
    private const int V2NameStart = 60;
    private const int V3NameStart = 76;

    /// <summary>
    /// Parses one output buffer of FSCTL_ENUM_USN_DATA: bytes 0..7 are the next "start reference"
    /// token (the MFT position to resume from), records follow one after another. Appends to
    /// <paramref name="into"/>; the caller detects end-of-MFT by the returned token repeating.
    /// </summary>
    public static ulong ParseEnumBuffer(ReadOnlySpan<byte> buffer, List<UsnEntry> into)
    {
        if (buffer.Length < 8)
            throw new FormatException("USN buffer shorter than its header");

        ulong nextReference = BinaryPrimitives.ReadUInt64LittleEndian(buffer);
        int offset = 8;
        while (offset < buffer.Length)
        {
            if (buffer.Length - offset < 8)
                throw new FormatException("truncated USN record header");
            int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(buffer[offset..]);
            // A length is rejected if it is shorter than a V2 header, runs past the buffer, or is
            // not a multiple of 8. This guarantees the loop always moves forward and stays inside
            // the buffer.
            if (length < V2NameStart || length > buffer.Length - offset || (length & 7) != 0)
                throw new FormatException($"bad USN record length {length}");

            ReadOnlySpan<byte> rec = buffer.Slice(offset, length);
            ushort version = BinaryPrimitives.ReadUInt16LittleEndian(rec[4..]);
            // A bad record throws, so entries already added for this buffer stay in the list.
            into.Add(version switch
            {
                2 => ParseV2(rec),
                3 => ParseV3(rec),
                _ => throw new FormatException($"unsupported USN record version {version}"),
            });
            offset += length;
        }

        return nextReference;
    }

    private static UsnEntry ParseV2(ReadOnlySpan<byte> rec)
    {
        ulong fileReference = BinaryPrimitives.ReadUInt64LittleEndian(rec[8..]);
        ulong parentReference = BinaryPrimitives.ReadUInt64LittleEndian(rec[16..]);
        uint attributes = BinaryPrimitives.ReadUInt32LittleEndian(rec[52..]);
        string name = Name(rec,
            BinaryPrimitives.ReadUInt16LittleEndian(rec[56..]),
            BinaryPrimitives.ReadUInt16LittleEndian(rec[58..]),
            minOffset: V2NameStart);
        return new UsnEntry(fileReference, parentReference, attributes, name);
    }

    private static UsnEntry ParseV3(ReadOnlySpan<byte> rec)
    {
        if (rec.Length < V3NameStart)
            throw new FormatException("short USN_RECORD_V3");
        // Only file ids that fit the 64-bit reference are accepted; a set high half would be
        // mislabelled as a 48-bit index, so refuse it.
        if (BinaryPrimitives.ReadUInt64LittleEndian(rec[16..]) != 0 || BinaryPrimitives.ReadUInt64LittleEndian(rec[32..]) != 0)
            throw new FormatException("128-bit file id not supported");

        ulong fileReference = BinaryPrimitives.ReadUInt64LittleEndian(rec[8..]);
        ulong parentReference = BinaryPrimitives.ReadUInt64LittleEndian(rec[24..]);
        uint attributes = BinaryPrimitives.ReadUInt32LittleEndian(rec[68..]);
        string name = Name(rec,
            BinaryPrimitives.ReadUInt16LittleEndian(rec[72..]),
            BinaryPrimitives.ReadUInt16LittleEndian(rec[74..]),
            minOffset: V3NameStart);
        return new UsnEntry(fileReference, parentReference, attributes, name);
    }

    private static string Name(ReadOnlySpan<byte> rec, int nameLength, int nameOffset, int minOffset)
    {
        // Names must be whole UTF-16 units, begin after the fixed header, fit inside the record,
        // and be no longer than 255 characters. An empty name is rejected.
        if ((nameLength & 1) != 0 || nameOffset < minOffset || nameOffset + nameLength > rec.Length || nameLength == 0 || nameLength > 255 * 2)
            throw new FormatException("bad USN file name bounds");
        return Encoding.Unicode.GetString(rec.Slice(nameOffset, nameLength));
    }

    /// <summary>Encodes one V2 record, for the parser's own round-trip tests.</summary>
    public static byte[] EncodeV2(UsnEntry e)
    {
        byte[] nameBytes = Encoding.Unicode.GetBytes(e.Name);
        // The record length is rounded up to a multiple of 8, which the parser requires. Example:
        // a 5-character name is 10 bytes, 60 + 10 = 70, rounded up to 72.
        int length = (V2NameStart + nameBytes.Length + 7) & ~7;
        var rec = new byte[length];
        BinaryPrimitives.WriteUInt32LittleEndian(rec, (uint)length);
        BinaryPrimitives.WriteUInt16LittleEndian(rec.AsSpan(4), 2);
        BinaryPrimitives.WriteUInt64LittleEndian(rec.AsSpan(8), e.FileReference);
        BinaryPrimitives.WriteUInt64LittleEndian(rec.AsSpan(16), e.ParentReference);
        BinaryPrimitives.WriteUInt32LittleEndian(rec.AsSpan(52), e.Attributes);
        BinaryPrimitives.WriteUInt16LittleEndian(rec.AsSpan(56), (ushort)nameBytes.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(rec.AsSpan(58), V2NameStart);
        nameBytes.CopyTo(rec.AsSpan(V2NameStart));
        return rec;
    }
}

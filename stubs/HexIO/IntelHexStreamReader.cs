// Stand-in for the HexIO package, which no registry here serves: a small Intel HEX reader with only
// the members that VarioUpdaterDll's MemoryImage calls. Written from its callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace HexIO;

public enum IntelHexRecordType : byte
{
    Data = 0,
    EndOfFile = 1,
    ExtendedSegmentAddress = 2,
}

public class IntelHexRecord
{
    public IntelHexRecord(IntelHexRecordType recordType, ushort offset, IList<byte> data)
    {
        RecordType = recordType;
        Offset = offset;
        Data = data;
    }

    public IntelHexRecordType RecordType { get; }
    public ushort Offset { get; }
    public IList<byte> Data { get; }
}

public class IntelHexReaderState
{
    public bool Eof { get; internal set; }
}

public class IntelHexStreamReader : IDisposable
{
    private readonly StreamReader reader;

    public IntelHexStreamReader(Stream stream)
    {
        reader = new StreamReader(stream);
    }

    public IntelHexReaderState State { get; } = new();

    /// <summary>
    /// Reads the next record: ':', byte count, 16-bit offset, type, data and checksum, all in hex.
    /// Blank lines are skipped; a malformed line or a wrong checksum throws.
    /// </summary>
    public IntelHexRecord ReadHexRecord()
    {
        if (State.Eof)
            throw new InvalidOperationException("The end of file record has already been read");

        string? line;
        do
        {
            line = reader.ReadLine() ?? throw new IOException("Stream ended before the end of file record");
            line = line.Trim();
        }
        while (line.Length == 0);

        if (line[0] != ':' || line.Length < 11 || line.Length % 2 == 0)
            throw new IOException($"Malformed Intel HEX line: '{line}'");

        byte[] bytes = new byte[(line.Length - 1) / 2];
        for (int i = 0; i < bytes.Length; i++)
        {
            if (!byte.TryParse(line.AsSpan(1 + 2 * i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
                throw new IOException($"Malformed Intel HEX line: '{line}'");
        }

        int count = bytes[0];
        if (bytes.Length != count + 5)
            throw new IOException($"Byte count does not match the line length: '{line}'");

        byte sum = 0;
        foreach (byte b in bytes)
            sum += b;
        if (sum != 0)
            throw new IOException($"Checksum error: '{line}'");

        var record = new IntelHexRecord((IntelHexRecordType)bytes[3], (ushort)((bytes[1] << 8) | bytes[2]), bytes[4..(4 + count)]);
        if (record.RecordType == IntelHexRecordType.EndOfFile)
            State.Eof = true;
        return record;
    }

    public void Dispose()
    {
        reader.Dispose();
    }
}

/*
 * Loads an Intel HEX stream into one contiguous byte image and cuts it into 64-byte flash blocks
 * tagged with progress percentages. ReadStream clears prior state, then passes each record to
 * AppendData, which tracks the extended segment address and appends data records that continue the
 * image. Once the end-of-file record is read, the bytes are decoded as text and searched for a
 * model identifier and a build timestamp. GetBlocks reads from Data lazily, so it should run after
 * a read.
 */
using HexIO;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace VarioUpdaterDll;

public class MemoryBlock
{
    /// <summary>
    /// Size of one flash write unit; GetBlocks slices on it and the constructor pads shorter data
    /// up to it.
    /// </summary>
    public const int FlashBlockSize = 64;
    public MemoryBlock(uint address, ushort percent, List<byte> data)
    {
        Address = address;
        Percent = percent;
        Data = data;
        // A short final block is padded in place with 0xFF, so 8 bytes of data gain 56 bytes of
        // padding.
        if (Data.Count < FlashBlockSize)
            Data.AddRange(Enumerable.Repeat((byte)0xFF, FlashBlockSize - Data.Count));
    }
    public uint Address { get; private set; }
    public ushort Percent { get; private set; }
    public List<byte> Data { get; private set; }
    public override string ToString()
    {
        return $"Address: 0x{Address:X8}, Percent: {Percent}, Data: {string.Join(" ", Data.Select(b => b.ToString("X2")))}";
    }
}

public class MemoryImage
{
    public List<byte> Data { get; private set; }
    public uint StartAddress { get; private set; }
    public MemoryImage()
    {
        Segment = 0;
        StartAddress = 0;
        Data = new List<byte>();
        Identifier = string.Empty;
        Timestamp = null;
    }
    public void ReadFile(string filePath)
    {
        ReadStream(File.OpenRead(filePath));
    }
    public void ReadStream(Stream stream)
    {
        // Without an end-of-file record, the read throws after one million records instead of
        // looping forever.
        const int LoopCheck = 1000000;
        Segment = 0;
        StartAddress = 0;
        Data.Clear();
        using (var hexReader = new IntelHexStreamReader(stream))
        {
            int loopCounter = 0;
            do
            {
                if (++loopCounter > LoopCheck)
                    throw new InvalidOperationException($"More than {LoopCheck} records without an end of file record");
                AppendData(hexReader.ReadHexRecord());
            }
            while (!hexReader.State.Eof);
            Identifier = GetIdentifier();
            Timestamp = GetTimestamp();
            GetAllStrings();
        }
    }
    private ushort Segment { get; set; }
    private void AppendData(IntelHexRecord intelHexRecord)
    {
        if (intelHexRecord.RecordType == IntelHexRecordType.ExtendedSegmentAddress)
            Segment = (ushort)((intelHexRecord.Data[0] << 8) | intelHexRecord.Data[1]);
        else if (intelHexRecord.RecordType == IntelHexRecordType.Data)
        {
            // Segment times 16 plus offset, e.g. segment 0x1000 and offset 0x0020 give 0x10020.
            uint address = ((uint)Segment << 4) + intelHexRecord.Offset;
            // The first data record fixes StartAddress; each later one must start exactly where
            // the image ends, or the read throws.
            if (Data.Count == 0)
            {
                StartAddress = address;
                Data.AddRange(intelHexRecord.Data);
            }
            else if (address == StartAddress + Data.Count)
            {
                Data.AddRange(intelHexRecord.Data);
            }
            else
                throw new InvalidOperationException($"Non-contiguous data at address 0x{address:X8}");
        }
    }
    public string Identifier { get; private set; }
    private string GetIdentifier()
    {
        string dataString = Encoding.Default.GetString(Data.ToArray());
        string regEx = "(?<family>Vario(?<variant>HID)?)\\s?(?<model>[0-9]{1,3})";
        // Returns the first match's full text; First throws InvalidOperationException when nothing
        // matches.
        return Regex.Matches(dataString, regEx).Select(x => x.Value).First();
    }
    public DateTime? Timestamp { get; private set; }
    private DateTime? GetTimestamp()
    {
        string dataString = Encoding.Default.GetString(Data.ToArray());
        string timestampPattern = "(?<MMM>Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec) (?<d>[ 0-9]{2}) (?<yyyy>[0-9]{4}) - (?<HH>[0-9]{2}):(?<mm>[0-9]{2}):(?<ss>[0-9]{2})";
        var matches = Regex.Matches(dataString, timestampPattern);
        if (matches.Count == 0)
            return null;
        // Removing " - " leaves month name, space-padded day, year and time for an
        // invariant-culture parse.
        return DateTime.Parse(matches.First().Value.Replace(" - ", " "), CultureInfo.InvariantCulture);
    }
    private void GetAllStrings()
    {
        string dataString = Encoding.Default.GetString(Data.ToArray());
        string stringPattern = "(?<text>[A-Za-z0-9 \\-:%\\.]{8,})";
        foreach (Match match in Regex.Matches(dataString, stringPattern))
        {
        }
    }
    public IEnumerable<MemoryBlock> GetBlocks()
    {
        for (int i = 0; i < Data.Count; i += MemoryBlock.FlashBlockSize)
        {
            uint address = StartAddress + (uint)i;
            // Percent marks where a block starts: with 200 bytes, i=64 gives ceil(6400/200)=32,
            // and no block reaches 100.
            ushort percent = (ushort)Math.Ceiling((100.0 * i) / Data.Count);
            if (i + MemoryBlock.FlashBlockSize <= Data.Count)
            {
                yield return new MemoryBlock(address, percent, Data.GetRange(i, MemoryBlock.FlashBlockSize));
            }
            else
            {
                yield return new MemoryBlock(address, percent, Data.GetRange(i, Data.Count - i));
            }
        }
    }
    public override string ToString()
    {
        return $"Start: 0x{StartAddress:X8}, Size: {Data.Count} bytes, Identifier: '{Identifier}'";
    }
}

/*
 * Tests MemoryImage on Intel HEX text that the Record helper builds, read from a temporary file or
 * a memory stream. The first test checks the segment-based start address, the identifier and build
 * date found in the data, and the split into padded flash blocks. The second test checks that
 * gaps, an image without an identifier and a wrong checksum make reading throw.
 */
using System.Globalization;
using VarioUpdaterDll;

namespace VarioUpdater.Tests;

public class MemoryImageTests
{
    private static string Record(int type, int offset, byte[] data)
    {
        byte[] bytes = [(byte)data.Length, (byte)(offset >> 8), (byte)offset, (byte)type, .. data];
        // The checksum is the negated byte sum, so all bytes plus the checksum add up to zero
        // modulo 256. For example, type 2 with data 10 00 gives the bytes 02 00 00 02 10 00, whose
        // sum is 0x14, so the checksum is 0xEC.
        byte checksum = (byte)-bytes.Aggregate(0, (sum, b) => sum + b);
        return ":" + Convert.ToHexString([.. bytes, checksum]);
    }

    private static MemoryImage Read(params string[] lines)
    {
        var image = new MemoryImage();
        image.ReadStream(new MemoryStream(System.Text.Encoding.ASCII.GetBytes(string.Join("\n", lines))));
        return image;
    }

    [Fact]
    public void ReadsSegmentedFileIntoPaddedBlocks()
    {
        byte[] text = System.Text.Encoding.ASCII.GetBytes("Vario 340 V2.1 Mar 14 2023 - 10:05:00 ");
        byte[] first = [.. text, .. Enumerable.Range(0, 64 - text.Length).Select(i => (byte)i)];
        byte[] second = Enumerable.Repeat((byte)0x11, 40).ToArray();

        string file = Path.GetTempFileName();
        File.WriteAllLines(file, [Record(2, 0, [0x10, 0x00]), Record(0, 0x20, first), Record(0, 0x60, second), Record(1, 0, [])]);
        var image = new MemoryImage();
        image.ReadFile(file);
        File.Delete(file);

        // Segment 0x1000 times 16 is 0x10000, plus the first data offset 0x20.
        Assert.Equal(0x10020u, image.StartAddress);
        Assert.Equal("Vario 340", image.Identifier);
        Assert.Equal(new DateTime(2023, 3, 14, 10, 5, 0), image.Timestamp);
        MemoryBlock[] blocks = image.GetBlocks().ToArray();
        Assert.Equal([0x10020u, 0x10060u], blocks.Select(b => b.Address));
        Assert.Equal([(ushort)0, (ushort)62], blocks.Select(b => b.Percent));
        Assert.All(blocks, b => Assert.Equal(MemoryBlock.FlashBlockSize, b.Data.Count));
        // The second record holds 40 bytes, so the last 24 bytes of its block are expected as the
        // padding value 0xFF.
        Assert.Equal(Enumerable.Repeat((byte)0xFF, 24), blocks[1].Data.Skip(40));

        // The build date reads the same under a culture with other month names and calendar.
        CultureInfo culture = CultureInfo.CurrentCulture;
        // ar-SA has Arabic month names and the Um al-Qura calendar by default, so the date has to
        // be read without the current culture.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("ar-SA");
        try
        {
            Assert.Equal(new DateTime(2023, 3, 14, 10, 5, 0), Read(Record(0, 0, text), Record(1, 0, [])).Timestamp);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void RejectsGapsMissingIdentifierAndBadRecords()
    {
        byte[] named = System.Text.Encoding.ASCII.GetBytes("Vario4");
        // The first record ends after 6 bytes and the next one starts at 0x40, which leaves a gap.
        Assert.Throws<InvalidOperationException>(() => Read(Record(0, 0, named), Record(0, 0x40, named), Record(1, 0, [])));
        Assert.Throws<InvalidOperationException>(() => Read(Record(0, 0, [1, 2, 3]), Record(1, 0, [])));
        // The record's checksum C5 is replaced by 00, so the bytes no longer sum to zero and the
        // reader throws IOException.
        Assert.Throws<IOException>(() => Read(Record(0, 0, named)[..^2] + "00", Record(1, 0, [])));
    }
}

/*
 * Tests CharacterCreationRoster.Apply on a synthetic class table written under files/dbfilesclient
 * in a fresh temporary folder per test instance. BuildTable fills a fixed header and 14 records,
 * with ids chosen by the caller, and the tests then read the flag word of each record back. One
 * test checks which ids end up without CreationDisabled and that no extra file is left. The other
 * checks that three malformed tables stay unchanged byte for byte.
 */
using System.Buffers.Binary;

namespace IxdaRo.Launcher.Tests;

public sealed class CharacterCreationRosterTests : IDisposable
{
    const uint CreationDisabled = 0x10000;
    /// <summary>
    /// The records start at byte 1336 and are 124 bytes each.
    /// </summary>
    const int Records = 1336, RecordSize = 124;
    readonly string folder = Directory.CreateTempSubdirectory("ixdaro-roster-").FullName;
    string Table => Path.Combine(folder, "files", "dbfilesclient", "chrclasses.db2");

    public void Dispose() => Directory.Delete(folder, true);

    /// A chrclasses.db2 of the layout Apply accepts: 14 records, the id at byte 0 and the flags at byte 8.
    static byte[] BuildTable(Func<int, int> idOf)
    {
        // Exactly the header area plus 14 records, with nothing after them.
        var data = new byte[Records + 14 * RecordSize];
        "WDC5"u8.CopyTo(data);
        foreach (var (offset, value) in new (int, uint)[] { (136, 14), (140, 39), (144, RecordSize), (152, 0xF5889D8C), (156, 0xB3938245), (200, 1), (212, Records), (216, 14) })
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(offset), value);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(400 + 10 * 24), 0);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(400 + 10 * 24 + 2), 32);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(400 + 15 * 24), 64);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(400 + 15 * 24 + 2), 32);
        for (var record = 0; record < 14; record++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(Records + record * RecordSize), (uint)idOf(record));
            // Every class starts enabled or disabled by turns, with one unrelated flag bit kept.
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(Records + record * RecordSize + 8), 1 | (record % 2 == 0 ? CreationDisabled : 0));
        }
        return data;
    }

    void Write(byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Table)!);
        File.WriteAllBytes(Table, data);
    }

    [Fact]
    public void OpensTheAlwaysOpenAndGrantedClassesAndClosesTheRest()
    {
        // Record 0 gets id 14 and record 13 gets id 1.
        Write(BuildTable(record => 14 - record));

        // Grants ids 2, 7 and 14.
        CharacterCreationRoster.Apply(folder, new HashSet<int> { 2, 7, 14 });

        var data = File.ReadAllBytes(Table);
        var enabled = new SortedSet<int>();
        for (var record = 0; record < 14; record++)
        {
            var flags = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(Records + record * RecordSize + 8));
            /// <summary>
            /// The unrelated bit 1 must survive in every record.
            /// </summary>
            Assert.Equal(1u, flags & 1);
            if ((flags & CreationDisabled) == 0) enabled.Add(14 - record);
        }
        // Ids 1, 3 and 4 open without a grant, 2 and 7 open through it, and 14 stays closed though
        // granted.
        Assert.Equal([1, 2, 3, 4, 7], enabled);
        // A single file means no temporary file was left beside the table.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(Table)!));
    }

    [Fact]
    public void LeavesAnUnknownLayoutUntouched()
    {
        // Three malformed tables: record 13 repeats id 1, the signature's first byte is changed,
        // and one header field is set to 60 instead of 64.
        var duplicate = BuildTable(record => record == 13 ? 1 : record + 1);
        var wrongSignature = BuildTable(record => record + 1);
        wrongSignature[0] = (byte)'X';
        var badField = BuildTable(record => record + 1);
        BinaryPrimitives.WriteUInt16LittleEndian(badField.AsSpan(400 + 15 * 24), 60);

        foreach (var table in new[] { duplicate, wrongSignature, badField })
        {
            Write(table);
            CharacterCreationRoster.Apply(folder, null);
            Assert.Equal(table, File.ReadAllBytes(Table));
        }
    }
}

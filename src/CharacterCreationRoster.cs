/*
 * Rewrites a class table file in the client so that only allowed classes can be created. Apply
 * reads the whole file, checks its header against fixed values, and locates the id and flags
 * fields through GetFieldOffset. It then sets or clears the CreationDisabled bit in each of the 14
 * records. Any failed check leaves the file untouched, and the file is rewritten only when some
 * flag changed.
 */
using System.Buffers.Binary;
using System.IO;

namespace IxdaRo.Launcher;

/// <summary>
/// Включает или отключает создание классов в chrclasses.db2 клиента.
/// Классы 1, 3 и 4 доступны всегда, остальные ниже последнего — только если выданы.
/// </summary>
internal static class CharacterCreationRoster
{
    const uint CreationDisabled = 0x10000;
    const int Fields = 39;
    const int RecordSize = 124;
    const int RecordCount = 14;

    internal static void Apply(string gameFolder, IReadOnlySet<int>? grantedClasses)
    {
        var path = Path.Combine(gameFolder, "files", "dbfilesclient", "chrclasses.db2");
        if (!File.Exists(path))
        {
            return;
        }

        var data = File.ReadAllBytes(path);
        // A size, signature or header value other than the expected ones means an unknown layout,
        // so the method exits without writing.
        if (data.Length < 1336 || !data.AsSpan(0, 4).SequenceEqual("WDC5"u8) ||
            ReadUInt32(data, 136) != RecordCount || ReadUInt32(data, 140) != Fields ||
            ReadUInt32(data, 144) != RecordSize || ReadUInt32(data, 152) != 0xF5889D8C ||
            ReadUInt32(data, 156) != 0xB3938245 || ReadUInt32(data, 200) != 1 ||
            ReadUInt32(data, 216) != RecordCount)
        {
            return;
        }

        var recordsOffset = ReadUInt32(data, 212);
        // All 14 records of 124 bytes, 1736 bytes in total, must fit between recordsOffset and the
        // end of the file.
        if (recordsOffset < 1336 || recordsOffset > data.Length - RecordCount * RecordSize)
        {
            return;
        }

        var idOffset = GetFieldOffset(data, 10);
        var flagsOffset = GetFieldOffset(data, 15);
        if (idOffset < 0 || flagsOffset < 0 || idOffset == flagsOffset)
        {
            return;
        }

        var ids = new HashSet<int>();
        var changed = false;
        for (var record = 0; record < RecordCount; record++)
        {
            var recordOffset = (int)recordsOffset + record * RecordSize;
            var id = (int)ReadUInt32(data, recordOffset + idOffset);
            // Ids must be 1 to 14 and unique. A bad id stops the method before anything is
            // written, which discards flags already changed in memory.
            if (id is < 1 or > RecordCount || !ids.Add(id))
            {
                return;
            }

            var fieldOffset = recordOffset + flagsOffset;
            var flags = ReadUInt32(data, fieldOffset);
            // Classes 1, 3 and 4 are always enabled, and ids 2 and 5 to 13 are enabled only when
            // granted. Id 14 is always disabled. With grantedClasses null, id 2 gets the bit set.
            var updatedFlags = id is 1 or 3 or 4 || id < RecordCount &&
                grantedClasses?.Contains(id) == true
                    ? flags & ~CreationDisabled
                    : flags | CreationDisabled;
            if (updatedFlags != flags)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(fieldOffset, 4), updatedFlags);
                changed = true;
            }
        }

        if (!changed)
        {
            return;
        }

        // The new bytes go to a temporary file that then replaces the original. After a successful
        // move, the delete in finally finds nothing to remove.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporaryPath, data);
            File.Move(temporaryPath, path, true);
        }
        finally
        {
            File.Delete(temporaryPath);
        }
    }

    static uint ReadUInt32(byte[] data, int offset) =>
        BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset, 4));

    static int GetFieldOffset(byte[] data, int field)
    {
        // A field passes only if the descriptor checks hold and its byte offset is at most 120, so
        // a four-byte read stays inside a 124-byte record. A bit offset of 64 returns 8, and a bit
        // offset of 60 returns -1.
        var descriptor = 400 + field * 24;
        var bitOffset = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(descriptor, 2));
        if (BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(descriptor + 2, 2)) != 32 ||
            bitOffset % 8 != 0 || bitOffset / 8 > 120 || ReadUInt32(data, descriptor + 4) != 0 ||
            ReadUInt32(data, descriptor + 8) != 0)
        {
            return -1;
        }

        return bitOffset / 8;
    }
}

/*
 * Packs sequenced building records into binary batches of at most a set size and reads them back.
 * Each batch starts with a UInt16 count of item ids, each id as a UInt16 byte length plus UTF-8
 * bytes. An Int32 record count follows, then fixed 41-byte records that refer to the id table by a
 * UInt16 index. Every batch carries its own table, so each one decodes without the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Godot;

namespace Zalteno.Core.World.Building;

/// Encoding is why a furnished half-megabyte cabin no longer balloons into a 2 MB UnixDgram.
public static class BuildBatchCodec
{
    /// Comfortable under OPS_BUFFER_MAX_PACKET_SIZE, so a batch fits an unfrozen packet
    /// with room for the header and the per-connection encryption overhead.
    public const int MaxBatchBytes = 32 * 1024;

    /// <summary>
    /// Sequence, type index, three double coordinates, yaw, health, open flag and paint, in the
    /// order Pack writes them.
    /// </summary>
    private const int RecordBytes = 4 + 2 + 8 * 3 + 4 + 4 + 1 + 2;

    /// <summary>
    /// Records are kept in input order across batches. The first record of a batch is always taken
    /// even if it alone exceeds the limit.
    /// </summary>
    public static List<byte[]> Pack(IReadOnlyList<(int Sequence, BuildRecord Record)> entries, int maxBatchBytes = MaxBatchBytes)
    {
        var batches = new List<byte[]>();
        if (entries.Count == 0) return batches;

        var index = 0;
        while (index < entries.Count)
        {
            var types = new List<string>();
            var indexOf = new Dictionary<string, ushort>();
            var started = new List<(int Sequence, ushort Type, BuildRecord Record)>();
            // Header: UInt16 type count plus Int32 record count. Example at 32768 bytes, all
            // records "wall": 6 + 6 for the type gives 12, plus 798 × 41 = 32730; a 799th record
            // would reach 32771 and starts the next batch.
            var size = 2 + 4;
            for (; index < entries.Count; index++)
            {
                var (sequence, record) = entries[index];
                var typeSize = 0;
                var isNew = !indexOf.TryGetValue(record.ItemId, out var typeIndex);
                if (isNew)
                {
                    // A UInt16 index cannot address more types, so a new id past that starts a
                    // fresh batch.
                    if (types.Count >= ushort.MaxValue) break;
                    typeSize = 2 + Encoding.UTF8.GetByteCount(record.ItemId);
                }

                // A new id's table entry is counted along with its record, so the batch closes
                // before either is added.
                if (started.Count > 0 && size + typeSize + RecordBytes > maxBatchBytes) break;
                if (isNew)
                {
                    typeIndex = (ushort)types.Count;
                    types.Add(record.ItemId);
                    indexOf[record.ItemId] = typeIndex;
                    size += typeSize;
                }

                started.Add((sequence, typeIndex, record));
                size += RecordBytes;
            }

            using var stream = new MemoryStream(size);
            // The writer is disposed, and so flushed, before ToArray reads the stream; leaveOpen
            // keeps the stream usable for that.
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            {
                writer.Write((ushort)types.Count);
                for (var i = 0; i < types.Count; i++)
                {
                    var bytes = Encoding.UTF8.GetBytes(types[i]);
                    writer.Write((ushort)bytes.Length);
                    writer.Write(bytes);
                }

                writer.Write(started.Count);
                foreach (var (sequence, type, record) in started)
                {
                    writer.Write(sequence);
                    writer.Write(type);
                    writer.Write((double)record.Position.X);
                    writer.Write((double)record.Position.Y);
                    writer.Write((double)record.Position.Z);
                    writer.Write(record.Yaw);
                    writer.Write(record.Health);
                    writer.Write(record.Open ? (byte)1 : (byte)0);
                    writer.Write(record.Paint);
                }

                writer.Flush();
            }

            batches.Add(stream.ToArray());
        }

        return batches;
    }

    /// <summary>
    /// Returns as many records as decode cleanly; it does not throw on malformed input.
    /// </summary>
    public static List<(int Sequence, BuildRecord Record)> Unpack(byte[] payload)
    {
        var records = new List<(int, BuildRecord)>();
        // Anything under 6 bytes cannot hold even the header.
        if (payload == null || payload.Length < 6) return records;

        try
        {
            using var stream = new MemoryStream(payload, writable: false);
            using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
            var typeCount = reader.ReadUInt16();
            var types = new string[typeCount];
            for (var i = 0; i < typeCount; i++)
            {
                var length = reader.ReadUInt16();
                var bytes = reader.ReadBytes(length);
                if (bytes.Length != length) return records;
                types[i] = Encoding.UTF8.GetString(bytes);
            }

            var recordCount = reader.ReadInt32();
            // Checks that the rest of the stream can hold every record before reserving capacity,
            // so a bogus count cannot force a large allocation.
            if (recordCount < 0 || stream.Length - stream.Position < recordCount * (long)RecordBytes) return records;

            records.Capacity = recordCount;
            for (var i = 0; i < recordCount; i++)
            {
                var sequence = reader.ReadInt32();
                var type = reader.ReadUInt16();
                var x = reader.ReadDouble();
                var y = reader.ReadDouble();
                var z = reader.ReadDouble();
                var yaw = reader.ReadSingle();
                var health = reader.ReadSingle();
                var open = reader.ReadByte();
                var paint = reader.ReadUInt16();
                // The bad record's bytes were already read, so the reader stays aligned on the
                // next record.
                if (type >= typeCount) continue;
                // Only the low bit of the open byte counts, and coordinates are narrowed back from
                // double to float.
                records.Add((sequence, new BuildRecord(types[type], new Vector3((float)x, (float)y, (float)z), yaw, health, (open & 1) != 0, paint)));
            }
        }
        catch (EndOfStreamException)
        {
        }

        return records;
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Zalteno.Core.World.Gen.Civil;

/// The road web's disk cache, one file per seed and preset.
public static class RoadCache
{
    const int Magic = 0x56524331;

    /// The fingerprint of the code the cache was written by.
    static Guid Build;

    /// Files outside the scanned folder that also feed the fingerprint.
    public static readonly string[] ExtraSources;

    static RoadCache()
    {
        // Without a stamped value the module version id is used, which follows the compiled
        // assembly rather than the sources.
        Build = Stamped ?? typeof(RoadCache).Assembly.ManifestModule.ModuleVersionId;
        ExtraSources = new[] { "../Landmarks/AirfieldSites.cs" };
    }

    public sealed record Entry(List<Road> Roads, int Failed, int Isolated, long Expanded, List<string> Notes);

    /// The folder the cache lives in; null or empty turns the cache off.
    public static string Directory { get; set; }

    /// The source fingerprint stamped into the assembly, if any.
    public static Guid? Stamped
    {
        get
        {
            foreach (object attribute in typeof(RoadCache).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
            {
                if (attribute is AssemblyMetadataAttribute meta &&
                    meta.Key == "WorldGenSources" &&
                    Guid.TryParseExact(meta.Value, "N", out Guid build))
                {
                    return build;
                }
            }
            return null;
        }
    }

    /// The fingerprint entries are checked against.
    public static Guid Key => Build;

    /// Replaces the fingerprint with a hash of the sources in the folder, when they can be read.
    public static void UseSources(string folder)
    {
        // A null hash keeps the current fingerprint.
        if (HashSources(folder) is Guid build)
        {
            Build = build;
        }
    }

    /// Hashes every source file's relative path and contents; null if the folder is missing or unreadable.
    public static Guid? HashSources(string folder)
    {
        if (folder == null || !System.IO.Directory.Exists(folder))
        {
            return null;
        }
        try
        {
            using MD5 md5 = MD5.Create();
            List<string> files = new();
            foreach (string f in System.IO.Directory.GetFiles(folder, "*.cs", SearchOption.AllDirectories))
            {
                // Paths become relative with forward slashes, so the same tree hashes alike on
                // Windows and Unix.
                files.Add(f.Substring(folder.Length).TrimStart('\\', '/').Replace('\\', '/'));
            }
            // An ordinal sort fixes the order regardless of how the file system lists files or of
            // culture.
            files.Sort(StringComparer.Ordinal);
            // Extra files go after the sort and resolve against the folder, so a missing one makes
            // the whole hash null.
            files.AddRange(ExtraSources);
            foreach (string rel in files)
            {
                byte[] path = Encoding.UTF8.GetBytes(rel);
                byte[] body = File.ReadAllBytes(Path.Combine(folder, rel));
                // The path is hashed too, so renaming or moving a file changes the fingerprint.
                md5.TransformBlock(path, 0, path.Length, null, 0);
                md5.TransformBlock(body, 0, body.Length, null, 0);
            }
            md5.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            // An MD5 digest is 16 bytes, exactly the size of a Guid.
            return new Guid(md5.Hash);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// The file for one (seed, preset) pair.
    static string PathFor(int seed, uint preset)
    {
        string dir = Directory;
        // The preset takes eight hex digits, so seed 7 with preset 255 gives roads-7-000000FF.bin.
        return string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, $"roads-{seed}-{preset:X8}.bin");
    }

    /// Loads the entry, or null on any mismatch or read failure.
    public static Entry TryLoad(int seed, uint preset)
    {
        string path = PathFor(seed, preset);
        if (path == null || !File.Exists(path))
        {
            return null;
        }
        try
        {
            using BinaryReader reader = new(File.OpenRead(path));
            // The header is magic, seed, preset, a zero word and the 16-byte fingerprint; any
            // difference is a miss.
            if (reader.ReadInt32() != Magic ||
                reader.ReadInt32() != seed ||
                (uint)reader.ReadInt32() != preset ||
                reader.ReadInt32() != 0 ||
                new Guid(reader.ReadBytes(16)) != Build)
            {
                return null;
            }
            int count = reader.ReadInt32();
            List<Road> roads = new(count);
            for (int i = 0; i < count; i++)
            {
                int id = reader.ReadInt32();
                RoadClass road = (RoadClass)reader.ReadInt32();
                int from = reader.ReadInt32();
                int to = reader.ReadInt32();
                int joins = reader.ReadInt32();
                RoadNode[] nodes = new RoadNode[reader.ReadInt32()];
                for (int n = 0; n < nodes.Length; n++)
                {
                    // The four floats are read in the order Save writes them (X, Z, Y, Along), so
                    // both sides must change together.
                    nodes[n] = new RoadNode(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                }
                roads.Add(new Road(id, road, nodes, from, to, joins));
            }
            int failed = reader.ReadInt32();
            int isolated = reader.ReadInt32();
            long expanded = reader.ReadInt64();
            List<string> notes = new(reader.ReadInt32());
            // Capacity equals the stored count here because nothing has been added yet; a negative
            // count throws and becomes a miss.
            for (int i = notes.Capacity; i > 0; i--)
            {
                notes.Add(reader.ReadString());
            }
            return new Entry(roads, failed, isolated, expanded, notes);
        }
        catch (Exception)
        {
            // A truncated or damaged file throws somewhere above and is treated as a miss.
            return null;
        }
    }

    /// Writes the entry through a temporary file, then moves it into place.
    public static void Save(int seed, uint preset, Entry entry)
    {
        string path = PathFor(seed, preset);
        if (path == null)
        {
            return;
        }
        try
        {
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            // The writer must be closed before the move, hence the inner using block.
            using (BinaryWriter writer = new(File.Create(temp)))
            {
                writer.Write(Magic);
                writer.Write(seed);
                writer.Write(preset);
                writer.Write(0);
                writer.Write(Build.ToByteArray());
                writer.Write(entry.Roads.Count);
                foreach (Road road in entry.Roads)
                {
                    writer.Write(road.Id);
                    writer.Write((int)road.Class);
                    writer.Write(road.From);
                    writer.Write(road.To);
                    writer.Write(road.JoinsRoad);
                    writer.Write(road.Nodes.Length);
                    foreach (RoadNode n in road.Nodes)
                    {
                        writer.Write(n.X);
                        writer.Write(n.Z);
                        writer.Write(n.Y);
                        writer.Write(n.Along);
                    }
                }
                writer.Write(entry.Failed);
                writer.Write(entry.Isolated);
                writer.Write(entry.Expanded);
                writer.Write(entry.Notes.Count);
                foreach (string note in entry.Notes)
                {
                    writer.Write(note);
                }
            }
            // The overwriting move swaps in a complete file; a failure mid-write leaves only the
            // .tmp behind.
            File.Move(temp, path, true);
        }
        catch (Exception)
        {
            // A failed write only costs a rebuild next time.
        }
    }
}

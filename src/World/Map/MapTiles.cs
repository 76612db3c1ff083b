using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Streaming;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Map;

/// <summary>
/// The map's picture store: a per-tile texture cache across a dyadic ladder
/// of eight levels. Level 0 is 256 m across; level 7 covers 32 km.
///
/// Tiles are baked on the CPU across the worker pool, kept on disk under a
/// per-world apparatus fingerprint, and uploaded a few per frame within the
/// stream budget. While a tile's cached picture is out of date, the old
/// picture is shown until its repaint arrives.
/// </summary>
public sealed partial class MapTiles : Node
{
    public const string NodeName = "MapTiles";
    /// <summary>A tile's pixels along each edge.</summary>
    public const int Resolution = 128;
    public const float BaseSpan  = 256f;
    public const int Levels      = 8;
    /// <summary>
    /// At most 512 tiles, about 24 MiB of 49 152-byte pixel data.
    /// </summary>
    public const int CacheLimit  = 512;

    readonly Dictionary<TileKey, ImageTexture> _ready = new();
    readonly Dictionary<TileKey, ulong> _touched = new();
    readonly Dictionary<TileKey, int> _dirty = new();
    /// <summary>Tiles showing a repaint that has no disk copy; evicting one marks it out of date again.</summary>
    readonly HashSet<TileKey> _unsaved = [];
    readonly HashSet<TileKey> _inFlight = [];
    readonly ConcurrentQueue<Baked> _done = new();
    readonly List<TileKey> _scratch = [];

    TerrainField? _field;
    TerrainOverlay? _overlay;
    CancellationTokenSource _cancellation = new();
    string _cacheDir = string.Empty;
    int _maxJobs = 1;
    int _running;
    ulong _clock;

    public int ReadyCount => _ready.Count;
    /// <summary>
    /// This counts bakes still running, not results waiting in _done.
    /// </summary>
    public int PendingCount => _running;
    /// <summary>Advances each time a tile is (re)uploaded, so a primer can
    /// wait for the paint it asked for without reaching into the loop.</summary>
    public ulong Revision { get; private set; }

    /// <summary>Is the tile's picture already uploaded?</summary>
    public bool HasReady(int level, int tileX, int tileZ) =>
        _ready.ContainsKey(new TileKey(level, tileX, tileZ));

    /// <summary>
    /// Bind the world the tiles paint. The overlay is shared with the
    /// renderer and grows as you dig, and dug terrain's colour is in it.
    /// </summary>
    public void Bind(TerrainField field, TerrainOverlay? overlay = null)
    {
        _field = field;
        _overlay = overlay;
        _cacheDir = OpenCache(field);

        // Ground dug into the overlay and trees felled are marked out of
        // date, so the tiles under them are repainted over what is cached.
        if (overlay is not null && !overlay.IsEmpty)
            foreach (var (cx, cz, _, _, _) in overlay.Snapshot())
                Invalidate(new Rect2(cx * 64f, cz * 64f, 64f, 64f));
        if (FellField.Current?.Ledger is { } ledger && ledger.FelledAt.Count > 0)
            foreach (var packed in ledger.FelledAt.Keys)
                InvalidateTreeCell(TreeId.FromPacked(packed));
    }

    /// <summary>
    /// The directory under which this world's tiles live, creating it and
    /// discarding anything baked from a different apparatus. The fingerprint
    /// is the generator's own (field, biome rule, preset, painter epoch),
    /// so revising any of them starts the picture over on its own and never
    /// by anybody's remembering to.
    /// </summary>
    static string OpenCache(TerrainField field)
    {
        var directory = UserPaths.MapCache(field.Preset.Id, field.Seed.Value);
        var stampPath = directory + "/cache.json";
        var stamp = Json.Stringify(new Godot.Collections.Dictionary
        {
            ["generator"] = 0,
            ["biome"] = BiomeTable.Fingerprint(),
            ["preset"] = field.Preset.Fingerprint,
            ["painter"] = 0,
            ["epoch"] = 1,
            ["resolution"] = Resolution,
            ["base_span"] = BaseSpan,
            ["codec"] = "deflate",
        });

        // The stamp must match as exact text. Any changed field, key order included, clears the
        // directory.
        var matches = Godot.FileAccess.FileExists(stampPath)
            && Godot.FileAccess.GetFileAsString(stampPath) == stamp;
        if (!matches && DirAccess.DirExistsAbsolute(directory))
            Clear(directory);

        // If the directory cannot be made, the empty path turns off all disk reads and writes for
        // this world.
        if (!UserPaths.Ensure(directory))
            return string.Empty;
        if (!matches)
        {
            using var file = Godot.FileAccess.Open(stampPath, Godot.FileAccess.ModeFlags.Write);
            if (file is not null)
                file.StoreString(stamp);
        }
        return ProjectSettings.GlobalizePath(directory);
    }

    /// <summary>Forget a world's pictures so the next binding repaints them.</summary>
    static void Clear(string directory)
    {
        // GetFilesAt returns bare names, so each one is joined back to the directory. The stamp is
        // removed too and rewritten below.
        foreach (var path in DirAccess.GetFilesAt(directory))
            DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(directory + "/" + path));
    }

    /// <summary>A tile's edge at a zoom level.</summary>
    public static float SpanOf(int level) => BaseSpan * (1 << level);
    /// <summary>Metres per texture pixel at a zoom level.</summary>
    public static float ScaleOf(int level) => SpanOf(level) / Resolution;

    /// <summary>The finest level whose pixel covers a view's metres per pixel.</summary>
    public static int LevelFor(float metresPerPixel)
    {
        var pixels = metresPerPixel / ScaleOf(0);
        if (pixels <= 0f)
            return 0;
        // Rounds log2 of the ratio to level 0's 2 m pixel. For example, 4 m/px gives a ratio of 2
        // and level 1, and 3 m/px gives a ratio of 1.5, which rounds to level 1 as well.
        var level = (int)MathF.Round(MathF.Log(pixels) / MathF.Log(2f));
        return Math.Clamp(level, 0, Levels - 1);
    }

    /// <summary>The tile of a level that holds a world point.</summary>
    public static Vector2I TileAt(int level, float x, float z)
    {
        var span = SpanOf(level);
        return new Vector2I(TerrainNoise.Floor(x / span), TerrainNoise.Floor(z / span));
    }

    public override void _Ready()
    {
        // Headless runs never upload or evict, because _Process is off.
        if (LaunchOptions.Headless)
        {
            SetProcess(false);
            return;
        }
        // Half the cores, and never fewer than two bakes at once.
        _maxJobs = Math.Max(2, CpuBudget.Cores / 2);
    }

    public override void _EnterTree()
    {
        FellField.CellsChanged += OnTreeCellsChanged;
    }

    public override void _ExitTree()
    {
        FellField.CellsChanged -= OnTreeCellsChanged;
        _cancellation.Cancel();
        _cancellation.Dispose();
        // A fresh source lets jobs queued after re-entry run, while those already started see the
        // old one cancelled.
        _cancellation = new CancellationTokenSource();
        _dirty.Clear();
    }

    void OnTreeCellsChanged(IReadOnlyList<TreeId> cells)
    {
        foreach (var id in cells)
            InvalidateTreeCell(id);
    }

    void InvalidateTreeCell(TreeId id)
    {
        // Tree cells are 5 m, so the centre of cell 10 is at 52.5 m. A 32 m square around it
        // reaches from 36.5 m to 68.5 m.
        var x = (id.Cx + 0.5f) * 5f;
        var z = (id.Cz + 0.5f) * 5f;
        Invalidate(new Rect2(x - 16f, z - 16f, 32f, 32f));
    }

    public override void _Process(double delta)
    {
        unchecked { _clock++; }
        Upload();
        Evict();
    }

    /// <summary>
    /// Mark every tile that overlaps an area as out of date, so its picture
    /// is repainted the next time it is asked for.
    /// </summary>
    public void Invalidate(Rect2 area)
    {
        if (_field is null)
            return;

        var largest = MathF.Max((float)area.Size.X, (float)area.Size.Y);
        for (var level = 0; level < Levels; level++)
        {
            // Past level 2, a patch smaller than 0.4 of a pixel stops the loop, and so do all
            // coarser levels. A 32 m tree patch marks levels 0–5, since level 6's 128 m pixel
            // gives 51.2 > 32. A 64 m overlay chunk marks levels 0–6.
            if (level > 2 && largest < ScaleOf(level) * 0.4f)
                break;     // a thin patch repaints only the fine levels

            var low = TileAt(level, (float)area.Position.X, (float)area.Position.Y);
            // An End lying exactly on a tile edge also marks the next tile over, which only causes
            // an extra repaint.
            var high = TileAt(level, (float)area.End.X, (float)area.End.Y);
            for (var z = low.Y; z <= high.Y; z++)
            for (var x = low.X; x <= high.X; x++)
            {
                var key = new TileKey(level, x, z);
                // The mark is a counter rather than a flag. Upload clears it only if no
                // invalidation arrived after the bake was queued, so a dig made mid-bake still
                // triggers another repaint.
                _dirty[key] = _dirty.GetValueOrDefault(key) + 1;
            }
        }
    }

    /// <summary>
    /// The texture for a tile, queueing a bake on a miss. The picture lasts
    /// only as long as the world stands still.
    /// </summary>
    public ImageTexture? Get(int level, int tileX, int tileZ)
    {
        var key = new TileKey(level, tileX, tileZ);
        _touched[key] = _clock;
        var known = _ready.TryGetValue(key, out var texture);
        if (_dirty.ContainsKey(key))
        {
            // Forcing a paint skips the disk copy, which holds the out-of-date picture.
            Queue(key, forcePaint: true);
            return texture;      // out of date: the old picture until then
        }
        if (known)
            return texture;
        Queue(key);
        return null;
    }

    void Queue(TileKey key, bool forcePaint = false)
    {
        if (_field is null || _inFlight.Contains(key))
            return;
        // When every worker is busy the request is dropped rather than held. Get runs again on a
        // later frame and asks again.
        if (_running >= _maxJobs || !_inFlight.Add(key))
            return;

        var cached = _cacheDir.Length == 0 ? string.Empty : TilePath(_cacheDir, key);
        var field = _field;
        var overlay = _overlay;
        var ledger = FellField.Current?.Ledger;
        var token = _cancellation.Token;
        var span = SpanOf(key.Level);
        // A snapshot of the out-of-date counter, carried back in Baked.Revision for the comparison
        // in Upload.
        var startRev = _dirty.GetValueOrDefault(key);
        Interlocked.Increment(ref _running);

        _ = Task.Run(() =>
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                if (token.IsCancellationRequested)
                {
                    _done.Enqueue(new Baked(key, null, false, 0L, null, startRev));
                    return;
                }

                if (!forcePaint
                    && ReadTileOffThread(cached) is { } bytes)
                {
                    _done.Enqueue(new Baked(key, bytes, false, 0L, null, startRev));
                    return;
                }

                var pixels = MapPainter.Paint(field, key.X * span, key.Z * span,
                                              span, Resolution, overlay, ledger);
                // Only a bake of a tile that was not marked out of date when queued is saved to
                // disk. Dug and felled areas are marked again at every Bind, so their repaints
                // never need a disk copy and are not written.
                if (startRev == 0 && cached.Length > 0 && !token.IsCancellationRequested)
                    WriteTileOffThread(cached, pixels);
                _done.Enqueue(new Baked(key, pixels, true, stopwatch.ElapsedMilliseconds, null, startRev));
            }
            catch (Exception failure)
            {
                _done.Enqueue(new Baked(key, null, false,
                                        stopwatch.ElapsedMilliseconds, failure.ToString(), startRev));
            }
            finally
            {
                Interlocked.Decrement(ref _running);
            }
        });
    }

    /// <summary>
    /// Upload the baked pictures, a few per frame within the stream budget.
    /// Pixel data crosses as a plain byte array; GPU upload happens here on
    /// the main thread.
    /// </summary>
    void Upload()
    {
        if (_done.IsEmpty)
            return;

        var budget = StreamBudget.Allowance(1000L);
        if (budget <= 0)
            return;

        var start = Time.GetTicksUsec();
        var baked = 0;
        while (baked < 8 && _done.TryDequeue(out var result))
        {
            _inFlight.Remove(result.Key);
            if (result.Failure is { } failure)
            {
                // The worker's exception is not otherwise seen: a tile that
                // will not paint is otherwise the map silently being
                // grey forever.
                GD.PrintErr($"[map] tile L{result.Key.Level} ({result.Key.X}, {result.Key.Z}) "
                          + $"failed to bake: {failure}");
                _dirty.Remove(result.Key);
            }
            else if (result.Pixels is { } pixels)
            {
                if (result.Fresh)
                {
                    // If queuedAt exceeds the bake's revision, the area changed again while it
                    // painted; the mark stays and the next Get queues another repaint.
                    if (_dirty.TryGetValue(result.Key, out var queuedAt)
                        && queuedAt <= result.Revision)
                        _dirty.Remove(result.Key);
                    if (result.Revision > 0)
                        _unsaved.Add(result.Key);
                    if (result.Milliseconds > 250)
                        GD.Print($"[map] tile L{result.Key.Level} ({result.Key.X}, {result.Key.Z}) "
                               + $"baked in {result.Milliseconds} ms");
                }
                else if (_dirty.TryGetValue(result.Key, out var markedAt)
                         && markedAt <= result.Revision)
                    _dirty.Remove(result.Key);

                using var image = Image.CreateFromData(
                    Resolution, Resolution, false, Image.Format.Rgb8, pixels);
                // Updating the existing texture in place keeps every draw that holds it showing
                // the new picture.
                if (_ready.TryGetValue(result.Key, out var existing)
                    && GodotObject.IsInstanceValid(existing))
                    existing.SetImage(image);   // keep the same texture for the draws
                else
                    _ready[result.Key] = ImageTexture.CreateFromImage(image);
                Revision++;

                // The time budget is checked only after an upload; at most 8 results are taken per
                // frame.
                if (Time.GetTicksUsec() - start >= (ulong)budget)
                    break;
            }
            baked++;
        }

        StreamBudget.Spend(Time.GetTicksUsec() - start);
    }

    static string TilePath(string directory, TileKey key) =>
        Path.Combine(directory, $"L{key.Level}_{key.X}_{key.Z}.tile");

    /// <summary>A cached tile's pixels, or null in all the ways it can fail.</summary>
    static byte[]? ReadTileOffThread(string path)
    {
        if (path.Length == 0 || !File.Exists(path))
            return null;
        try
        {
            // 128 × 128 RGB8 comes to 49 152 bytes, the size Upload hands to Image.CreateFromData.
            const int length = Resolution * Resolution * 3;
            var pixels = new byte[length];
            using var stream = File.OpenRead(path);
            using var deflate = new DeflateStream(stream, CompressionMode.Decompress);
            var position = 0;
            while (position < length)
            {
                var read = deflate.Read(pixels, position, length - position);
                // A stream that ends short gives null, and the caller then paints the tile from
                // scratch.
                if (read <= 0)
                    return null;       // corrupt: repaint rather than show a bad pixel
                position += read;
            }
            return pixels;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Write a tile off the main thread: temp file, then rename.</summary>
    static void WriteTileOffThread(string path, byte[] pixels)
    {
        if (path.Length == 0)
            return;
        try
        {
            // Each thread uses its own temp name, so two workers saving the same tile never write
            // into one file. The rename then replaces the tile file whole.
            var temp = $"{path}.{System.Environment.CurrentManagedThreadId}.tmp";
            using (var stream = File.Create(temp))
            using (var deflate = new DeflateStream(stream, CompressionLevel.Fastest))
                deflate.Write(pixels, 0, pixels.Length);
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            // A tile that cannot be saved is only one worth rebaking later.
        }
    }

    /// <summary>
    /// Drop the least recently seen tiles beyond the cache limit. Eviction
    /// frees textures; the disk copy (already written at bake) remains.
    /// </summary>
    void Evict()
    {
        if (_ready.Count <= CacheLimit)
            return;

        _scratch.Clear();
        _scratch.AddRange(_ready.Keys);
        // Sorts oldest first. A tile never passed to Get counts as seen at 0, so it goes first.
        _scratch.Sort((a, b) => LastSeen(a).CompareTo(LastSeen(b)));
        var excess = _ready.Count - CacheLimit;
        for (var i = 0; i < excess; i++)
        {
            var key = _scratch[i];
            _ready.Remove(key);           // dropping the last reference frees it
            _touched.Remove(key);
            if (_unsaved.Remove(key))
                _dirty.TryAdd(key, 1);
        }
    }

    ulong LastSeen(TileKey key) => _touched.TryGetValue(key, out var seen) ? seen : 0UL;

    readonly record struct TileKey(int Level, int X, int Z);

    sealed record Baked(
        TileKey Key,
        byte[]? Pixels,
        bool Fresh,
        long Milliseconds,
        string? Failure,
        int Revision = 0);
}

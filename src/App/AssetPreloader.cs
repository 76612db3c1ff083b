using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Zalteno.Core.App;

/// <summary>Warms the disk read of every catalogued asset, in the background, right after world entry.
/// Every later load of an item scene, model, sound, texture or icon then finds it held, so the first
/// use of anything costs no stall. The texture set is one directory crawl for the image extensions,
/// so new image assets are preloaded without a path list to update. Files absent from the project
/// are skipped silently.</summary>
public sealed partial class AssetPreloader : Node
{
    public const string NodeName = "AssetPreloader";
    /// <summary>
    /// Frame time accumulated before preloading starts anyway, even if the player has not been
    /// released.
    /// </summary>
    private const double GiveUpWaitingSeconds = 60.0;

    private bool _started;
    private double _waited;
    private int _total;
    private ulong _startedAt;

    public Net.GameSession Session { get; set; }

    /// <summary>Whether a catalogued path is in the held set.</summary>
    public static bool Has(string path) => Held.ContainsKey(path);

    /// <summary>The held resource behind a catalogued path, or null when it is not in the held set.</summary>
    public static Resource TryGetHeld(string path) => Held.TryGetValue(path, out Resource resource) ? resource : null;

    /// <summary>Catalogues a loaded resource under its path so later lookups find it.</summary>
    internal static void Hold(string path, Resource resource) => Held[path] = resource;

    /// <summary>How many background loads are held, for tests and logging.</summary>
    public static int HeldCount => Held.Count;

    /// <summary>Forget everything between sessions, the sample bank's state included.</summary>
    public static void Clear()
    {
        Held.Clear();
        // Resetting Finished lets waiters in the next session block until that session's preload
        // completes.
        Audio.SampleBank.Clear();
        Finished = false;
    }

    /// <summary>True once every requested resource has been loaded, or when preloading is skipped
    /// (headless runs or <c>--nopreload</c>). Tests and the frame-time probe wait on this.</summary>
    public static bool Finished { get; private set; }

    public override void _Ready()
    {
        // Finished is set immediately so waiters never hang. With processing off, Begin never runs
        // and nothing gets held.
        if (LaunchOptions.Headless || System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--nopreload") >= 0)
        {
            Finished = true;
            // No process loop at all.
            SetProcess(false);
        }
    }

    /// <summary>Loads catalogued resources on threads until all are held. Begins only once the player
    /// has been released into the world, or past <see cref="GiveUpWaitingSeconds"/> when that never happens.</summary>
    public override void _Process(double delta)
    {
        if (!_started)
        {
            _waited += delta;
            // The pattern is also true when Session or Runtime is null, so a missing session just
            // waits out the full 60 seconds before beginning.
            if (_waited < GiveUpWaitingSeconds && Session?.Runtime is not { IsPlayerReleased: true })
            {
                return;
            }
            Begin();
        }

        // Walks backwards so RemoveAt does not shift an unvisited entry into the current index.
        for (int index = _inFlight.Count - 1; index >= 0; index--)
        {
            string path = _inFlight[index];
            ResourceLoader.ThreadLoadStatus status = ResourceLoader.LoadThreadedGetStatus(path);
            if (status == ResourceLoader.ThreadLoadStatus.InProgress)
            {
                continue;
            }
            // Any status other than InProgress ends tracking. Only a Loaded status with a non-null
            // result is held; every other outcome warns and moves on.
            _inFlight.RemoveAt(index);
            if (status == ResourceLoader.ThreadLoadStatus.Loaded)
            {
                Resource resource = ResourceLoader.LoadThreadedGet(path);
                if (resource != null)
                {
                    Held[path] = resource;
                    continue;
                }
            }
            GD.PushWarning("[preload] could not load " + path);
        }

        // Caps concurrent threaded requests at the worker budget and refills the free slots every
        // frame.
        while (_pending.Count > 0 && _inFlight.Count < CpuBudget.BackgroundWorkers)
        {
            (string path, string typeHint) = _pending.Dequeue();
            // A request that is not accepted is dropped without being retried or logged, yet it
            // stays counted in _total.
            if (ResourceLoader.LoadThreadedRequest(path, typeHint) == Error.Ok)
            {
                _inFlight.Add(path);
            }
        }

        // Checked after the refill, so an empty wanted list finishes on the same frame Begin runs.
        if (_pending.Count == 0 && _inFlight.Count == 0)
        {
            // _total is the number of paths queued, not loads that succeeded, and Held.Count
            // includes resources held before Begin. Ticks are in microseconds, so 2,500,000 prints
            // as 2500 ms.
            GD.Print($"[preload] {_total} resource(s) loaded in the background in {(Time.GetTicksUsec() - _startedAt) / 1000.0:0} ms; {Held.Count} held");
            Finished = true;
            SetProcess(false);
        }
    }

    private void Begin()
    {
        _started = true;
        _startedAt = Time.GetTicksUsec();
        foreach ((string path, string typeHint) in Wanted())
        {
            // Paths already held, for example through Hold, are not requested again.
            if (!Held.ContainsKey(path))
            {
                _pending.Enqueue((path, typeHint));
            }
        }
        _total = _pending.Count;
        // Also pre-bake every craft vehicle.
        Vehicles.CraftField.Prebake(Vehicles.VehicleSpec.All.Values.Where(spec => spec.Kind == "craft").Select(spec => spec.Id));
    }

    /// <summary>The catalogued resources, deduplicated. The textures come from a directory crawl
    /// instead of a list, so new image assets (PNG, JPEG, or WebP) are picked up without a list edit.</summary>
    internal static IEnumerable<(string path, string typeHint)> Wanted()
    {
        // Each path is yielded only once across all groups, and the first group to yield it fixes
        // its type hint.
        var seen = new HashSet<string>();

        // Every texture in the building textures folder, image extensions only.
        foreach (string file in ResourceLoader.ListDirectory("res://Assets/Building/Textures"))
        {
            // ListDirectory marks folders with a trailing slash.
            if (file.EndsWith('/'))
            {
                continue; // a subfolder, not a resource
            }
            string ext = file.GetExtension().ToLowerInvariant();
            // Matching ignores case, so "PNG" passes. Only these three spellings count, so a
            // ".jpeg" file is skipped.
            if (ext is not ("png" or "jpg" or "webp"))
            {
                continue;
            }
            string path = "res://Assets/Building/Textures/" + file;
            if (ResourceLoader.Exists(path) && seen.Add(path))
            {
                yield return (path, "Texture2D");
            }
        }

        // Every buildable item's scene and model.
        foreach (Items.ItemDefinition item in Items.ItemDatabase.All)
        {
            // Buildable items are yielded first, and since the queue is FIFO their scenes are
            // requested ahead of all other items'.
            if (!item.IsBuildable)
            {
                continue;
            }
            foreach (string path in new[] { item.ScenePath, item.ModelPath })
            {
                // An empty path is skipped before ResourceLoader is asked about it.
                if (path.Length > 0 && ResourceLoader.Exists(path) && seen.Add(path))
                {
                    yield return (path, "PackedScene");
                }
            }
        }

        // Every item's scene and model; vehicles likewise. ScenePath may equal ModelPath,
        // hence the seen-set instead of one Load per row.
        foreach (Items.ItemDefinition item in Items.ItemDatabase.All)
        {
            foreach (string path in new[] { item.ScenePath, item.ModelPath })
            {
                if (path.Length > 0 && ResourceLoader.Exists(path) && seen.Add(path))
                {
                    yield return (path, "PackedScene");
                }
            }
        }
        foreach (var vehicle in Vehicles.VehicleSpec.All.Values)
        {
            if (vehicle.Model.Length > 0 && ResourceLoader.Exists(vehicle.Model) && seen.Add(vehicle.Model))
            {
                yield return (vehicle.Model, "PackedScene");
            }
        }
        // The campfire model.
        if (ResourceLoader.Exists("res://Assets/Items/campfire/campfire.glb") && seen.Add("res://Assets/Items/campfire/campfire.glb"))
        {
            yield return ("res://Assets/Items/campfire/campfire.glb", "PackedScene");
        }

        // Every dressing-rock pick: three sizes, each in three variants (no suffix, "_2", "_3").
        for (int variant = 0; variant < 3; variant++)
        {
            // Variant 0 has no suffix and variants 1 and 2 give "_2" and "_3", e.g.
            // medium_stone_2.tscn.
            string suffix = variant == 0 ? "" : $"_{variant + 1}";
            foreach (string size in new[] { "small", "medium", "large" })
            {
                string path = $"res://Assets/Models/Rocks/{size}_stone{suffix}.tscn";
                if (ResourceLoader.Exists(path) && seen.Add(path))
                {
                    yield return (path, "PackedScene");
                }
            }
        }

        // Every ambience and weather SAMPLE — by enumeration, so a newly added wav is warm without a list edit.
        foreach (string folder in new[] { "res://Assets/Audio/Ambience", "res://Assets/Audio/Weather" })
        {
            foreach (string sample in Audio.SampleBank.FilesIn(folder))
            {
                if (ResourceLoader.Exists(sample) && seen.Add(sample))
                {
                    yield return (sample, "AudioStream");
                }
            }
        }

        // Every inventory icon.
        foreach (Items.ItemDefinition item in Items.ItemDatabase.All)
        {
            if (item.IconPath.Length > 0 && ResourceLoader.Exists(item.IconPath) && seen.Add(item.IconPath))
            {
                yield return (item.IconPath, "Texture2D");
            }
        }
    }

    private readonly Queue<(string path, string typeHint)> _pending = new Queue<(string path, string typeHint)>();
    private readonly List<string> _inFlight = new List<string>();
    /// <summary>Keyed on resource path. Static so any caller can look a warmed resource up by the path
    /// it already holds; cleared when the session leaves.</summary>
    private static readonly Dictionary<string, Resource> Held = new();
}

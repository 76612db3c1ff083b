using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;

namespace Zalteno.Core.App;

/// <summary>
/// Brings every resource the client will soon need in off the disc in the background, and holds the ones that result for
/// good, because a resource the engine is free to let go of the moment nothing references it is one it will let go of and
/// load again when it is needed.
/// </summary>
/// <remarks>
/// What it warms is the item, vehicle and prop models and the item icons, starting once the player has been released
/// into the world.
/// </remarks>
public sealed partial class AssetPreloader : Node
{
    public const string NodeName = "AssetPreloader";

    private const double GiveUpWaitingSeconds = 60;

    /// <summary>
    /// Every resource loaded here, held so the engine does not free it.
    /// </summary>
    private static readonly Dictionary<string, Resource> Held = new();

    private readonly Queue<(string Path, string TypeHint)> _pending = new();
    private readonly List<string> _inFlight = new();
    private bool _started;
    private double _waited;
    private int _total;
    private ulong _startedAt;

    /// <summary>The session whose runtime tells when the player has been released.</summary>
    public GameSession Session { get; set; }

    /// <summary>
    /// Whether the resource at <paramref name="path" /> has already been loaded and is held.
    /// </summary>
    public static bool Has(string path) => Held.ContainsKey(path);

    public static int HeldCount => Held.Count;

    /// <summary>
    /// <c>true</c> once every resource has been loaded, or when preloading is switched off.
    /// </summary>
    public static bool Finished { get; private set; }

    public override void _Ready()
    {
        if (LaunchOptions.Headless || System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--nopreload") >= 0)
        {
            Finished = true;
            SetProcess(false);
        }
    }

    /// <remarks>
    /// Waits until the player is released, then keeps a few threaded loads in flight and holds what they return.
    /// </remarks>
    public override void _Process(double delta)
    {
        if (!_started)
        {
            _waited += delta;
            // After GiveUpWaitingSeconds the warm-up starts even if the player was never released.
            if (_waited < GiveUpWaitingSeconds)
            {
                WorldRuntime runtime = Session?.Runtime;
                if (runtime is null || !runtime.IsPlayerReleased)
                {
                    return;
                }
            }

            Begin();
        }

        // Walks backwards so RemoveAt does not shift entries that are still to be checked.
        for (int i = _inFlight.Count - 1; i >= 0; i--)
        {
            string path = _inFlight[i];
            ResourceLoader.ThreadLoadStatus status = ResourceLoader.LoadThreadedGetStatus(path);
            if (status == ResourceLoader.ThreadLoadStatus.InProgress)
            {
                continue;
            }

            // A finished load leaves the in-flight list whatever its outcome, so a failed path is
            // warned about once and never retried.
            _inFlight.RemoveAt(i);
            if (status == ResourceLoader.ThreadLoadStatus.Loaded)
            {
                Resource resource = ResourceLoader.LoadThreadedGet(path);
                if (resource is not null)
                {
                    // Holding the resource in the static map keeps it referenced after this node
                    // is gone, so the engine does not free and reload it.
                    Held[path] = resource;
                    continue;
                }
            }

            GD.PushWarning($"[preload] could not load {path}");
        }

        // At most BackgroundWorkers loads run at once, so warming never takes every core.
        while (_pending.Count > 0 && _inFlight.Count < CpuBudget.BackgroundWorkers)
        {
            var (path, typeHint) = _pending.Dequeue();
            // A request the loader refuses is dropped without a warning and is not counted as in
            // flight.
            if (ResourceLoader.LoadThreadedRequest(path, typeHint) == Error.Ok)
            {
                _inFlight.Add(path);
            }
        }

        // This check also runs on the first frame, so an empty wanted list finishes at once.
        if (_pending.Count == 0 && _inFlight.Count == 0)
        {
            double ms = (Time.GetTicksUsec() - _startedAt) / 1000d;
            GD.Print($"[preload] {_total} resource(s) loaded in the background in {ms:0} ms; {Held.Count} held");
            Finished = true;
            SetProcess(false);
        }
    }

    private void Begin()
    {
        _started = true;
        _startedAt = Time.GetTicksUsec();
        foreach (var (path, typeHint) in Wanted())
        {
            // Paths already held from an earlier run are not loaded again, and _total counts only
            // what is left.
            if (!Held.ContainsKey(path))
            {
                _pending.Enqueue((path, typeHint));
            }
        }

        _total = _pending.Count;
        CraftField.Prebake(VehicleSpec.All.Values.Where(spec => spec.Kind == "craft").Select(spec => spec.Id));
    }

    private static IEnumerable<(string Path, string TypeHint)> Wanted()
    {
        // One set spans all four groups, so a path used as both an item scene and a vehicle model
        // is requested only once, with the first type hint.
        var seen = new HashSet<string>();
        foreach (var item in ItemDatabase.All)
        {
            foreach (string path in new[] { item.ScenePath, item.ModelPath })
            {
                // Empty paths and paths not in the project are skipped, so a missing asset never
                // reaches the threaded loader.
                if (path.Length > 0 && ResourceLoader.Exists(path) && seen.Add(path))
                {
                    yield return (path, "PackedScene");
                }
            }
        }

        // Vehicle models.
        foreach (var spec in VehicleSpec.All.Values)
        {
            if (spec.Model.Length > 0 && ResourceLoader.Exists(spec.Model) && seen.Add(spec.Model))
            {
                yield return (spec.Model, "PackedScene");
            }
        }

        const string prop = "res://Assets/Items/campfire/campfire.glb";
        if (ResourceLoader.Exists(prop) && seen.Add(prop))
        {
            yield return (prop, "PackedScene");
        }

        // Item icons.
        foreach (var item in ItemDatabase.All)
        {
            if (item.IconPath.Length > 0 && ResourceLoader.Exists(item.IconPath) && seen.Add(item.IconPath))
            {
                yield return (item.IconPath, "Texture2D");
            }
        }
    }
}

/*
 * Holds paired apply and restore actions that each change one rendering setting, such as
 * antialiasing, the mesh LOD threshold, flower shadows, sky process mode, cloud shader steps, SSR
 * steps, or the water, terrain and tree shaders, so a measurement can be taken with and without
 * it. Most apply methods store the current value in a field of their helper before overwriting it,
 * and the matching restore writes that field back, so apply must run first. The helpers reach
 * shared nodes and materials through a scope reference of type wl. Test entries are (name, apply,
 * restore) tuples that are selected by a case-insensitive substring of the name.
 * LiveObjectIterator uses reflection to walk Godot's DisposablesTracker sets and yields the
 * objects that are still alive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Godot;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.Debug;

public sealed partial class PerfProbe : Node
{
    private sealed partial class wl
    {
        /// <summary>
        /// Writes back the mode that EnableFxaa saved in aa, so it is only meaningful after
        /// EnableFxaa has run.
        /// </summary>
        internal void RestoreAntialiasing() => vp.ScreenSpaceAA = aa;

        internal void EnableFxaa()
        {
            // The mode must be saved before Fxaa is forced, otherwise DisableFxaa would have no
            // earlier mode to return to.
            aa = vp.ScreenSpaceAA;
            vp.ScreenSpaceAA = Viewport.ScreenSpaceAAEnum.Fxaa;
        }

        internal void DisableFxaa() => vp.ScreenSpaceAA = aa;

        internal void RaiseLodThreshold()
        {
            lod = vp.MeshLodThreshold;
            // Godot compares this screen-space threshold when picking mesh LODs, so raising it to
            // 3.0 switches to coarser LODs sooner.
            vp.MeshLodThreshold = 3.0f;
        }

        internal void RestoreLodThreshold() => vp.MeshLodThreshold = lod;

        internal void PauseOceanInteraction() => ocean.InteractionPaused = true;

        internal void ResumeOceanInteraction() => ocean.InteractionPaused = false;

        /// <summary>
        /// An empty filter keeps every entry. Otherwise an entry is dropped when its name lacks the
        /// filter text, ignoring case: filter "sky" keeps "SkyIncremental" and drops "Fxaa".
        /// </summary>
        internal bool IsFilteredOut((string, Action, Action) e) => filter.Length > 0 && !e.Item1.Contains(filter, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class FlowerShadowToggle
    {
        public List<GeometryInstance3D> flowers;
        public wl scope;
        /// <summary>
        /// Clears the list first so it records only the instances turned off by this call, and
        /// RestoreFlowerShadows then touches just those.
        /// </summary>
        internal void HideFlowerShadows()
        {
            flowers.Clear();
            // Searches recursively under props for MultiMeshInstance3D nodes, including nodes with
            // no owner because the last argument is false.
            foreach (Node node in scope.props.FindChildren("*", "MultiMeshInstance3D", true, false))
            {
                // Only flower-material instances that currently cast shadows are collected, so
                // instances that were already Off are never switched on by the restore.
                if (node is MultiMeshInstance3D mm && mm.MaterialOverride == PropMaterial.FlowerMaterial
                    && mm.CastShadow != GeometryInstance3D.ShadowCastingSetting.Off)
                {
                    flowers.Add(mm);
                    mm.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                }
            }
        }

        internal void RestoreFlowerShadows()
        {
            foreach (GeometryInstance3D mm in flowers)
            {
                // Skips instances freed between hide and restore, since setting a property on a
                // freed object would fail.
                if (GodotObject.IsInstanceValid(mm))
                {
                    mm.CastShadow = GeometryInstance3D.ShadowCastingSetting.On;
                }
            }
        }
    }

    private sealed class SkyModeToggle
    {
        public Sky.ProcessModeEnum mode;
        public wl scope;
        internal void UseIncrementalSky()
        {
            // Saves the current mode, then switches the sky to Incremental, which spreads Godot's
            // sky radiance updates over several frames.
            mode = scope.skyRes.ProcessMode;
            scope.skyRes.ProcessMode = Sky.ProcessModeEnum.Incremental;
        }

        internal void RestoreSkyMode() => scope.skyRes.ProcessMode = mode;
    }

    private sealed class CloudSteps24
    {
        public Variant steps, light;
        public wl scope;
        internal void LowerCloudSteps()
        {
            // The previous values are kept as Variants so RestoreCloudSteps can write them back
            // with their original type.
            steps = scope.sky24.GetShaderParameter("cloud_steps");
            light = scope.sky24.GetShaderParameter("cloud_light_steps");
            scope.sky24.SetShaderParameter("cloud_steps", 24);
            scope.sky24.SetShaderParameter("cloud_light_steps", 4);
        }

        internal void RestoreCloudSteps()
        {
            scope.sky24.SetShaderParameter("cloud_steps", steps);
            scope.sky24.SetShaderParameter("cloud_light_steps", light);
        }
    }

    private sealed class CloudSteps16
    {
        public Variant steps, light;
        public wl scope;
        internal void LowerCloudSteps()
        {
            // Same pattern as CloudSteps24 but on the sky material, lowering the steps to 16 and
            // the light steps to 3 instead of 24 and 4.
            steps = scope.sky.GetShaderParameter("cloud_steps");
            light = scope.sky.GetShaderParameter("cloud_light_steps");
            scope.sky.SetShaderParameter("cloud_steps", 16);
            scope.sky.SetShaderParameter("cloud_light_steps", 3);
        }

        internal void RestoreCloudSteps()
        {
            scope.sky.SetShaderParameter("cloud_steps", steps);
            scope.sky.SetShaderParameter("cloud_light_steps", light);
        }
    }

    private sealed class SsrStepsToggle
    {
        public int ssrSteps;
        public wl scope;
        internal void LimitSsrSteps()
        {
            ssrSteps = scope.env.SsrMaxSteps;
            // Caps screen-space reflection ray marching at 32 steps after saving the previous
            // limit.
            scope.env.SsrMaxSteps = 32;
        }

        internal void RestoreSsrSteps() => scope.env.SsrMaxSteps = ssrSteps;
    }

    private sealed class WaterToggle
    {
        public ShaderMaterial water;
        public Shader waterShader;
        public wl scope;
        /// <summary>
        /// interact_ready is passed to the shader as a float, 0.0 here and 1.0 in
        /// EnableInteraction.
        /// </summary>
        internal void DisableInteraction() => water.SetShaderParameter("interact_ready", 0.0f);

        internal void EnableInteraction() => water.SetShaderParameter("interact_ready", 1.0f);

        internal void RestoreWaterShader() => water.Shader = waterShader;

        internal void ReapplyWaterShader() => water.Shader = waterShader;
    }

    private sealed class WaterShaderSwap
    {
        public Shader control, old;
        public WaterToggle waterToggle;
        internal void UseControlShader() => waterToggle.water.Shader = control;

        /// <summary>
        /// After putting the saved shader back, seeds 16 wake points and 8 ripples ahead of the
        /// camera so the restored shader has interaction to draw right away.
        /// </summary>
        internal void RestoreAndStirWater()
        {
            waterToggle.water.Shader = old;
            Camera3D cam = waterToggle.scope.hpf.GetViewport().GetCamera3D();
            // With no camera the origin is the world origin and the view is Vector3.Forward,
            // giving forwardXz = (0, -1).
            Vector3 origin = cam?.GlobalPosition ?? Vector3.Zero;
            Vector3 look = cam != null ? -cam.GlobalBasis.Z : Vector3.Forward;
            Vector2 forwardXz = new Vector2(look.X, look.Z).Normalized();
            float time = waterToggle.water.GetShaderParameter("time").AsSingle();
            Vector4[] points = new Vector4[16];
            Vector4[] dirs = new Vector4[16];
            for (int i = 0; i < 16; i++)
            {
                // Wake i sits 10 + 3i units ahead on the horizontal plane: i = 0 is at 10 and i =
                // 15 is at 55.
                Vector2 p = new Vector2(origin.X, origin.Z) + forwardXz * (10.0f + i * 3.0f);
                // Packs the XZ position into x and y and a time offset from the shader's current
                // time into z, with each later point 0.16 less than the one before.
                points[i] = new Vector4(p.X, p.Y, time + 1000.0f - i * 0.16f, 2.6f);
                dirs[i] = new Vector4(forwardXz.X, forwardXz.Y, 19.0f, 2.0f);
            }
            waterToggle.water.SetShaderParameter("wake_points", points);
            waterToggle.water.SetShaderParameter("wake_dirs", dirs);
            for (int i = 0; i < 8; i++)
            {
                // Ripple centres run from 8 to 36 units ahead in steps of 4, and each is written
                // to its own ripple_0 to ripple_7 parameter.
                Vector2 center = new Vector2(origin.X, origin.Z) + forwardXz * (8.0f + i * 4.0f);
                waterToggle.water.SetShaderParameter($"ripple_{i}",
                    new Vector4(center.X, center.Y, time + 1000.0f, 1.0f));
            }
        }
    }

    private sealed class TerrainShaderSwap
    {
        public Shader flat;
        public wl scope;
        internal void UseFlatTerrain() => scope.terrain.Shader = flat;
    }

    private sealed class TreeVariants
    {
        public Dictionary<ShaderMaterial, Shader> originals;
        public wl scope;
        /// <summary>
        /// Applies the edits in order to the tree shader source, so a later edit can match text
        /// that an earlier replacement introduced. If any search text is missing, it prints a skip
        /// message and registers nothing. Otherwise it adds an entry whose apply gives the new
        /// shader only to materials chosen by which, and whose restore resets every tree material
        /// from originals. That restore requires originals to contain each of those materials.
        /// </summary>
        internal void AddTreeVariant(string name, Func<ShaderMaterial, bool> which, (string, string)[] edits)
        {
            string code = scope.treeShader.Code;
            foreach ((string from, string to) in edits)
            {
                if (!code.Contains(from))
                {
                    GD.Print($"PERF skip {name}: '{from}' not in the tree shader");
                    return;
                }
                code = code.Replace(from, to);
            }
            Shader variant = new Shader { Code = code };
            scope.list.Add((name,
                () => { foreach (ShaderMaterial mat in scope.treeMaterials) { if (which(mat)) mat.Shader = variant; } },
                () => { foreach (ShaderMaterial mat in scope.treeMaterials) mat.Shader = originals[mat]; }));
        }
    }

    private sealed class NameMatch
    {
        public string want;
        /// <summary>
        /// True when the entry name contains want, ignoring case. SectionMatch uses the same test.
        /// </summary>
        internal bool Matches((string, Action, Action) p) => p.Item1.Contains(want, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class SectionMatch
    {
        public string want;
        internal bool Matches((string, Action, Action) p) => p.Item1.Contains(want, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Enumerates lazily through a state field: -2 means a fresh enumerable, 0 means ready to
    /// start, -3 means a keys enumerator is open, 1 means an item has just been returned, and -1
    /// means idle or finished.
    /// </summary>
    private sealed class LiveObjectIterator : IEnumerable, IEnumerator, IEnumerable<object>, IEnumerator<object>, IDisposable
    {
        private int state;
        private object current;
        private int ownerThreadId;
        private Type trackerType;
        private string[] setNames;
        private int setIndex;
        private IEnumerator keys;
        [DebuggerHidden]
        public LiveObjectIterator(int initialState)
        {
            state = initialState;
            // The creating thread is recorded so GetEnumerator reuses this instance only on that
            // thread.
            ownerThreadId = Environment.CurrentManagedThreadId;
        }

        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            // Keys are disposed only in the states where a keys enumerator can be open.
            if (state == -3 || state == 1)
            {
                DisposeKeys();
            }
        }

        bool IEnumerator.MoveNext()
        {
            try
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        // If the tracker type is not found, trackerType stays null, every set is
                        // skipped, and the enumeration yields nothing.
                        trackerType = typeof(GodotObject).Assembly.GetType("Godot.DisposablesTracker");
                        setNames = new string[2] { "GodotObjectInstances", "OtherInstances" };
                        setIndex = 0;
                        break;
                    case 1:
                        state = -3;
                        break;
                    default:
                        return false;
                }
                while (true)
                {
                    if (keys != null)
                    {
                        while (keys.MoveNext())
                        {
                            // Keys are weak references, and collected targets become null and are
                            // skipped, so only live objects are yielded.
                            object target = keys.Current switch
                            {
                                WeakReference<GodotObject> weakObject => weakObject.TryGetTarget(out GodotObject godotObject) ? godotObject : null,
                                WeakReference<IDisposable> weakDisposable => weakDisposable.TryGetTarget(out IDisposable disposable) ? disposable : null,
                                _ => null,
                            };
                            if (target != null)
                            {
                                current = target;
                                state = 1;
                                return true;
                            }
                        }
                        // Once a set is exhausted, its enumerator is released and the loop moves
                        // on to the next set name.
                        DisposeKeys();
                        keys = null;
                        setIndex++;
                    }
                    if (setIndex >= setNames.Length)
                    {
                        setNames = null;
                        return false;
                    }
                    PropertyInfo property = trackerType?.GetProperty(setNames[setIndex], BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    // A property that is missing or is not an IDictionary is skipped rather than
                    // treated as an error.
                    if (property?.GetValue(null) is not IDictionary set)
                    {
                        setIndex++;
                        continue;
                    }
                    keys = set.Keys.GetEnumerator();
                    state = -3;
                }
            }
            catch
            {
                ((IDisposable)this).Dispose();
                // Releases any open keys enumerator before the exception propagates.
                throw;
            }
        }

        private void DisposeKeys()
        {
            state = -1;
            (keys as IDisposable)?.Dispose();
        }

        object IEnumerator<object>.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }

        object IEnumerator.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        [DebuggerHidden]
        IEnumerator<object> IEnumerable<object>.GetEnumerator()
        {
            LiveObjectIterator iterator;
            // A fresh enumerable on its own thread hands itself out. Any other call gets a new
            // instance starting at state 0, so two enumerations never share a position.
            if (state == -2 && ownerThreadId == Environment.CurrentManagedThreadId)
            {
                state = 0;
                iterator = this;
            }
            else
            {
                iterator = new LiveObjectIterator(0);
            }
            return iterator;
        }

        [DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<object>)this).GetEnumerator();
        }
    }

    private static class Filters
    {
        public static Func<ShaderMaterial, bool> MaterialFilterA;
        public static Func<ShaderMaterial, bool> MaterialFilterB;
        public static Func<ShaderMaterial, bool> MaterialFilterC;
        public static Func<MultiMeshInstance3D, bool> MeshFilterA;
        public static Func<MultiMeshInstance3D, bool> MeshFilterB;
    }

    private struct SlotCapture
    {
        public int slot;
    }
}

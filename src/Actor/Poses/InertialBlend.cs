using Godot;
using System;

namespace Zalteno.Core.Actor.Poses;

/// <summary>
/// Critically damped blend back to the *live* pose, which is what the upstream modifiers
/// produced this frame.
///
/// After <see cref="Trigger"/> the blend waits for the source pose to jump.  It then captures
/// <c>offset = output·source⁻¹</c> and the output's velocity, and decays both independently
/// of whatever the live pose does next, so the result leaves the previously shown pose
/// smoothly: <c>x(t) = e^(-k·t)·(x₀ + (v₀ + k·x₀)·t)</c>.
///
/// <para>Every bone's rotation is offset; of the positions, only the hips'.</para>
/// </summary>
[GlobalClass]
public partial class InertialBlend : SkeletonModifier3D
{
    /// <summary>How many blends have been started.</summary>
    public int Count { get; private set; }

    /// <summary>Whether any bone is still offset.</summary>
    public bool Carrying => _active;

    int _hips = -1;
    Vector3[] _offset = Array.Empty<Vector3>();
    Vector3[] _velocity = Array.Empty<Vector3>();
    Quaternion[] _output = Array.Empty<Quaternion>();
    Quaternion[] _outputBefore = Array.Empty<Quaternion>();
    Quaternion[] _rawBefore = Array.Empty<Quaternion>();
    Quaternion[] _raw = Array.Empty<Quaternion>();
    int _count;
    Vector3 _hipsOffset, _hipsVelocity;
    Vector3 _hipsOutput, _hipsOutputBefore, _hipsRawBefore;
    float _lastDelta = 1f / 60f;
    float _halfLife = 0.1f;
    bool _haveOutput;

    bool _pending;
    int _window;
    float _pendingHalfLife;
    bool _fixVelocity;
    bool _active;
    const float MaxSpeed = 15f;
    const int SwitchWindow = 4;
    const float SwitchJump = 0.05f;

    /// <summary>Start settling from the pose shown before the source's next jump,
    /// <paramref name="halfLife"/> seconds to half.</summary>
    /// <remarks>Waits up to <see cref="SwitchWindow"/> frames for the jump; if none comes,
    /// the request lapses.</remarks>
    public void Trigger(float halfLife)
    {
        _pending = true;
        _window = SwitchWindow;
        // The floor keeps k finite.
        _pendingHalfLife = Mathf.Max(halfLife, 1e-2f);
    }

    public override void _ProcessModification() => _ProcessModificationWithDelta(GetProcessDeltaTime());

    public void _ProcessModificationWithDelta(double delta)
    {
        var skeleton = GetSkeleton();
        if (skeleton is null)
            return;
        float dt = (float)delta;
        // Later steps divide by dt.
        if (dt <= 1e-5f)
            return;

        if (_count != skeleton.GetBoneCount())
        {
            _count = skeleton.GetBoneCount();
            _offset = new Vector3[_count];
            _velocity = new Vector3[_count];
            _output = new Quaternion[_count];
            _outputBefore = new Quaternion[_count];
            _rawBefore = new Quaternion[_count];
            _raw = new Quaternion[_count];
            for (int i = 0; i < _count; i++)
                _rawBefore[i] = _outputBefore[i] = _output[i] = Quaternion.Identity;
            _hips = skeleton.FindBone("Hips");
            // Forces one frame of history before a switch can be detected.
            _haveOutput = false;
        }

        var source = _raw;  // what the upstream modifiers produced
        for (int i = 0; i < _count; i++)
            source[i] = skeleton.GetBonePoseRotation(i).Normalized();
        // Without a Hips bone, hips values stay zero and are never applied.
        Vector3 hipsRaw = _hips >= 0 ? skeleton.GetBonePosePosition(_hips) : Vector3.Zero;

        // A switch is a root-mean-square rotation change between two source frames above
        // SwitchJump; without one, the pending request runs out after SwitchWindow frames.
        bool switched = false;
        // Comparing needs a previous source frame. After reallocation, _rawBefore holds identity
        // placeholders.
        if (_pending && _haveOutput)
        {
            float sumSquares = 0f;
            for (int i = 0; i < _count; i++)
            {
                float angle = (float)_rawBefore[i].AngleTo(source[i]);
                sumSquares += angle * angle;
            }
            // With zero bones the ratio is NaN, which never compares greater, so no switch fires.
            switched = Mathf.Sqrt(sumSquares / _count) > SwitchJump;
            if (!switched && --_window <= 0)
                _pending = false;
        }

        if (switched)
        {
            for (int i = 0; i < _count; i++)
            {
                // Exp(offset)·source equals the output shown last frame, so the pose doesn't jump
                // on the switch frame.
                _offset[i] = Log(_output[i] * source[i].Inverse());
                // The last output change spanned the previous frame, so it is divided by that
                // frame's delta rather than this one's.
                _velocity[i] = Log(_output[i] * _outputBefore[i].Inverse()) / _lastDelta;
            }
            _hipsOffset = _hipsOutput - hipsRaw;
            _hipsVelocity = (_hipsOutput - _hipsOutputBefore) / _lastDelta;
            _halfLife = _pendingHalfLife;
            _fixVelocity = true;
            _active = true;
            Count++;
            _pending = false;
        }
        else if (_active)
        {
            if (_fixVelocity)
            {
                // The first advance after a switch: the source moved since the offset was
                // captured, so the offset's velocity is corrected by the source's own motion
                // rather than treating the source as if it had held still.
                for (int i = 0; i < _count; i++)
                {
                    // The source's own change over this frame is subtracted out. The result is
                    // capped at MaxSpeed so a large jump can't launch the decay.
                    var jump = Log(source[i] * _rawBefore[i].Inverse()) / dt;
                    _velocity[i] = Clamp(_velocity[i] - jump);
                }
                _hipsVelocity -= (hipsRaw - _hipsRawBefore) / dt;
                _fixVelocity = false;
            }
            float sum = 0f;
            for (int i = 0; i < _count; i++)
            {
                (_offset[i], _velocity[i]) = Decay(_offset[i], _velocity[i], _halfLife, dt);
                // Velocities are weighted by 0.01, so release depends mostly on the offsets.
                sum += (float)(_offset[i].LengthSquared() + _velocity[i].LengthSquared() * 0.01f);
            }
            (_hipsOffset, _hipsVelocity) = Decay(_hipsOffset, _hipsVelocity, _halfLife, dt);
            // Release once offsets and velocities of every bone, and the hips' offset, are negligible.
            if (sum < 1e-6f && _hipsOffset.LengthSquared() < 1e-8f)
                _active = false;
        }

        for (int i = 0; i < _count; i++)
        {
            // These must be recorded before _output is overwritten; the next switch reads them.
            _rawBefore[i] = source[i];
            _outputBefore[i] = _haveOutput ? _output[i] : source[i];
            var result = _active ? (Exp(_offset[i]) * source[i]).Normalized() : source[i];
            _output[i] = result;
            // While inactive, the upstream pose is left untouched.
            if (_active)
                skeleton.SetBonePoseRotation(i, result);
        }
        _hipsRawBefore = hipsRaw;
        _hipsOutputBefore = _haveOutput ? _hipsOutput : hipsRaw;
        _hipsOutput = hipsRaw;
        if (_active && _hips >= 0)
        {
            _hipsOutput = hipsRaw + _hipsOffset;
            skeleton.SetBonePosePosition(_hips, _hipsOutput);
        }
        // Kept for the next switch's velocity estimate.
        _lastDelta = dt;
        _haveOutput = true;
    }

    /// <summary>Position and velocity of a critically damped decay after <paramref name="dt"/>:
    /// <c>x(t) = e^(-k·t)·(x₀ + (v₀ + k·x₀)·t)</c>.</summary>
    internal static (Vector3 X, Vector3 V) Decay(Vector3 x, Vector3 v, float halfLife, float dt)
    {
        // k is 2·ln 2 / halfLife, so e^(-k·halfLife) = 1/4. A halfLife of 0.1 gives k ≈ 13.86.
        float k = 1.3862943611198906f / halfLife;
        float e = Mathf.Exp(-k * dt);
        var vk = v + x * k;
        // The second term is the derivative of x(t), which equals e^(-k·t)·(v₀ − k·(v₀ + k·x₀)·t).
        return (e * (x + vk * dt), e * (v - vk * k * dt));
    }

    static Vector3 Clamp(Vector3 v) => v.Length() > MaxSpeed ? v.Normalized() * MaxSpeed : v;

    /// <summary>Logarithm of a unit quaternion as the equivalent scaled axis.</summary>
    internal static Vector3 Log(Quaternion q)
    {
        q = q.Normalized();
        // q and −q are the same rotation. Keeping W ≥ 0 takes the shorter arc, so the angle stays
        // within π.
        if (q.W < 0.0)
            q = new Quaternion(-q.X, -q.Y, -q.Z, -q.W);
        var v = new Vector3(q.X, q.Y, q.Z);
        float s = (float)v.Length();
        // Below this the axis is undefined, so a near-identity rotation maps to zero.
        return s < 1e-6f ? Vector3.Zero : v / s * (2f * Mathf.Atan2(s, q.W));
    }

    /// <summary>Exponential map from a scaled axis to the equivalent unit quaternion.</summary>
    internal static Quaternion Exp(Vector3 v)
    {
        float s = (float)v.Length();
        if (s < 1e-6f)
            return Quaternion.Identity;
        // The axis must be unit length. s is the full angle, matching what Log returns.
        return new(v / s, s);
    }
}

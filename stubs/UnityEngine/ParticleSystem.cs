// Stand-in for UnityEngine.ParticleSystem: play/stop/alive state on game time with a fixed particle
// lifetime, and the velocity-over-lifetime module whose struct setters write through to the system.
// No particles are simulated. Not the real engine.
namespace UnityEngine;

public enum ParticleSystemCurveMode
{
    Constant,
    Curve,
    TwoCurves,
    TwoConstants
}

public enum ParticleSystemStopBehavior
{
    StopEmittingAndClear,
    StopEmitting
}

public sealed class ParticleSystem : Component
{
    private bool _emitting;
    private double _aliveUntil = double.MinValue;
    private VelocityState _velocity = new VelocityState();

    public bool playOnAwake { get; set; } = true;

    // Seconds a particle lives; after emission stops the system stays alive this long.
    public float particleLifetime { get; set; } = 1f;

    public bool isEmitting => _emitting;

    public bool isPlaying => _emitting || HostLoop.Now < _aliveUntil;

    public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

    public void Play(bool withChildren = true)
    {
        foreach (var system in Systems(withChildren))
        {
            system._emitting = true;
        }
    }

    public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
    {
        foreach (var system in Systems(withChildren))
        {
            if (system._emitting)
            {
                // Aliveness after a stop lasts exactly particleLifetime from the Stop call; in
                // Unity the system stays alive until its last real particle dies, which depends on
                // when each particle was emitted and on its own start lifetime.
                system._aliveUntil = HostLoop.Now + system.particleLifetime;
            }
            system._emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
            {
                system._aliveUntil = double.MinValue;
            }
        }
    }

    public void Clear(bool withChildren = true)
    {
        foreach (var system in Systems(withChildren))
        {
            system._aliveUntil = double.MinValue;
        }
    }

    public bool IsAlive(bool withChildren = true)
    {
        foreach (var system in Systems(withChildren))
        {
            if (system.isPlaying)
            {
                return true;
            }
        }
        return false;
    }

    private ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

    internal override void OnActivated(bool firstTime)
    {
        if (playOnAwake)
        {
            Play(false);
        }
    }

    internal override void OnDeactivated()
    {
        _emitting = false;
        _aliveUntil = double.MinValue;
    }

    internal override void CopyEngineState(Component source)
    {
        var from = (ParticleSystem)source;
        playOnAwake = from.playOnAwake;
        particleLifetime = from.particleLifetime;
        _velocity = new VelocityState
        {
            enabled = from._velocity.enabled,
            x = from._velocity.x.Copy(),
            y = from._velocity.y.Copy(),
            z = from._velocity.z.Copy()
        };
    }

    private sealed class VelocityState
    {
        internal bool enabled;
        internal MinMaxCurve x;
        internal MinMaxCurve y;
        internal MinMaxCurve z;
    }

    // A handle on the owning system: reads and writes go straight to it. Curves are copied in and
    // out, so a caller's AnimationCurve never aliases the system's own.
    public struct VelocityOverLifetimeModule
    {
        private readonly ParticleSystem _system;

        internal VelocityOverLifetimeModule(ParticleSystem system)
        {
            _system = system;
        }

        public bool enabled
        {
            get => _system._velocity.enabled;
            set => _system._velocity.enabled = value;
        }

        public MinMaxCurve x
        {
            get => _system._velocity.x.Copy();
            set => _system._velocity.x = value.Copy();
        }

        public MinMaxCurve y
        {
            get => _system._velocity.y.Copy();
            set => _system._velocity.y = value.Copy();
        }

        public MinMaxCurve z
        {
            get => _system._velocity.z.Copy();
            set => _system._velocity.z = value.Copy();
        }
    }

    // As in the engine, constant is the same value as constantMax and curve the same as curveMax.
    public struct MinMaxCurve
    {
        public MinMaxCurve(float constant)
            : this()
        {
            mode = ParticleSystemCurveMode.Constant;
            constantMax = constant;
        }

        public MinMaxCurve(float min, float max)
            : this()
        {
            mode = ParticleSystemCurveMode.TwoConstants;
            constantMin = min;
            constantMax = max;
        }

        public MinMaxCurve(float multiplier, AnimationCurve curve)
            : this()
        {
            mode = ParticleSystemCurveMode.Curve;
            curveMultiplier = multiplier;
            curveMax = curve;
        }

        public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max)
            : this()
        {
            mode = ParticleSystemCurveMode.TwoCurves;
            curveMultiplier = multiplier;
            curveMin = min;
            curveMax = max;
        }

        public ParticleSystemCurveMode mode { get; set; }
        public float constantMin { get; set; }
        public float constantMax { get; set; }
        public AnimationCurve curveMin { get; set; }
        public AnimationCurve curveMax { get; set; }
        public float curveMultiplier { get; set; }

        public float constant
        {
            get => constantMax;
            set => constantMax = value;
        }

        public AnimationCurve curve
        {
            get => curveMax;
            set => curveMax = value;
        }

        public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

        internal MinMaxCurve Copy()
        {
            var copy = this;
            copy.curveMin = curveMin?.Copy();
            copy.curveMax = curveMax?.Copy();
            return copy;
        }
    }
}

// Stand-in for UnityEngine.AnimationCurve and Keyframe: keys evaluated by straight-line
// interpolation (no tangents), held flat past the ends. Not the real engine.
using System;

namespace UnityEngine;

/// <summary>
/// Unlike Unity's Keyframe, this one holds only time and value, with no in or out tangents or
/// weights, so code that sets tangents has nothing to set here.
/// </summary>
public struct Keyframe
{
    public Keyframe(float time, float value)
    {
        this.time = time;
        this.value = value;
    }

    public float time { get; set; }

    public float value { get; set; }
}

public sealed class AnimationCurve
{
    private Keyframe[] _keys;

    public AnimationCurve(params Keyframe[] keys)
    {
        this.keys = keys;
    }

    public Keyframe[] keys
    {
        get { return (Keyframe[])_keys.Clone(); }
        set
        {
            _keys = value == null ? new Keyframe[0] : (Keyframe[])value.Clone();
            Array.Sort(_keys, (a, b) => a.time.CompareTo(b.time));
        }
    }

    public int length => _keys.Length;

    public float Evaluate(float time)
    {
        if (_keys.Length == 0)
        {
            return 0f;
        }
        if (time <= _keys[0].time)
        {
            return _keys[0].value;
        }
        for (var i = 1; i < _keys.Length; i++)
        {
            if (time <= _keys[i].time)
            {
                var a = _keys[i - 1];
                var b = _keys[i];
                var span = b.time - a.time;
                return span <= 0f ? b.value : a.value + (b.value - a.value) * ((time - a.time) / span);
            }
        }
        return _keys[_keys.Length - 1].value;
    }

    public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

    public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);

    internal AnimationCurve Copy() => new AnimationCurve(_keys);
}

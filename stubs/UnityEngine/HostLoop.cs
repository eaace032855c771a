// Stand-in-only call that does the host engine's frame loop. The real engine runs its own loop; here
// the host program or a test calls Step to move time and run one frame, and Reset to empty the
// world. This class does not exist in the real UnityEngine.
using System.Collections.Generic;

namespace UnityEngine;

public static class HostLoop
{
    internal sealed class Invocation
    {
        internal MonoBehaviour Owner;
        internal string Method;
        internal double Due;
        internal float Rate;
        internal bool Cancelled;
    }

    // Tolerance on due times, so float step sizes that add up to a wait still meet it.
    internal const double Slack = 1e-5;

    internal static readonly List<GameObject> Objects = new List<GameObject>();
    internal static readonly List<Invocation> Invokes = new List<Invocation>();
    internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
    internal static readonly List<KeyValuePair<Object, double>> DelayedDestroys = new List<KeyValuePair<Object, double>>();

    // Game time kept in double so that scheduling does not drift; Time exposes it as float.
    internal static double Now;

    public static void Step(float seconds)
    {
        Now += seconds;
        Time.time = (float)Now;
        Time.unscaledTime = (float)Now;
        Time.realtimeSinceStartup = (float)Now;
        Time.deltaTime = seconds;
        Time.frameCount++;

        var behaviours = new List<MonoBehaviour>();
        foreach (var go in Objects.ToArray())
        {
            foreach (var component in go.components)
            {
                if (component is MonoBehaviour behaviour)
                {
                    behaviours.Add(behaviour);
                }
            }
        }
        foreach (var behaviour in behaviours)
        {
            if (!behaviour.started && behaviour.isActiveAndEnabled && !behaviour.destroyed)
            {
                behaviour.started = true;
                behaviour.Send("Start");
            }
        }
        foreach (var behaviour in behaviours)
        {
            if (behaviour.started && behaviour.isActiveAndEnabled && !behaviour.destroyed)
            {
                behaviour.Send("Update");
            }
        }

        foreach (var invocation in Invokes.ToArray())
        {
            if (invocation.Cancelled || invocation.Owner.destroyed || Now + Slack < invocation.Due)
            {
                continue;
            }
            if (invocation.Rate > 0f)
            {
                while (invocation.Due <= Now + Slack)
                {
                    invocation.Due += invocation.Rate;
                }
            }
            else
            {
                invocation.Cancelled = true;
            }
            invocation.Owner.Send(invocation.Method);
        }
        Invokes.RemoveAll(i => i.Cancelled || i.Owner.destroyed);

        foreach (var coroutine in Coroutines.ToArray())
        {
            if (coroutine.Owner.destroyed)
            {
                coroutine.Done = true;
            }
            else if (coroutine.Due)
            {
                coroutine.Advance();
            }
        }
        Coroutines.RemoveAll(c => c.Done);

        foreach (var pending in DelayedDestroys.ToArray())
        {
            if (Now + Slack >= pending.Value)
            {
                DelayedDestroys.Remove(pending);
                Object.Destroy(pending.Key);
            }
        }
    }

    // Destroys every live object (sending OnDestroy) and drops all scheduled work. Time is not reset.
    public static void Reset()
    {
        foreach (var go in Objects.ToArray())
        {
            if (go.transform.parent == null)
            {
                Object.Destroy(go);
            }
        }
        Objects.Clear();
        Invokes.Clear();
        Coroutines.Clear();
        DelayedDestroys.Clear();
    }
}

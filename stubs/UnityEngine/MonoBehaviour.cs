// Stand-in for UnityEngine.MonoBehaviour: script messages (Awake, Start, Update, OnDestroy) found by
// name through reflection, InvokeRepeating and coroutines, all driven by HostLoop.Step. Not the real
// engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public class MonoBehaviour : Behaviour
{
    private static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> Methods = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

    internal bool started;

    public void InvokeRepeating(string methodName, float time, float repeatRate)
    {
        HostLoop.Invokes.Add(new HostLoop.Invocation
        {
            Owner = this,
            Method = methodName,
            Due = HostLoop.Now + time,
            Rate = repeatRate
        });
    }

    public void CancelInvoke()
    {
        foreach (var invocation in HostLoop.Invokes)
        {
            if (invocation.Owner == this)
            {
                invocation.Cancelled = true;
            }
        }
    }

    public bool IsInvoking()
    {
        foreach (var invocation in HostLoop.Invokes)
        {
            if (invocation.Owner == this && !invocation.Cancelled)
            {
                return true;
            }
        }
        return false;
    }

    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (!go.activeInHierarchy)
        {
            Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
            return null;
        }
        var coroutine = new Coroutine { Owner = this, Routine = routine };
        HostLoop.Coroutines.Add(coroutine);
        coroutine.Advance();
        return coroutine;
    }

    public void StopAllCoroutines()
    {
        foreach (var coroutine in HostLoop.Coroutines)
        {
            if (coroutine.Owner == this)
            {
                coroutine.Done = true;
            }
        }
    }

    internal override void OnActivated(bool firstTime)
    {
        if (firstTime)
        {
            Send("Awake");
        }
    }

    // Like the engine, deactivating the object stops its coroutines (invokes keep going).
    internal override void OnDeactivated() => StopAllCoroutines();

    internal override void OnDestroyed()
    {
        if (awoken)
        {
            Send("OnDestroy");
        }
        StopAllCoroutines();
        CancelInvoke();
    }

    // Calls a parameterless method by name, of any access, declared on the runtime type or a base
    // class. An exception is logged and swallowed, as the engine does.
    internal void Send(string methodName)
    {
        var key = new KeyValuePair<Type, string>(GetType(), methodName);
        if (!Methods.TryGetValue(key, out var method))
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var type = GetType(); type != null && method == null; type = type.BaseType)
            {
                method = type.GetMethod(methodName, flags, null, Type.EmptyTypes, null);
            }
            Methods[key] = method;
        }
        if (method == null)
        {
            return;
        }
        try
        {
            method.Invoke(this, null);
        }
        catch (TargetInvocationException e)
        {
            Debug.LogError(e.InnerException);
        }
    }
}

public class YieldInstruction
{
}

public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float seconds;

    public WaitForSeconds(float seconds)
    {
        this.seconds = seconds;
    }
}

public sealed class Coroutine : YieldInstruction
{
    internal MonoBehaviour Owner;
    internal IEnumerator Routine;
    internal double ResumeAt;
    internal int LastFrame;
    internal bool Done;

    internal bool Due => !Done && LastFrame < Time.frameCount && HostLoop.Now + HostLoop.Slack >= ResumeAt;

    // Runs the routine to its next yield and works out when it may resume.
    internal void Advance()
    {
        LastFrame = Time.frameCount;
        try
        {
            Done = !Routine.MoveNext();
        }
        catch (Exception e)
        {
            Debug.LogError(e);
            Done = true;
        }
        if (!Done)
        {
            // Only WaitForSeconds delays the resume. Any other yielded value, a Coroutine
            // included, resumes on the next frame, while Unity makes a yielded Coroutine wait
            // until that coroutine finishes.
            ResumeAt = Routine.Current is WaitForSeconds wait ? HostLoop.Now + wait.seconds : double.MinValue;
        }
    }
}

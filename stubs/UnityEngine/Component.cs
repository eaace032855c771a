// Stand-in for UnityEngine.Component and UnityEngine.Behaviour: the per-object parts and their
// lookups, forwarded to the owning GameObject. Not the real engine.
using System;

namespace UnityEngine;

public class Component : Object
{
    internal GameObject go;
    internal bool awoken;

    public GameObject gameObject => go;

    public Transform transform => go?.transform;

    public override string name
    {
        get => go?.name;
        set => go.name = value;
    }

    public Component GetComponent(Type type) => go.GetComponent(type);

    public T GetComponent<T>() => go.GetComponent<T>();

    public T GetComponentInParent<T>() => go.GetComponentInParent<T>();

    public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);

    public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);

    // Called each time the object becomes active in the hierarchy; firstTime is the Awake moment.
    internal void Activate()
    {
        var firstTime = !awoken;
        awoken = true;
        OnActivated(firstTime);
    }

    internal virtual void OnActivated(bool firstTime)
    {
    }

    internal virtual void OnDeactivated()
    {
    }

    internal virtual void OnDestroyed()
    {
    }

    // Copies the engine-side settings of a component being cloned; user fields are copied apart.
    internal virtual void CopyEngineState(Component source)
    {
    }

    internal void DestroyComponent()
    {
        if (this is Transform)
        {
            Debug.LogError("Can't destroy Transform component of '" + name + "'. Destroy the GameObject instead.");
            return;
        }
        OnDestroyed();
        destroyed = true;
        go.components.Remove(this);
    }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;

    public bool isActiveAndEnabled => enabled && go != null && go.activeInHierarchy;

    internal override void CopyEngineState(Component source)
    {
        enabled = ((Behaviour)source).enabled;
    }
}

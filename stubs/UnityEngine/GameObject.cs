// Stand-in for UnityEngine.GameObject: components, hierarchy lookups and active state. Not the real
// engine.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new List<Component>();
    private bool _destroying;

    public GameObject()
        : this("New Game Object")
    {
    }

    public GameObject(string name)
    {
        this.name = name;
        HostLoop.Objects.Add(this);
        transform = new Transform();
        transform.go = this;
        components.Add(transform);
    }

    public Transform transform { get; }

    public bool activeSelf { get; internal set; } = true;

    public bool activeInHierarchy => activeSelf && (transform.parentTransform == null || transform.parentTransform.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (activeSelf == value)
        {
            return;
        }
        var was = activeInHierarchy;
        activeSelf = value;
        if (activeInHierarchy != was)
        {
            Propagate(this, !was);
        }
    }

    // Tells every component whose object just turned active (or inactive) in the hierarchy.
    internal static void Propagate(GameObject go, bool nowActive)
    {
        foreach (var component in go.components.ToArray())
        {
            if (!component.destroyed)
            {
                if (nowActive)
                {
                    component.Activate();
                }
                else
                {
                    component.OnDeactivated();
                }
            }
        }
        foreach (var child in go.transform.children.ToArray())
        {
            if (child.gameObject.activeSelf && !child.destroyed)
            {
                Propagate(child.gameObject, nowActive);
            }
        }
    }

    public T AddComponent<T>() where T : Component
    {
        return (T)AddComponent(typeof(T));
    }

    public Component AddComponent(Type componentType)
    {
        var component = (Component)Activator.CreateInstance(componentType, true);
        component.go = this;
        components.Add(component);
        if (activeInHierarchy)
        {
            component.Activate();
        }
        return component;
    }

    public Component GetComponent(Type type)
    {
        foreach (var component in components)
        {
            if (type.IsInstanceOfType(component) && !component.destroyed)
            {
                return component;
            }
        }
        return null;
    }

    public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

    public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

    public T GetComponentInParent<T>(bool includeInactive)
    {
        for (var t = transform; t != null; t = t.parentTransform)
        {
            if (includeInactive || t.gameObject.activeInHierarchy)
            {
                var found = t.gameObject.GetComponent(typeof(T));
                if (found != null)
                {
                    return (T)(object)found;
                }
            }
        }
        return default;
    }

    public T GetComponentInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(found, includeInactive, true);
        return found.Count > 0 ? found[0] : default;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(found, includeInactive, false);
        return found.ToArray();
    }

    private void Collect<T>(List<T> found, bool includeInactive, bool firstOnly)
    {
        if (includeInactive || activeInHierarchy)
        {
            foreach (var component in components)
            {
                if (component is T match && !component.destroyed)
                {
                    found.Add(match);
                    if (firstOnly)
                    {
                        return;
                    }
                }
            }
        }
        foreach (var child in transform.children)
        {
            child.gameObject.Collect(found, includeInactive, firstOnly);
            if (firstOnly && found.Count > 0)
            {
                return;
            }
        }
    }

    // OnDestroy goes to every component of the subtree (children first) before anything is marked
    // destroyed, so the handlers can still look around the hierarchy.
    internal void DestroyTree()
    {
        if (_destroying || destroyed)
        {
            return;
        }
        var all = new List<GameObject>();
        CollectPostOrder(all);
        foreach (var go in all)
        {
            go._destroying = true;
        }
        foreach (var go in all)
        {
            foreach (var component in go.components.ToArray())
            {
                if (!component.destroyed)
                {
                    component.OnDestroyed();
                }
            }
        }
        foreach (var go in all)
        {
            foreach (var component in go.components)
            {
                component.destroyed = true;
            }
            go.destroyed = true;
            HostLoop.Objects.Remove(go);
        }
        // The object leaves its parent's child list at once. In Unity, Object.Destroy waits until
        // after the current Update loop, so the child still counts in childCount until then.
        transform.parentTransform?.children.Remove(transform);
    }

    private void CollectPostOrder(List<GameObject> all)
    {
        foreach (var child in transform.children)
        {
            child.gameObject.CollectPostOrder(all);
        }
        all.Add(this);
    }
}

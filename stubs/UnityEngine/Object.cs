// Stand-in for UnityEngine's object model: Object identity, null-on-destroy, Destroy, Instantiate,
// FindObjectsByType, and the empty Sprite asset class. Not the real engine.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public enum FindObjectsSortMode
{
    None,
    InstanceID
}

public class Object
{
    private static int _lastId;

    internal int instanceId = ++_lastId;
    internal bool destroyed;
    public virtual string name { get; set; } = "";

    public int GetInstanceID() => instanceId;

    public static bool operator ==(Object a, Object b)
    {
        bool aNull = a is null || a.destroyed;
        bool bNull = b is null || b.destroyed;
        if (aNull || bNull)
        {
            return aNull && bNull;
        }
        return ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);

    public static implicit operator bool(Object obj) => !(obj is null) && !obj.destroyed;

    public override bool Equals(object other) => ReferenceEquals(this, other);

    public override int GetHashCode() => instanceId;

    public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

    public static void Destroy(Object obj)
    {
        // Destruction takes effect at once here, so the object compares equal to null right after
        // the call. Unity defers Object.Destroy until after the current Update loop, and the
        // object stays non-null for the rest of that frame.
        if (!obj)
        {
            return;
        }
        if (obj is GameObject go)
        {
            go.DestroyTree();
        }
        else if (obj is Component component)
        {
            component.DestroyComponent();
        }
        else
        {
            obj.destroyed = true;
        }
    }

    public static void Destroy(Object obj, float t)
    {
        if (t <= 0f)
        {
            Destroy(obj);
        }
        else if (obj)
        {
            HostLoop.DelayedDestroys.Add(new KeyValuePair<Object, double>(obj, HostLoop.Now + t));
        }
    }

    public static void DestroyImmediate(Object obj) => Destroy(obj);

    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
    {
        var map = new Dictionary<Object, Object>();
        return CloneHierarchy(original, position, rotation, map);
    }

    public static T Instantiate<T>(T original) where T : Object
    {
        if (original is GameObject go)
        {
            return (T)(Object)CloneHierarchy(go, go.transform.position, go.transform.rotation, new Dictionary<Object, Object>());
        }
        if (original is Component component)
        {
            var map = new Dictionary<Object, Object>();
            var owner = component.gameObject;
            CloneHierarchy(owner, owner.transform.position, owner.transform.rotation, map);
            return (T)map[component];
        }
        var copy = (T)original.MemberwiseClone();
        copy.instanceId = ++_lastId;
        return copy;
    }

    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
    {
        var found = new List<T>();
        foreach (var go in HostLoop.Objects)
        {
            if (!go.activeInHierarchy)
            {
                continue;
            }
            if (go is T self)
            {
                found.Add(self);
            }
            foreach (var component in go.components)
            {
                if (component is T match && !component.destroyed)
                {
                    found.Add(match);
                }
            }
        }
        if (sortMode == FindObjectsSortMode.InstanceID)
        {
            found.Sort((a, b) => a.instanceId.CompareTo(b.instanceId));
        }
        return found.ToArray();
    }

    // Builds the whole copy inactive, copies fields with references remapped into the copy, then
    // activates it so Awake runs once everything is in place.
    private static GameObject CloneHierarchy(GameObject original, Vector3 position, Quaternion rotation, Dictionary<Object, Object> map)
    {
        var root = CloneTree(original, map);
        root.name = original.name + "(Clone)";
        foreach (var pair in map)
        {
            if (pair.Key is Component source)
            {
                var target = (Component)pair.Value;
                target.CopyEngineState(source);
                CopyFields(source, target, map);
            }
        }
        root.transform.rotation = rotation;
        root.transform.position = position;
        root.SetActive(original.activeSelf);
        return root;
    }

    private static GameObject CloneTree(GameObject original, Dictionary<Object, Object> map)
    {
        var copy = new GameObject(original.name);
        copy.activeSelf = false;
        map[original] = copy;
        foreach (var component in original.components)
        {
            map[component] = component is Transform ? copy.transform : copy.AddComponent(component.GetType());
        }
        copy.transform.pos = original.transform.pos;
        for (var i = 0; i < original.transform.childCount; i++)
        {
            var child = original.transform.GetChild(i).gameObject;
            var childCopy = CloneTree(child, map);
            childCopy.transform.SetParent(copy.transform, true);
            childCopy.activeSelf = child.activeSelf;
        }
        return copy;
    }

    private static void CopyFields(Component source, Component target, Dictionary<Object, Object> map)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (var type = source.GetType(); type != null && type.Assembly != typeof(Object).Assembly; type = type.BaseType)
        {
            foreach (var field in type.GetFields(flags))
            {
                // Every instance field is copied, private and non-serialized ones included.
                // Unity's Instantiate carries over only serialized fields and leaves the others as
                // the clone's constructor set them.
                field.SetValue(target, Remap(field.GetValue(source), map));
            }
        }
    }

    private static object Remap(object value, Dictionary<Object, Object> map)
    {
        if (value is Object obj)
        {
            return map.TryGetValue(obj, out var copy) ? copy : obj;
        }
        if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
        {
            var copy = (Array)array.Clone();
            for (var i = 0; i < copy.Length; i++)
            {
                copy.SetValue(Remap(copy.GetValue(i), map), i);
            }
            return copy;
        }
        return value;
    }
}

public class Sprite : Object
{
}

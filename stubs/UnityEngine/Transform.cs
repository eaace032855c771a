// Stand-in for UnityEngine.Transform: world position, rotation, scale and the parent/child tree.
// Positions are stored in world space and children follow their parent's moves by translation only.
// Not the real engine.
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component
{
    internal Vector3 pos;
    internal Transform parentTransform;
    internal readonly List<Transform> children = new List<Transform>();

    public Vector3 position
    {
        get => pos;
        set => Move(value - pos);
    }

    public Quaternion rotation { get; set; } = Quaternion.identity;

    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent
    {
        get => parentTransform;
        set => SetParent(value, true);
    }

    public int childCount => children.Count;

    public Transform GetChild(int index) => children[index];

    public void SetParent(Transform parent) => SetParent(parent, true);

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        var wasActive = gameObject.activeInHierarchy;
        var oldOrigin = parentTransform != null ? parentTransform.pos : Vector3.zero;
        parentTransform?.children.Remove(this);
        parentTransform = parent;
        parent?.children.Add(this);
        if (!worldPositionStays)
        {
            // With worldPositionStays false, Unity keeps the local position, rotation and scale
            // and applies the new parent's rotation and scale; here only the change in the
            // parent's position is added.
            Move((parent != null ? parent.pos : Vector3.zero) - oldOrigin);
        }
        if (gameObject.activeInHierarchy != wasActive)
        {
            GameObject.Propagate(gameObject, !wasActive);
        }
    }

    private void Move(Vector3 delta)
    {
        pos += delta;
        foreach (var child in children)
        {
            child.Move(delta);
        }
    }

    internal override void CopyEngineState(Component source)
    {
        var from = (Transform)source;
        rotation = from.rotation;
        localScale = from.localScale;
    }
}

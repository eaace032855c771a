// Stand-in for UnityEngine.Collider and Bounds: a box given by a centre offset and size, placed at the
// transform's position and sized by its scale (rotation ignored). No physics. Not the real engine.
namespace UnityEngine;

public class Collider : Component
{
    public Vector3 center;
    public Vector3 size = Vector3.one;

    public Bounds bounds
    {
        get
        {
            var scale = transform.localScale;
            return new Bounds(transform.position + center, new Vector3(size.x * scale.x, size.y * scale.y, size.z * scale.z));
        }
    }

    internal override void CopyEngineState(Component source)
    {
        var from = (Collider)source;
        center = from.center;
        size = from.size;
    }
}

public struct Bounds
{
    public Bounds(Vector3 center, Vector3 size)
    {
        this.center = center;
        this.size = size;
    }

    public Vector3 center { get; set; }

    public Vector3 size { get; set; }

    public Vector3 extents => size * 0.5f;

    public Vector3 min => center - extents;

    public Vector3 max => center + extents;

    public bool Contains(Vector3 point)
    {
        Vector3 lo = min, hi = max;
        return point.x >= lo.x && point.x <= hi.x && point.y >= lo.y && point.y <= hi.y && point.z >= lo.z && point.z <= hi.z;
    }
}

using TMPro;
using UnityEngine;

namespace VelraRa;

/// Local frame of a vending machine's cabinet, in world space. The machine is measured from
/// its own meshes: up = the most vertical of its local axes, front = the horizontal axis
/// pointing towards its buttons, right = up x front, and width = the remaining extent.
internal class MachineFrame
{
    /// <summary>
    /// Centre of the measured box in world space; with up, front and right it gives the cabinet's
    /// world frame.
    /// </summary>
    public Vector3 center;
    public Vector3 up;
    public Vector3 front;
    public Vector3 right;
    public float width;
    public float height;
    public float depth;

    /// <summary>
    /// Copy with only the centre moved; the axes and sizes are shared values and stay as they are.
    /// </summary>
    public MachineFrame Shifted(Vector3 offset)
    {
        var f = (MachineFrame)MemberwiseClone();
        f.center = center + offset;
        return f;
    }

    private static readonly Vector3[] Corners =
    {
        new Vector3(-1, -1, -1), new Vector3(-1, -1, 1), new Vector3(-1, 1, -1), new Vector3(-1, 1, 1),
        new Vector3(1, -1, -1), new Vector3(1, -1, 1), new Vector3(1, 1, -1), new Vector3(1, 1, 1),
    };

    /// <summary>
    /// Widens the box along each measuring axis to take in one world point, and marks that
    /// something was measured.
    /// </summary>
    private static void AddPoint(Vector3 world, ref AxisBox a)
    {
        for (int i = 0; i < 3; i++)
        {
            float d = Vector3.Dot(world, a.axes[i]);
            if (d < a.min[i]) a.min[i] = d;
            if (d > a.max[i]) a.max[i] = d;
        }

        a.any = true;
    }

    /// <summary>
    /// Running box along the machine's local axes; any stays false until a point is added, so an
    /// empty box is never read.
    /// </summary>
    private struct AxisBox
    {
        public Vector3[] axes;
        public Vector3 min;
        public Vector3 max;
        public bool any;
    }

    public static MachineFrame Compute(ENV_VendingMachine vm)
    {
        Matrix4x4 l2w = vm.transform.localToWorldMatrix;
        var axes = new[]
        {
            l2w.MultiplyVector(Vector3.right).normalized,
            l2w.MultiplyVector(Vector3.up).normalized,
            l2w.MultiplyVector(Vector3.forward).normalized,
        };
        // Min starts at the largest value and max at the smallest, so the first point sets both.
        var a = new AxisBox { axes = axes, min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = new Vector3(float.MinValue, float.MinValue, float.MinValue) };

        // Only this machine's own meshes, never anything in the hierarchy above it.
        void AddLocalBounds(Transform owner, Bounds local)
        {
            // The eight corners of a local box, each taken to world space so rotated or scaled
            // child meshes are measured correctly.
            foreach (var c in Corners)
                AddPoint(owner.TransformPoint(local.center + Vector3.Scale(local.extents, c)), ref a);
        }

        void AddWorldBounds(Bounds w)
        {
            foreach (var c in Corners)
                AddPoint(w.center + Vector3.Scale(w.extents, c), ref a);
        }

        if (vm.meshRenderer != null)
        {
            // Measured from the mesh alone where there is one, not from the renderer's bounds.
            var mf = vm.meshRenderer.GetComponent<MeshFilter>();
            // A mesh with no shared mesh falls through to the skinned or world bounds instead of
            // adding nothing.
            if (mf != null && mf.sharedMesh != null)
                AddLocalBounds(mf.transform, mf.sharedMesh.bounds);
            else if (vm.meshRenderer is SkinnedMeshRenderer smr)
                AddLocalBounds(smr.transform, smr.localBounds);
            else
                AddWorldBounds(vm.meshRenderer.bounds);
        }

        // Otherwise the cabinet: meshes on the machine itself (TMP creates its own empty
        // MeshFilters, which would otherwise drag the box to the script's pivot).
        if (!a.any)
        {
            foreach (var mf in vm.GetComponentsInChildren<MeshFilter>())
                if (mf.sharedMesh != null && mf.GetComponent<TMP_Text>() == null)
                    AddLocalBounds(mf.transform, mf.sharedMesh.bounds);
        }

        // Last resort: the machine's own colliders.
        if (!a.any)
        {
            foreach (var col in vm.GetComponentsInChildren<Collider>())
                if (!col.isTrigger)
                    AddWorldBounds(col.bounds);
        }

        // Nothing measurable at all: callers treat null as a machine that cannot be converted.
        if (!a.any) return null;

        Vector3 size = a.max - a.min;
        Vector3 center = (a.max + a.min) * 0.5f;
        // The box centre is stored as projections on the axes, so it is rebuilt here as a world
        // point.
        Vector3 centerW = axes[0] * center.x + axes[1] * center.y + axes[2] * center.z;

        int upIndex = 0;
        // The axis with the largest vertical component is up, whatever local axis the model uses.
        for (int i = 1; i < 3; i++)
            if (Mathf.Abs(axes[i].y) > Mathf.Abs(axes[upIndex].y)) upIndex = i;
        // Signed so up always points to +y even for a model turned upside down.
        Vector3 up = axes[upIndex] * Mathf.Sign(axes[upIndex].y);

        // The player buys from the front, so where the buttons are describes the front face
        // better than any colliders do.
        Vector3 btnSum = Vector3.zero;
        int btnCount = 0;
        if (vm.buttons != null)
            foreach (var b in vm.buttons)
                if (b != null && b.sprite != null)
                {
                    btnSum += b.sprite.transform.position;
                    btnCount++;
                }

        Vector3 towardsFront = btnCount > 0
            ? btnSum / btnCount - centerW
            : vm.spawnSpot != null ? vm.spawnSpot.position - centerW : Vector3.zero;
        int h0 = (upIndex + 1) % 3, h1 = (upIndex + 2) % 3;
        // Offsets are divided by the half size along each axis, so the face the buttons sit
        // nearest wins, not merely the longer axis; the floor of 0.01 avoids dividing by zero on a
        // flat box.
        float score0 = Mathf.Abs(Vector3.Dot(towardsFront, axes[h0])) / Mathf.Max(size[h0] * 0.5f, 0.01f);
        float score1 = Mathf.Abs(Vector3.Dot(towardsFront, axes[h1])) / Mathf.Max(size[h1] * 0.5f, 0.01f);
        int frontIndex = score0 >= score1 ? h0 : h1;
        int other = frontIndex == h0 ? h1 : h0;
        float sign = Mathf.Sign(Vector3.Dot(towardsFront, axes[frontIndex]));
        // With no buttons and no spawn spot the offset is zero, and the front falls back to the
        // positive axis.
        if (sign == 0) sign = 1;
        Vector3 front = axes[frontIndex] * sign;
        return new MachineFrame
        {
            center = centerW, up = up, front = front,
            right = Vector3.Cross(up, front).normalized,
            width = size[other], height = size[upIndex], depth = size[frontIndex],
        };
    }
}

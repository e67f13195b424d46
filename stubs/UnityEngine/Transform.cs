// Stand-in for the Unity engine: Transform, the pose and place of an object in its hierarchy.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>
/// Stores only the local pose and works out world position, rotation and matrices on every read by
/// walking up the parent chain. SetParent ignores worldPositionStays, so a call with true also
/// keeps the local pose, whereas Unity would keep the world pose. It also moves an unparented
/// object into its former root's scene.
/// </summary>
public class Transform : Component, IEnumerable
{
    internal Transform parentTransform;
    internal readonly List<Transform> children = new List<Transform>();
    Vector3 _localPosition;
    Quaternion _localRotation = Quaternion.identity;
    Vector3 _localScale = Vector3.one;

    public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
    public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
    public Vector3 localScale { get => _localScale; set => _localScale = value; }

    public Vector3 position
    {
        get => parent == null ? _localPosition : parent.localToWorldMatrix.MultiplyPoint3x4(_localPosition);
        set => _localPosition = parent == null ? value : parent.worldToLocalMatrix.MultiplyPoint3x4(value);
    }

    public Quaternion rotation
    {
        get => parent == null ? _localRotation : parent.rotation * _localRotation;
        set => _localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
    }

    public Vector3 forward => rotation * Vector3.forward;

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            var local = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
            return parent == null ? local : parent.localToWorldMatrix * local;
        }
    }

    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);
    public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

    public Transform parent => parentTransform;
    public Transform root => parent == null ? this : parent.root;
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];
    public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

    public bool IsChildOf(Transform ancestor)
    {
        for (var t = this; t != null; t = t.parent)
            if (t == ancestor) return true;
        return false;
    }

    // Finds a direct child by name, or a path of names through the children.
    public Transform Find(string path)
    {
        var at = this;
        foreach (var part in path.Split('/'))
        {
            at = at.children.Find(child => child.name == part);
            if (at == null) return null;
        }
        return at;
    }

    // Only worldPositionStays false is called for: the local pose is kept under the new parent.
    public void SetParent(Transform parent, bool worldPositionStays)
    {
        if (parent == parentTransform) return;
        if (parent != null && parent.IsChildOf(this)) throw new System.InvalidOperationException("A transform can't be parented under itself or its children.");
        if (parentTransform != null)
        {
            // Off its parent, an object stays in the scene it was in.
            gameObject.sceneState = root.gameObject.sceneState;
            parentTransform.children.Remove(this);
        }
        parentTransform = parent;
        parent?.children.Add(this);
        version++;
        EngineLoop.RefreshTree(this);
    }

    // A RectTransform added to an object takes the place of its plain Transform.
    internal void TakeOver(Transform old)
    {
        parentTransform = old.parentTransform;
        if (parentTransform != null) parentTransform.children[parentTransform.children.IndexOf(old)] = this;
        children.AddRange(old.children);
        foreach (var child in children) child.parentTransform = this;
        _localPosition = old._localPosition;
        _localRotation = old._localRotation;
        _localScale = old._localScale;
    }
}

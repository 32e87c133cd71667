/*
 * Pins this transform to a named bone of the character armature after each body update of the
 * parent RenderedItem. It then adds a position offset along the bone's axes and an extra rotation.
 * The owner uses offsetForOwner and rotationForOwner when offsetForOwner is non-zero; otherwise
 * the local pose captured at enable is used.
 */
using FishNet.Object;
using UnityEngine;

public class P_RelativeToBone : MonoBehaviour
{
    public string boneName;
    public Vector3 offsetForOwner;
    public Vector3 rotationForOwner;
    Transform bone;
    bool isOwner;
    RenderedItem ri;
    Vector3 localOffset, localRotation;
    /// <summary>
    /// The starting local pose is captured once, at the first enable, and used as the offset for
    /// non-owners.
    /// </summary>
    private void OnEnable()
    {
        // If no RenderedItem is found, ri stays null and the pose is captured again at the next
        // enable.
        if (ri == null)
        {
            localOffset = transform.localPosition;
            localRotation = transform.localEulerAngles;
        }
        ri = GetComponentInParent<RenderedItem>();
        if (ri)
        {
            ri.afterBodyUpdate += AfterBodyUpdate;
        }
    }

    private void OnDisable()
    {
        if (ri)
        {
            ri.afterBodyUpdate -= AfterBodyUpdate;
        }
    }

    public void AfterBodyUpdate()
    {

        if (bone == null)
        {
            // The lookup repeats each update until the bone is found; ownership is read alongside
            // it and not rechecked once the bone is cached.
            bone = ri.transform.parent.Find($"character/Mini Simple Armature/{boneName}");
            isOwner = ri.transform.parent.GetComponent<NetworkObject>().IsOwner;
        }
        if (bone == null)
        {
            return;
        }

        transform.position = bone.transform.position;
        transform.rotation = bone.transform.rotation;

        var offset = isOwner && offsetForOwner != Vector3.zero ? offsetForOwner : localOffset;
        // The rotation choice is also gated on offsetForOwner, so a zero owner offset discards
        // rotationForOwner as well.
        var rot = isOwner && offsetForOwner != Vector3.zero ? rotationForOwner : localRotation;

        transform.position += transform.up * offset.y + transform.forward * offset.z + transform.right * offset.x;

        transform.rotation *= Quaternion.Euler(rot);
    }
}

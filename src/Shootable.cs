/*
 * Lets any client report a hit; the world hit point is turned into this object's local space, and
 * the server raises onShot.
 */
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

public class Shootable : NetworkBehaviour
{
    public delegate void OnShot(Vector3 localPos, Vector3 dir);
    public OnShot onShot;

    public void ClientShotAt(Vector3 worldPos, Vector3 dir)
    {
        ServerShotAt(transform.worldToLocalMatrix.MultiplyPoint(worldPos), dir);
    }

    /// <summary>
    /// With RequireOwnership false, clients that do not own the object can call it.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    void ServerShotAt(Vector3 localPos, Vector3 dir)
    {
        if (onShot != null) onShot(localPos, dir);
    }
}

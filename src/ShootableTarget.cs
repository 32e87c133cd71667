/*
 * A target that spins when shot. On spawn, the server subscribes to the Shootable hit event and
 * spawns a network-transform proxy, and a synced value shares that proxy with everyone. The
 * controller spins the target and copies its angles to the proxy. Other peers copy the angles back
 * from the proxy.
 */
using FishNet.Component.Transforming;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.SceneManagement;

public class ShootableTarget : NetworkBehaviour
{
    public readonly SyncVar<NetworkTransform> proxy = new();

    float spinStrength = 0;

    public override void OnSpawnServer(NetworkConnection connection)
    {
        base.OnSpawnServer(connection);
        GetComponent<Shootable>().onShot += OnShot;
        var newProxy = Instantiate(Stuff.NetworkTransformProxyPrefab);
        Spawn(newProxy);
        // The proxy starts at the origin so that no long interpolation is seen first.
        newProxy.transform.position = Vector3.zero; //avoid initial large lerp
        proxy.Value = newProxy.GetComponent<NetworkTransform>();
    }

    public void OnShot(Vector3 localPos, Vector3 dir)
    {
        // Hits further from the centre along local x spin harder; for example, x=0.2 gives 0.6,
        // and a hit from in front adds +1.8.
        var fac = Mathf.Clamp(localPos.x * 3, -1, 1);
        var side = Vector3.Dot(dir, transform.forward) < 0 ? 1 : -1;
        spinStrength = Mathf.Clamp(spinStrength + fac * side * 3, -6, 6);
    }

    void Update()
    {
        if (proxy.Value == null) return;
        if (IsController)
        {
            // Turns at most 6 degrees per frame, however large the spin strength is.
            transform.localEulerAngles += Vector3.up * Mathf.Clamp(spinStrength * 3, -6, 6);
            proxy.Value.transform.localEulerAngles = transform.localEulerAngles;
            // The strength moves toward zero by deltaTime each frame and stops at zero without
            // crossing it.
            spinStrength -= Mathf.Sign(spinStrength) * Mathf.Min(Time.deltaTime, Mathf.Abs(spinStrength));
        }
        else
        {
            transform.localEulerAngles = proxy.Value.transform.localEulerAngles;
        }
    }
}

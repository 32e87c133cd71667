/*
 * Despawns this networked object after it has had no owning client for more than delay seconds,
 * checked only where IsController is true.
 */
using UnityEngine;
using FishNet;
using FishNet.Object;
using FishNet.Component.Scenes;

public class DestroyOwnerless : NetworkBehaviour
{
    public float delay = 2;

    float lastOwnerTime;
    private void OnEnable()
    {
        lastOwnerTime = Time.time;
    }

    private void Update()
    {
        if (!IsController) return;
        // A null owner reads as client id -1, so it counts as ownerless.
        if ((Owner?.ClientId ?? -1) >= 0)
        {
            lastOwnerTime = Time.time;
            return;
        }
        else
        {
            if (Time.time - lastOwnerTime > delay)
                Despawn(gameObject);
        }
    }

}

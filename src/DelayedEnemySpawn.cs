/*
 * Once the controlling side has waited delay seconds since enable, replaces this network object
 * with a networked instance of the entity registered under id, at the same position and rotation.
 */
using FishNet.Object;
using UnityEngine;

public class DelayedEnemySpawn : NetworkBehaviour
{
    public int id;
    public float delay = 5f;
    private float enableTime;

    private void OnEnable()
    {
        enableTime = Time.time;
    }

    private void Update()
    {
        if (!IsController) return;
        if (Time.time - enableTime < delay) return;
        if (EntityDefinition.TryGet(id, out var def))
        {
            if (def?.prefab != null)
            {
                var go = Instantiate(def.prefab, transform.position, transform.rotation);
                Spawn(go);
            }
        }
        // Runs even when the id is unknown or has no prefab, so this object is removed after the
        // delay either way.
        Despawn(gameObject);
    }
}

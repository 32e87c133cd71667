/*
 * On the controlling side only, waits until the tile's RenderedSubTile is initialized and then
 * spawns a single enemy, using the enemy id, offset and rotation in its EnemySpawnerTileData.
 */
using System;
using FishNet;
using FishNet.Object;
using FishNet.Serializing;
using UnityEngine;
using UnityEngine.Serialization;

public class EnemySpawner : NetworkBehaviour
{
    private bool spawned = false;

    void Update()
    {
        if (!IsController || spawned)
            return;
        var rst = GetComponent<RenderedSubTile>();
        if (!rst.Initialized)
            return;

        // Set before the data checks, so a missing tile data or an unknown enemy id ends the
        // attempt for good rather than retrying every frame.
        spawned = true;
        var spawnerData = rst.Get<EnemySpawnerTileData>();

        if (spawnerData == null || !EntityDefinition.TryGet(spawnerData.enemyId, out var enemyDef))
            return;

        Quaternion rot = transform.rotation * Quaternion.Euler(spawnerData.localRot);
        // The offset is in the tile's own axes; for example, offset (0, 1, 2) places the enemy 1
        // unit along the tile's up and 2 along its forward.
        Vector3 pos = transform.position +
                      (transform.right * spawnerData.offset.x) +
                      (transform.up * spawnerData.offset.y) +
                      (transform.forward * spawnerData.offset.z);
        var newEnemy = Instantiate(enemyDef.prefab, pos, rot);
        Spawn(newEnemy);
    }
}

[Serializable]
public class EnemySpawnerTileData : SubTileData
{
    [Header("EnemySpawnerTileData")]
    public int enemyId;
    
    public Vector3 offset;
    public Vector3 localRot;
}

using _Project.Scripts.Player;
using Extensions.NetworkedMonobehaviour;
using FishNet.Object;
using System.Linq;
using UnityEngine;

namespace PersistentVessels;

/// <summary>
/// Represents a "suit rack", containing variable amounts of o2 tanks.
/// </summary>
public class SuitRackBehavior : MonoBehaviour
{
    /// <summary>
    /// The <see cref="ContainerSpawner"/> where the o2 containers can be reached from.
    /// </summary>
    public ContainerSpawner o2Container;
    /// <summary>
    /// The <see cref="RenderedSubTile"/> of the suit rack.
    /// </summary>
    RenderedSubTile rst;
    /// <summary>
    /// The last time that the containers were topped up.
    /// </summary>
    float lastFillTime;

    void OnEnable()
    {
        // The RenderedSubTile is looked up on this same object, not on a parent.
        rst = GetComponent<RenderedSubTile>();
    }

    void Update()
    {
        // top up O2 containers in suit rack
        if (rst.IsController == false || o2Container == null) return;

        // ... only while the sub's oxygen generator provides oxygen
        if (rst == null || !(rst.Sub?.oxygenGenerator?.ProvidingOxygen ?? false)) return;
        // Tanks are topped up at most once a second, by 0.01 each time, so an empty tank takes
        // about 100 s to fill.
        if (Time.time - lastFillTime < 1) return;
        lastFillTime = Time.time;

        for (int i = 0; i < o2Container.Count; i++)
        {
            if (o2Container[i] != null && o2Container[i].durability < 1.0f)
            {
                o2Container[i].durability = Mathf.Clamp01(o2Container[i].durability + 0.01f);
                // Only the slots that changed are marked dirty, so full tanks cause no network
                // updates.
                ContainerManager.SERVER_MarkDirty(o2Container.containerId.Value, i);
            }
        }
    }
}

/*
 * Keeps for each sub a 3D single-channel texture marking hole voxels, at FLOW_RATE texels per
 * water grid cell. Update rebuilds a sub's texture when that sub was flagged as changed or has no
 * data yet. Every GetHoles call sets that flag. Get hands out textures to materials, making a
 * placeholder that Update later swaps out. The changed set is cleared after each pass.
 */
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

public class SubHoleableTextureUpdater : MonoBehaviour
{
    public static SubHoleableTextureUpdater instance;

    /// <summary>
    /// Also holds the 1x1x1 placeholders that Get creates.
    /// </summary>
    public Dictionary<int, Texture3D> subToHoleTex = new();
    public Dictionary<int, List<HoleBehavior>> subToHoles = new();
    private HashSet<int> subsWithChangedHoles = new();
    private Dictionary<int, byte[]> subToTexData = new();

    private void OnEnable()
    {
	    instance = this;
    }
    private void OnDisable()
    {
	    instance = null;
    }

    private void Update()
    {
        foreach(var kvp in SubBehaviour.idToSub)
        {
            if(this.subsWithChangedHoles.Contains(kvp.Key) || !this.subToTexData.ContainsKey(kvp.Key))
            {
                var list = GetHoles(kvp.Key);
                var minMax = kvp.Value.waterGrid.GetMinMax();
                // Size in texels: a grid extent of (4,3,10) cells gives 32 by 24 by 80, which is
                // 61,440 bytes.
                var diff = (minMax.Item2 - minMax.Item1) * HoleBehavior.FLOW_RATE;
                var texLen = diff.x * diff.y * diff.z;

                // An empty grid gets no texture this frame.
                if (texLen == 0)
                    continue;

                if (!subToTexData.TryGetValue(kvp.Key, out var data) || data.Length != texLen)
                {
                    data = this.subToTexData[kvp.Key] = new byte[texLen];
                }

                if (!subToHoleTex.TryGetValue(kvp.Key, out var tex) ||
                    tex.width != diff.x || tex.height != diff.y || tex.depth != diff.z)
                {
                    if (diff.magnitude > 0)
                    {
                        // The texture it replaces, the placeholder from Get or an old size, is freed.
                        if (tex != null) Destroy(tex);
                        tex = subToHoleTex[kvp.Key] = new Texture3D(diff.x, diff.y, diff.z, TextureFormat.R8, false);
                        tex.name = $"HoleTex {kvp.Key}";
                        Debug.Log($"Hole texture - created tex for sub.Key=" + kvp.Key + " size=" + diff);
                    }
                }

                {
                    if (tex == null)
                        continue;

                    // Cleared on every rebuild so removed holes disappear.
                    for (var i = 0; i < data.Length; i++)
                        data[i] = 0;

                    var tot = 0;

                    foreach (var hole in list)
                    {
                        if (hole == null)
                            continue;

                        // Round holes use range 4, a 9-voxel cube trimmed to a 4.5-voxel sphere;
                        // other holes use range 2, a 5x5x5 cube, centred on bbl.
                        var range = hole.isRound ? HoleBehavior.FLOW_RATE / 2 : HoleBehavior.FLOW_RATE / 4;

                        for (var x = -range; x <= range; x++)
                        for (var y = -range; y <= range; y++)
                        for (var z = -range; z <= range; z++)
                        {
                            var p = new Vector3Int(x, y, z) + hole.bbl.Value;
                                if (p.x < 0 || p.x >= diff.x) continue; 
                                if (p.y < 0 || p.y >= diff.y) continue; 
                                if (p.z < 0 || p.z >= diff.z) continue;
                            if (hole.isRound && new Vector3(x, y, z).magnitude > 4.5f) continue;
                            // x varies fastest, then y, then z, matching the layout SetPixelData
                            // expects.
                            var offset = p.x + p.y * diff.x + p.z * diff.x * diff.y;
                            data[offset] = 127;
                            tot++;
                        }
                    }

                    tex.SetPixelData<byte>(data, 0);
                    // Uploaded with no mipmap update, and the texture stays readable.
                    tex.Apply(false, false);
                }
            }
        }

        subsWithChangedHoles.Clear();
    }

    /// <summary>
    /// Assumes an updater instance exists.
    /// </summary>
    public static Texture3D Get(int subId)
    {
	    if (!instance.subToHoleTex.TryGetValue(subId, out var tex))
	    {
		    tex = instance.subToHoleTex[subId] = new Texture3D(1, 1, 1, TextureFormat.R8, false);
            Debug.Log($"Hole texture - placeholder tex created for subId={subId}");
        }

	    return tex;
    }
	
    /// <summary>
    /// Creates an empty list on first use; every call flags the sub for a rebuild, including calls
    /// that only read.
    /// </summary>
    public static List<HoleBehavior> GetHoles(int subId)
    {
	    if (instance == null) return null;

	    if (!instance.subToHoles.TryGetValue(subId, out var list))
		    list = instance.subToHoles[subId] = new();

	    instance.subsWithChangedHoles.Add(subId);
	    return list;
    }
}

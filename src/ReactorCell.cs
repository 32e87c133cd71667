/*
 * Holds one reactor cell's state for ReactorBehavior: neighbour indices, a synced residue, a
 * per-frame radiation figure and render handles.
 */
using UnityEngine;
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;

public class ReactorCell : NetworkBehaviour
{
    public int ix;
    // indices of the neighboring cells in the reactor's cell list
    public List<int> neighbors;
    public Renderer residueRenderer;
    public readonly SyncVar<float> residue = new SyncVar<float>();
    // particles emit while this is positive
    public float radiation = 0f;
    [HideInInspector]
    public Material residueMaterial;
    [HideInInspector]
    public TwoLayerParticleSystem particles;

    void OnEnable(){
        particles = GetComponent<TwoLayerParticleSystem>();
        // Unity names instantiated materials with "(Clone)", so a shared material is copied once,
        // keeping residue alpha changes per cell.
        if(!residueRenderer.sharedMaterial.name.Contains("(Clone)")){
            residueRenderer.sharedMaterial = Instantiate(residueRenderer.sharedMaterial);
        }
        residueMaterial = residueRenderer.sharedMaterial;
    }
}

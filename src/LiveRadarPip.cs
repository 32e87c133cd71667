/*
 * Gives each pip its own material copy with a unique id and feeds it the radar's shader settings
 * plus the pip's world position every frame; hidden while no radar instance exists.
 */
using UnityEngine;

public class LiveRadarPip : MonoBehaviour {
    public static int nextId = 2;
    
    [HideInInspector]
    public Material mat;
    
    private Renderer r;
    private int id;

    void OnEnable() {
        r = GetComponent<Renderer>();
        // Copying the material keeps this pip's id and position from changing other renderers that
        // share the original.
        mat = r.sharedMaterial = Instantiate(r.sharedMaterial);
        id = nextId++;
        mat.SetInt("_PipId", id);
    }

    void Update() {
        r.enabled = Prototype_RadarCamCubemapExtras.instance != null;
        if (Prototype_RadarCamCubemapExtras.instance != null) {
            Prototype_RadarCamCubemapExtras.instance.SetMaterialProps(mat);
            mat.SetVector("_PipWorldPosition", transform.position);

            var extra = Prototype_RadarCamCubemapExtras.instance;
            // Bounds are centred on the radar, 3 units wide, so culling follows the radar rather
            // than the pip.
            r.bounds = new Bounds(extra.transform.position, Vector3.one * 3);
        }
    }
}

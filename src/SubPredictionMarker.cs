/*
 * Places this marker ahead of the sub model along the synced velocity, scaled by dist and the
 * radar's zoom, once the sub's rigidbody exists.
 */
using UnityEngine;

public class SubPredictionMarker : MonoBehaviour {
    public float dist = 5;
    
    RenderedSubTile rst;
    Prototype_RadarCamCubemapExtras radar;
    public Transform subModel;

    void OnEnable() {
        rst = GetComponentInParent<RenderedSubTile>();
        radar = rst.transform.GetComponentInChildren<Prototype_RadarCamCubemapExtras>();
    }

    void Update() {
        if (rst?.Sub?.physics?.rb == null)
            return;

        var velocity = rst.Sub.velSync.Value.transform.position;
        // For example, velocity (1, 0, 0) with dist 5 and zoom 2 puts the marker 10 units ahead of
        // the model.
        transform.position = subModel.transform.position + velocity * dist * radar.zoom;
    }
}

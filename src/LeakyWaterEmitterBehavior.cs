/*
 * Chooses which of two particle layers shows water pouring through a hole, from which side of it
 * holds more water. The sign s selects layer A when positive, layer B when negative and neither
 * when zero. Floor holes decide from which segments are exterior and from the rendered water
 * height. Wall holes compare the rendered water surface on each side.
 */
using UnityEngine;

public class LeakyWaterEmitterBehavior : MonoBehaviour
{
    public TwoLayerParticleSystem twoLayerParticleSystemA;
    public TwoLayerParticleSystem twoLayerParticleSystemB;
    public HoleBehavior hole;

    private void OnEnable()
    {
        hole = GetComponentInParent<HoleBehavior>();
    }

    private void Update()
    {
        var s = 0;
        var h = hole?.nearestHoleable?.Value;
        if (h == null) return;

        // Computed lazily, so this also works on clients where InitHoleServer never ran.
        h.EnsureSegments();
        if (h.holeSegments == null) return;

        var segments = h.holeSegments.Value;

        var waterRenderer = h.sub.waterRenderer;
        if (h.isFloor)
        {
            // One exterior side and one interior side settle the direction without looking at
            // water heights.
            if (segments.x == WaterGrid.SEGMENT_EXTERIOR && segments.y != WaterGrid.SEGMENT_EXTERIOR) s = +1;
            if (segments.x != WaterGrid.SEGMENT_EXTERIOR && segments.y == WaterGrid.SEGMENT_EXTERIOR) s = -1;

            if (segments.x != WaterGrid.SEGMENT_EXTERIOR && segments.y != WaterGrid.SEGMENT_EXTERIOR)
            {
                if (!waterRenderer.cellToFloorPos.TryGetValue(h.pos, out var floorPos) || !waterRenderer.floorToRenderedHeight.TryGetValue(floorPos, out var ht))
                {
                    // With an unknown floor height, a floor between two interior cells still emits
                    // through A.
                    s = 1;
	            }
                else
                {
                    if (ht > 0) s = 1;
                }
            }
        }
        else
        {
            // Unknown heights fall back to 9998 and 9999, so a wall with an exterior side or no
            // height data compares as -1 and emits through B.
            var a = 9998f;
            var b = 9999f;
            var bothGone = false;
            if (segments.x != WaterGrid.SEGMENT_EXTERIOR && segments.y != WaterGrid.SEGMENT_EXTERIOR)
            {
                if (waterRenderer.cellToFloorPos.TryGetValue(h.pos, out var floorPos))
                {
                    if (waterRenderer.floorToRenderedHeight.TryGetValue(floorPos, out var ht))
                    {
                        a = floorPos.y + ht;
                    }
                }

                if (waterRenderer.cellToFloorPos.TryGetValue(h.otherPos, out floorPos))
                {
                    if (waterRenderer.floorToRenderedHeight.TryGetValue(floorPos, out var ht))
                    {
                        b = floorPos.y + ht;
                    }
                }

                // Water above the hole cell on both sides, or at or below its floor on both sides,
                // means no flow.
                if (a >= h.pos.y + 1 && b >= h.pos.y + 1)
                    bothGone = true;

                if (a <= h.pos.y + 0 && b <= h.pos.y + 0)
                    bothGone = true;
            }
            // For example, a = 2.4, b = 1.0 and pos.y = 2 is not settled, so s = 1 and layer A
            // emits.
            s = bothGone ? 0 : a.CompareTo(b);
        }

        twoLayerParticleSystemA.emitting = s > 0;
        twoLayerParticleSystemB.emitting = s < 0;
    }
}

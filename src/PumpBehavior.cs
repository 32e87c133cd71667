/*
 * Runs a pump tile's share of the sub's water grid on the controlling instance. Each physics step
 * it sets pump strength from the number of active mechanical failures and counts steps spent with
 * water in its segment as wear. Once a minute it may raise a random failure, with odds rising with
 * that wear.
 */
using UnityEngine;

public class PumpBehavior : MonoBehaviour
{
    private RenderedSubTile renderedSubTile;
    private int lastPumpSpeed;
    private float lastWearAttempt;
    private int wear;

    private void OnEnable()
    {
        renderedSubTile = GetComponent<RenderedSubTile>();
        lastWearAttempt = Time.time;
    }

    private void FixedUpdate()
    {
        // Only the controller adjusts the grid, and without a sub or water grid there is nothing
        // to pump.
        if (!renderedSubTile.IsController || renderedSubTile.Sub?.waterGrid == null)
        {
            return;
        }
        int fails = 0;
        for (int i = 0; i < renderedSubTile.activeMechFailures.Count; i++)
        {
            if (renderedSubTile.activeMechFailures[i])
            {
                fails++;
            }
        }
        // Each failure removes two cells' worth: none gives 3×MAX_PER_CELL, one gives 1×, two give
        // −1×.
        int pumpSpeed = WaterGrid.MAX_PER_CELL * (3 - 2 * fails);
        if (pumpSpeed != lastPumpSpeed)
        {
            // AdjustPump takes a delta, so only the change since the last applied speed is passed.
            int diff = pumpSpeed - lastPumpSpeed;
            renderedSubTile.Sub.waterGrid.AdjustPump(renderedSubTile.localPos.Value, diff);
            lastPumpSpeed = pumpSpeed;
        }
        if (renderedSubTile.Sub.waterGrid.tileToSegmentId.TryGetValue(renderedSubTile.localPos.Value, out var segId) && renderedSubTile.Sub.waterGrid.segments[segId].water > 0)
        {
            wear++;
        }
        if (Time.time - lastWearAttempt > 60f)
        {
            lastWearAttempt = Time.time;
            // The chance is 1% plus up to 5% at 600 wet steps, e.g. 300 wet steps give 3.5%.
            if (Random.Range(0f, 1f) < 0.01f + 0.05f * Mathf.Clamp01(wear / 600f))
            {
                if (Random.Range(0f, 1f) < 0.5f)
                {
                    renderedSubTile.activeMechFailures[0] = true;
                }
                else
                {
                    renderedSubTile.activeMechFailures[1] = true;
                }
            }
            // Wear counts only the steps within the last minute's window.
            wear = 0;
        }
    }
}

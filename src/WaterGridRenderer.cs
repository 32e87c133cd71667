using System.Collections.Generic;
using UnityEngine;


/// <summary>
/// The water as a peer shows it: every water column of the grid (a floor cell and the open
/// interior cells above it) has a rendered height above its floor, in cells, that eases toward its
/// segment's level.
/// </summary>
public class WaterGridRenderer
{
    /// <summary>
    /// Cells per second a rendered surface may move.
    /// </summary>
    private static readonly float EASE_SPEED = 2f;

    public Dictionary<Vector3Int, Vector3Int> cellToFloorPos;
    public Dictionary<Vector3Int, float> floorToRenderedHeight = new();
    private Dictionary<Vector3Int, int> columnHeights = new();
    private WaterGrid grid;

    public WaterGridRenderer(WaterGrid grid)
    {
        this.grid = grid;
        cellToFloorPos = grid.cellToFloorPos;
        foreach (var floor in cellToFloorPos.Values)
        {
            columnHeights.TryGetValue(floor, out var h);
            columnHeights[floor] = h + 1;
            floorToRenderedHeight[floor] = 0;
        }
    }

    public void Update(float deltaTime)
    {
        var levels = new float[grid.segments.Count];
        for (int i = 0; i < levels.Length; i++) levels[i] = grid.Level(i);
        foreach (var kv in columnHeights)
        {
            var target = Mathf.Clamp(levels[grid.tileToSegmentId[kv.Key]] - kv.Key.y, 0, kv.Value);
            floorToRenderedHeight[kv.Key] = Mathf.MoveTowards(floorToRenderedHeight[kv.Key], target, EASE_SPEED * deltaTime);
        }
    }
}

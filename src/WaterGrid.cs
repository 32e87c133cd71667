using System;
using System.Collections.Generic;
using UnityEngine;


/// <summary>
/// A sub's water. Cells are tile coordinates (sub-local + centerOfMass): cell c spans x and z from
/// c - 0.5 to c + 0.5 and y from c.y to c.y + 1. Floors and walls from the tiles' offsetFlags block
/// water between neighbouring cells. The interior is split into segments (rooms); water moves
/// between them through holes and open doors, the outside being an endless sea, and pumps take it
/// out.
/// </summary>
public class WaterGrid
{
    public static readonly int MAX_PER_CELL = 16;
    public static readonly int SEGMENT_EXTERIOR = -1;
    public static readonly int FLAG_FLOOR = 1;
    public static readonly int FLAG_WALL_F = 2;
    public static readonly int FLAG_WALL_R = 4;

    private static readonly Vector3Int[] Dirs =
    {
        Vector3Int.left, Vector3Int.right, Vector3Int.down, Vector3Int.up, Vector3Int.back, Vector3Int.forward
    };

    public class Segment
    {
        public int volume;
        public int water;
        /// <summary>
        /// Cells per layer, from the lowest layer minY up.
        /// </summary>
        public int minY;
        public int[] layers;
    }

    public Dictionary<Vector3Int, int> tileToSegmentId = new();
    public List<Segment> segments = new();
    /// <summary>
    /// The bottom cell of every water column: an interior cell with a floor or no interior cell
    /// under it.
    /// </summary>
    public List<Vector3Int> floorPositions = new();
    public HashSet<Vector3Int> interior = new();
    public Dictionary<Vector3Int, Vector3Int> cellToFloorPos = new();

    /// <summary>
    /// A blocked face between cells a and b is stored as a + b, which no other pair of neighbours
    /// shares.
    /// </summary>
    private HashSet<Vector3Int> blocked = new();
    private Vector3Int min, max;
    private Dictionary<(int, int), int> holes = new();
    private Dictionary<Vector3Int, int> pumps = new();

    /// <summary>
    /// Builds the grid from placed tiles (position, TilePieceRotation as int, type id). The outside
    /// is flooded from the grid's border; the interior is everything else that is connected to
    /// interiorStart, and its segments are the groups of cells that walls and floors part.
    /// </summary>
    public WaterGrid(List<(Vector3Int pos, int rot, int typeId)> tiles, Vector3Int interiorStart)
    {
        var cells = new List<Vector3Int>();
        foreach (var (pos, rot, typeId) in tiles)
        {
            if (!SubTileDefinition.TryGet(typeId, out var def) || def.offsetFlags == null) continue;
            var (fwd, right, _) = SubTiler.RotToFwdRightAngle((SubTiler.TilerPiece.TilePieceRotation)rot);
            foreach (var ft in def.offsetFlags)
            {
                // Flag offsets lie on the tile's own rotated axes, as Holeable reads them.
                var c = pos + ft.p.x * right + ft.p.z * fwd + ft.p.y * Vector3Int.up;
                cells.Add(c);
                if ((ft.flags & FLAG_FLOOR) != 0) blocked.Add(c + c + Vector3Int.down);
                if ((ft.flags & FLAG_WALL_F) != 0) blocked.Add(c + c + fwd);
                if ((ft.flags & FLAG_WALL_R) != 0) blocked.Add(c + c + right);
            }
        }
        if (cells.Count == 0) return;

        min = max = cells[0];
        foreach (var c in cells)
        {
            min = Vector3Int.Min(min, c);
            max = Vector3Int.Max(max, c);
        }
        // One cell of margin, so the outside flows all around the hull.
        min -= Vector3Int.one;
        max += Vector3Int.one;

        var exterior = Flood(min, _ => true, true);
        if (exterior.Contains(interiorStart) || !InBounds(interiorStart))
        {
            Debug.LogWarning($"Water grid: interior start {interiorStart} is outside the hull");
            return;
        }
        interior = Flood(interiorStart, c => !exterior.Contains(c), false);

        foreach (var c in interior)
        {
            if (tileToSegmentId.ContainsKey(c)) continue;
            var cellsOfSegment = Flood(c, n => interior.Contains(n), true);
            var seg = new Segment { volume = cellsOfSegment.Count, minY = int.MaxValue };
            var topY = int.MinValue;
            foreach (var s in cellsOfSegment)
            {
                tileToSegmentId[s] = segments.Count;
                seg.minY = Math.Min(seg.minY, s.y);
                topY = Math.Max(topY, s.y);
            }
            seg.layers = new int[topY - seg.minY + 1];
            foreach (var s in cellsOfSegment) seg.layers[s.y - seg.minY]++;
            segments.Add(seg);
        }

        foreach (var c in interior)
        {
            var f = c;
            while (Open(f, f + Vector3Int.down) && interior.Contains(f + Vector3Int.down)) f += Vector3Int.down;
            cellToFloorPos[c] = f;
            if (f == c) floorPositions.Add(c);
        }
    }

    private bool InBounds(Vector3Int c)
    {
        return c.x >= min.x && c.y >= min.y && c.z >= min.z && c.x <= max.x && c.y <= max.y && c.z <= max.z;
    }

    private bool Open(Vector3Int a, Vector3Int b)
    {
        return !blocked.Contains(a + b);
    }

    /// <summary>
    /// The cells reachable from start inside the bounds through cells that pass ok, crossing walls
    /// and floors only when walls is false.
    /// </summary>
    private HashSet<Vector3Int> Flood(Vector3Int start, Func<Vector3Int, bool> ok, bool walls)
    {
        var seen = new HashSet<Vector3Int> { start };
        var open = new Queue<Vector3Int>();
        open.Enqueue(start);
        while (open.Count > 0)
        {
            var c = open.Dequeue();
            foreach (var d in Dirs)
            {
                var n = c + d;
                if (!InBounds(n) || walls && !Open(c, n) || !ok(n) || !seen.Add(n)) continue;
                open.Enqueue(n);
            }
        }
        return seen;
    }

    public (Vector3Int min, Vector3Int max) GetMinMax()
    {
        return (min, max);
    }

    /// <summary>
    /// The height of a segment's water surface in grid y, filling its layers from the bottom.
    /// </summary>
    public float Level(int segmentId)
    {
        var seg = segments[segmentId];
        var left = seg.water;
        for (int i = 0; i < seg.layers.Length; i++)
        {
            var cap = seg.layers[i] * MAX_PER_CELL;
            if (left < cap) return seg.minY + i + left / (float)cap;
            left -= cap;
        }
        return seg.minY + seg.layers.Length;
    }

    /// <summary>
    /// Adds flow capacity (water units per step) between two segments; holes and doors add and
    /// later take back their share.
    /// </summary>
    public void AdjustHole(int segA, int segB, int flowDelta)
    {
        var key = (Math.Min(segA, segB), Math.Max(segA, segB));
        holes.TryGetValue(key, out var flow);
        flow += flowDelta;
        if (flow == 0) holes.Remove(key);
        else holes[key] = flow;
    }

    /// <summary>
    /// Adds to the rate (water units per step) a pump at cell takes out of its segment; a negative
    /// rate lets water in.
    /// </summary>
    public void AdjustPump(Vector3Int cell, int delta)
    {
        pumps.TryGetValue(cell, out var rate);
        pumps[cell] = rate + delta;
    }

    /// <summary>
    /// One step: through every open connection water runs from the higher surface to the lower,
    /// at most its capacity and no further than levels both, then pumps run. The sea's surface is
    /// seaLevel in grid y and never changes.
    /// </summary>
    public void Simulate(float seaLevel)
    {
        foreach (var kv in holes)
        {
            var (a, b) = kv.Key;
            if (a == b || kv.Value <= 0) continue;
            var la = a == SEGMENT_EXTERIOR ? seaLevel : Level(a);
            var lb = b == SEGMENT_EXTERIOR ? seaLevel : Level(b);
            if (la < lb)
            {
                (a, b) = (b, a);
                (la, lb) = (lb, la);
            }
            // Moving x units lowers a by x / (its surface cells * MAX_PER_CELL) and raises b the
            // same way; the sea's surface is endless.
            var perUnit = (a == SEGMENT_EXTERIOR ? 0 : 1f / Surface(a, la)) + (b == SEGMENT_EXTERIOR ? 0 : 1f / Surface(b, lb));
            var amount = Math.Min(kv.Value, (int)((la - lb) * MAX_PER_CELL / perUnit));
            if (a != SEGMENT_EXTERIOR) amount = Math.Min(amount, segments[a].water);
            if (b != SEGMENT_EXTERIOR) amount = Math.Min(amount, segments[b].volume * MAX_PER_CELL - segments[b].water);
            if (amount <= 0) continue;
            if (a != SEGMENT_EXTERIOR) segments[a].water -= amount;
            if (b != SEGMENT_EXTERIOR) segments[b].water += amount;
        }
        foreach (var kv in pumps)
        {
            if (!tileToSegmentId.TryGetValue(kv.Key, out var id)) continue;
            var seg = segments[id];
            seg.water = Mathf.Clamp(seg.water - kv.Value, 0, seg.volume * MAX_PER_CELL);
        }
    }

    private int Surface(int segmentId, float level)
    {
        var seg = segments[segmentId];
        return seg.layers[Mathf.Clamp(Mathf.FloorToInt(level) - seg.minY, 0, seg.layers.Length - 1)];
    }
}

using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;


/// <summary>
/// The root of a submarine or vessel. The server gives it an id, spawns one RenderedSubTile per tile
/// of initialPieces and runs the water; every peer keeps it in idToSub, builds its water grid and
/// interior triggers and shows the water.
/// </summary>
public class SubBehaviour : NetworkBehaviour
{
    /// <summary>
    /// Live subs by id, on every peer; ids start at 1, so 0 means no sub.
    /// </summary>
    public static Dictionary<int, SubBehaviour> idToSub = new();
    private static int nextId = 1;
    /// <summary>
    /// Seconds between water steps; hole, door and pump rates are water units per step.
    /// </summary>
    private static readonly float WATER_STEP = 1f;

    public readonly SyncVar<int> id = new();
    /// <summary>
    /// Sub-local units; grid and tile space is sub-local + centerOfMass.
    /// </summary>
    public readonly SyncVar<Vector3> centerOfMass = new();
    public readonly SyncVar<bool> isPlayerSub = new();
    public readonly SyncVar<string> debug_label = new();
    /// <summary>
    /// A proxy whose position is the sub's velocity, written by the controller.
    /// </summary>
    public readonly SyncVar<NetworkObject> velSync = new();
    public readonly SyncHashSet<int> disabledLightChannels = new();
    /// <summary>
    /// What a client needs to build the same grid from the tiles, and the water of each segment.
    /// </summary>
    private readonly SyncVar<int> tileCount = new();
    private readonly SyncVar<Vector3Int> gridStart = new();
    private readonly SyncList<int> segmentWater = new();

    /// <summary>
    /// Set on the server before Spawn.
    /// </summary>
    public Vector3Int interiorStart;
    public List<SubTiler.TilerPiece> initialPieces;

    public SubTiler tiler;
    public SubPhysics physics;
    public WaterGrid waterGrid;
    public WaterGridRenderer waterRenderer;
    public Texture dbg_HoleMap;

    private bool gridBuilt;
    private Transform interiorRoot;
    private float lastWaterStep;

    private void OnEnable()
    {
        if (tiler == null) tiler = GetComponent<SubTiler>();
        if (tiler == null) tiler = gameObject.AddComponent<SubTiler>();
        if (physics == null) physics = GetComponentInChildren<SubPhysics>();
        id.OnChange += OnIdChange;
        Register();
    }

    private void OnDisable()
    {
        id.OnChange -= OnIdChange;
        Unregister(id.Value);
    }

    public override void OnStopNetwork()
    {
        base.OnStopNetwork();
        Unregister(id.Value);
    }

    private void OnIdChange(int prev, int next, bool asServer)
    {
        Unregister(prev);
        Register();
    }

    /// <summary>
    /// A sub is listed once it has an id and a water grid, since readers of idToSub use the grid.
    /// </summary>
    private void Register()
    {
        if (id.Value > 0 && waterGrid != null) idToSub[id.Value] = this;
    }

    private void Unregister(int subId)
    {
        if (idToSub.TryGetValue(subId, out var sub) && sub == this) idToSub.Remove(subId);
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        id.Value = nextId++;
        gridStart.Value = interiorStart;
        var placed = new List<(Vector3Int, int, int)>();
        for (int i = 0; i < (initialPieces?.Count ?? 0); i++)
        {
            Place(Vector3Int.zero, SubTiler.TilerPiece.TilePieceRotation.ZPlus, initialPieces[i], i, 0, placed);
        }
        tileCount.Value = placed.Count;
        BuildGrid(placed, interiorStart);
        Debug.Log($"Sub {id.Value} ({debug_label.Value}) built: {placed.Count} tiles, {waterGrid.interior.Count} interior cells in {waterGrid.segments.Count} segments");

        if (Stuff.NetworkTransformProxyPrefab != null)
        {
            velSync.Value = Instantiate(Stuff.NetworkTransformProxyPrefab).GetComponent<NetworkObject>();
            Spawn(velSync.Value.gameObject);
        }
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        if (velSync.Value != null) Despawn(velSync.Value);
    }

    /// <summary>
    /// Lays one piece out in its parent's frame as SubSpawner's preview does: a grid piece repeats
    /// gridId over gridSize in its own frame; a tile spawns its prefab's RenderedSubTile, with the
    /// piece's data as overrides, then its nested tiles follow in its frame. Positions stay whole
    /// cells; each tile applies its own OffsetTileData.
    /// </summary>
    private void Place(
        Vector3Int parentPos,
        SubTiler.TilerPiece.TilePieceRotation parentRot,
        SubTiler.TilerPiece piece,
        int rootI,
        int depth,
        List<(Vector3Int, int, int)> placed
    )
    {
        var (parentFwd, parentRight, _) = SubTiler.RotToFwdRightAngle(parentRot);
        var pos = parentPos + piece.pos.x * parentRight + piece.pos.y * Vector3Int.up + piece.pos.z * parentFwd;
        var rot = SubTiler.Rotate(parentRot, piece.rot);

        if (piece.id == SubSpawner.ID_GRID)
        {
            var cell = new SubTiler.TilerPiece { id = piece.gridId };
            for (int i = 0; i < piece.gridSize.x; i++)
            {
                for (int j = 0; j < piece.gridSize.y; j++)
                {
                    for (int k = 0; k < piece.gridSize.z; k++)
                    {
                        cell.pos = new Vector3Int(i, j, k);
                        Place(pos, rot, cell, rootI, depth + 1, placed);
                    }
                }
            }
            return;
        }

        if (!SubTileDefinition.TryGet(piece.id, out var def)) return;

        var go = def.prefab != null ? Instantiate(def.prefab) : null;
        var tile = go != null ? go.GetComponent<RenderedSubTile>() : null;
        if (tile == null)
        {
            Debug.LogError($"Sub tile {piece.id} has no prefab with a RenderedSubTile");
            if (go != null) Destroy(go);
        }
        else
        {
            tile.subId.Value = id.Value;
            tile.typeId.Value = piece.id;
            tile.effectiveRot.Value = (int)rot;
            tile.localPos.Value = pos;
            tile.localEulers.Value = new Vector3(0, SubTiler.RotToFwdRightAngle(rot).angle, 0);
            tile.ix.Value = new RenderedSubTile.SubIndex { i = rootI, j = placed.Count, k = depth };
            foreach (var data in piece.data ?? new List<SubTileData>())
            {
                if (data == null) continue;
                tile.overrideDatas.Add(JsonUtility.ToJson(data));
                tile.overrideDataTypes.Add(data.GetType().FullName);
            }
            Spawn(go);
            placed.Add((pos, (int)rot, piece.id));
        }

        foreach (var nested in def.nestedTiles ?? new List<SubTiler.TilerPiece>())
        {
            Place(pos, rot, nested, rootI, depth + 1, placed);
        }
    }

    /// <summary>
    /// Builds the water grid and its renderer, and the interior triggers: one box per run of
    /// interior cells along x, under a child of this sub, as PController_PosSync takes a collider
    /// whose grandparent holds a sub for being inside it.
    /// </summary>
    private void BuildGrid(List<(Vector3Int, int, int)> placed, Vector3Int start)
    {
        waterGrid = new WaterGrid(placed, start);
        waterRenderer = new WaterGridRenderer(waterGrid);
        gridBuilt = true;

        interiorRoot = new GameObject("Interior Triggers").transform;
        interiorRoot.SetParent(transform, false);
        interiorRoot.localPosition = -centerOfMass.Value;
        foreach (var c in waterGrid.interior)
        {
            if (waterGrid.interior.Contains(c + Vector3Int.left)) continue;
            var end = c;
            while (waterGrid.interior.Contains(end + Vector3Int.right)) end += Vector3Int.right;
            var go = new GameObject("Interior", typeof(BoxCollider));
            // Ignore Raycast: the triggers are only for overlap.
            go.layer = 2;
            go.transform.SetParent(interiorRoot, false);
            go.transform.localPosition = new Vector3((c.x + end.x) * 0.5f, c.y + 0.5f, c.z);
            var box = go.GetComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(end.x - c.x + 1, 1, 1);
        }
        Register();
    }

    private void Update()
    {
        tiler.pieceRoot.localPosition = -centerOfMass.Value;

        if (!IsServerInitialized && id.Value > 0)
        {
            // A client builds its grid once all the server's tiles have joined the tiler; until
            // then it has an empty one.
            if (!gridBuilt && tileCount.Value > 0 && tiler.allTiles.Count >= tileCount.Value)
            {
                var placed = new List<(Vector3Int, int, int)>();
                foreach (var t in tiler.allTiles) placed.Add((t.localPos.Value, t.effectiveRot.Value, t.typeId.Value));
                BuildGrid(placed, gridStart.Value);
            }
            else if (waterGrid == null)
            {
                waterGrid = new WaterGrid(new List<(Vector3Int, int, int)>(), Vector3Int.zero);
                Register();
            }
            for (int i = 0; gridBuilt && i < segmentWater.Count && i < waterGrid.segments.Count; i++)
            {
                waterGrid.segments[i].water = segmentWater[i];
            }
        }

        waterRenderer?.Update(Time.deltaTime);

        if (IsController && velSync.Value != null)
        {
            velSync.Value.transform.position = physics != null && physics.rb != null ? physics.rb.linearVelocity : Vector3.zero;
        }

        if (waterGrid != null && id.Value > 0 && SubHoleableTextureUpdater.instance != null)
        {
            Holeable.UpdateMaterialProperties(this);
        }
    }

    /// <summary>
    /// The server steps the water with the sea surface taken into grid space, so a surfaced sub
    /// drains through its holes and a submerged one floods; clients get each segment's water.
    /// </summary>
    private void FixedUpdate()
    {
        if (!IsServerInitialized || !gridBuilt || Time.time - lastWaterStep < WATER_STEP) return;
        lastWaterStep = Time.time;
        var p = transform.position;
        var sea = transform.InverseTransformPoint(new Vector3(p.x, SubPhysics.WATER_SURFACE_Y, p.z)).y + centerOfMass.Value.y;
        waterGrid.Simulate(sea);
        for (int i = 0; i < waterGrid.segments.Count; i++)
        {
            if (segmentWater.Count <= i) segmentWater.Add(0);
            if (segmentWater[i] != waterGrid.segments[i].water) segmentWater[i] = waterGrid.segments[i].water;
        }
    }

    /// <summary>
    /// The grid cell holding a world point, and the point's height in grid space.
    /// </summary>
    private Vector3Int CellAt(Vector3 worldPos, out float y)
    {
        var p = transform.InverseTransformPoint(worldPos) + centerOfMass.Value;
        y = p.y;
        return new Vector3Int(Mathf.FloorToInt(p.x + 0.5f), Mathf.FloorToInt(p.y), Mathf.FloorToInt(p.z + 0.5f));
    }

    /// <summary>
    /// The id of the sub whose interior holds the point, or 0.
    /// </summary>
    public static int SubAt(Vector3 worldPos)
    {
        foreach (var sub in idToSub.Values)
        {
            if (sub.waterGrid.interior.Contains(sub.CellAt(worldPos, out _))) return sub.id.Value;
        }
        return 0;
    }

    /// <summary>
    /// Whether the point is in air: inside a sub, above its water (the simulated level with server,
    /// else the rendered one); outside, above the sea surface.
    /// </summary>
    public static bool AnyAirAt(Vector3 worldPos, bool server = false)
    {
        foreach (var sub in idToSub.Values)
        {
            var grid = sub.waterGrid;
            var cell = sub.CellAt(worldPos, out var y);
            if (!grid.interior.Contains(cell)) continue;
            if (server || sub.waterRenderer == null) return y >= grid.Level(grid.tileToSegmentId[cell]);
            var floor = grid.cellToFloorPos[cell];
            return y >= floor.y + sub.waterRenderer.floorToRenderedHeight[floor];
        }
        return worldPos.y > SubPhysics.WATER_SURFACE_Y;
    }
}

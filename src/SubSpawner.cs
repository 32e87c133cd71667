/*
 * Draws a sub layout while editing and spawns it at startup. In the editor it draws the stored
 * pieces every frame with debug lines, recursing through grids and nested tiles and colouring them
 * by the selected and hovered indices. In play mode the controlling client waits createDelay
 * seconds after enabling, instantiates subPrefab once, hands it the pieces, center of mass and
 * flags, and spawns it. Two seconds later it cuts holes into the nearest unholed tiles at
 * initialHoles and then destroys itself.
 */
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using UnityEngine.SceneManagement;


[ExecuteAlways]
public class SubSpawner : NetworkBehaviour
{
    [System.NonSerialized]
    [HideInInspector]
    public HashSet<int> debug_selectedIxs;
    [System.NonSerialized]
    [HideInInspector]
    public int debug_hoveredI;

    public GameObject subPrefab;
    public Vector3Int interiorStart;
    public bool isPlayerSub;
    public string debug_label;

    [HideInInspector]
    public List<SubTiler.TilerPiece> pieces;
    public Vector3 centerOfMass;

    [SerializeReference]
    public List<SubTileData> selectedRowData;

    /// <summary>
    /// Maps a spawner-local point to world space by scaling with lossyScale.x only, rotating, then
    /// translating.
    /// </summary>
    private void DrawLine(Vector3 a, Vector3 b, Color c)
    {
        var scale = transform.lossyScale;
        var origin = transform.position;
        Debug.DrawLine(
            transform.rotation * (a * scale.x) + origin,
            transform.rotation * (b * scale.x) + origin,
            c
        );
    }
    /// <summary>
    /// Draws bars+1 lines each way across the rectangle spanned by center ± fwd ± right, with t
    /// running from -1 to 1. For example, bars 4 gives t = -1, -0.5, 0, 0.5, 1.
    /// </summary>
    private void DebugDrawRect(Vector3 center, Vector3 fwd, Vector3 right, Color c, int bars=10)
    {
        for (int i = 0; i <= bars; i++)
        {
            float t = (float)(i - bars / 2) / (bars / 2);
            DrawLine(center + fwd * t - right, center + fwd * t + right, c);
            DrawLine(center + right * t - fwd, center + right * t + fwd, c);
        }
    }
    /// <summary>
    /// Draws one piece and its children in spawner-local space. rootI is the top-level piece index
    /// and is passed down unchanged, so a whole tree shares one highlight colour.
    /// </summary>
    private void DebugDraw(
        Vector3 parentPos,
        SubTiler.TilerPiece.TilePieceRotation parentRot,
        SubTiler.TilerPiece piece,
        int rootI
    )
    {
        var (parentFwd, parentRight, _) = SubTiler.RotToFwdRightAngle(parentRot);

        // piece.pos is expressed in the parent's rotated axes: x along right, y up, z along
        // forward.
        var pos =
            parentPos +
            piece.pos.x * (Vector3)parentRight +
            piece.pos.y * Vector3.up +
            piece.pos.z * (Vector3)parentFwd;
        var rot = SubTiler.Rotate(parentRot, piece.rot);

        var (fwd, right, angle) = SubTiler.RotToFwdRightAngle(rot);
        var parentFwdV3 = new Vector3(parentFwd.x, parentFwd.y, parentFwd.z);
        var parentRightV3 = new Vector3(parentRight.x, parentRight.y, parentRight.z);
        var fwdV3 = new Vector3(fwd.x, fwd.y, fwd.z);
        var rightV3 = new Vector3(right.x, right.y, right.z);
        var up = Vector3.up;

        var offsetData = piece.Get<OffsetTileData>();
        var offset = offsetData != null ? offsetData.offset : Vector3.zero;
        // Here offset.y moves the point downward, and x and z follow the parent's axes, not the
        // piece's own.
        pos +=
            offset.x * parentRightV3 +
            offset.y * -up +
            offset.z * parentFwdV3;

        // A grid piece expands into gridSize cells. Each cell is drawn as a piece of gridId at its
        // cell index within the grid's frame, and the grid itself draws nothing.
        if (piece.id == ID_GRID)
        {
            var fakePiece = new SubTiler.TilerPiece
            {
                id = piece.gridId,
                pos = Vector3Int.zero,
                rot = SubTiler.TilerPiece.TilePieceRotation.ZPlus,
                editorGroups = null,
            };
            for (int i = 0; i < piece.gridSize.x; i++)
            {
                for (int j = 0; j < piece.gridSize.y; j++)
                {
                    for (int k = 0; k < piece.gridSize.z; k++)
                    {
                        fakePiece.pos = new Vector3Int(i, j, k);
                        DebugDraw(pos, rot, fakePiece, rootI);
                    }
                }
            }
            return;
        }

        // An id with no loaded definition draws nothing, and neither do its nested tiles.
        if (!SubTileDefinition.TryGet(piece.id, out var def))
        {
            return;
        }

        // Selected trees are green and others gray; every tree except the hovered one is dimmed to
        // 70%.
        var col = debug_selectedIxs.Contains(rootI) ? Color.green : Color.gray;
        if (rootI != debug_hoveredI) col *= 0.7f;

        // Each flag cell lies at ft.p in the piece's rotated axes. Floor and wall rectangles reach
        // half a unit each side, and walls are raised half a unit and pushed half a unit toward
        // forward or right.
        foreach (var ft in def.offsetFlags)
        {
            var wp = pos +
                ft.p.x * right +
                ft.p.z * fwd +
                ft.p.y * up;

            if ((ft.flags & WaterGrid.FLAG_FLOOR) != 0)
            {
                DebugDrawRect(wp, fwdV3 * 0.5f, rightV3 * 0.5f, col);
            }
            if ((ft.flags & WaterGrid.FLAG_WALL_F) != 0)
            {
                DebugDrawRect(
                    wp + up * 0.5f + fwdV3 * 0.5f,
                    up * 0.5f,
                    rightV3 * 0.5f,
                    col
                );
            }
            if ((ft.flags & WaterGrid.FLAG_WALL_R) != 0)
            {
                DebugDrawRect(
                    wp + up * 0.5f + rightV3 * 0.5f,
                    up * 0.5f,
                    fwdV3 * 0.5f,
                    col
                );
            }
        }

        // Floor draws a 10-bar grid, FloorSparse a 4-bar one, and Cube its six faces from size and
        // offset in the piece's axes; the other draw types add nothing.
        var debugDrawer = piece.Get<SubTileDebugDrawData>();
        if (
            debugDrawer is not null &&
            debugDrawer.debugDrawType == SubTileDebugDrawData.DebugDrawType.Floor
        )
        {
            DebugDrawRect(
                pos,
                fwdV3 * 0.5f,
                rightV3 * 0.5f,
                col
            );
        }

        if (
            debugDrawer is not null &&
            debugDrawer.debugDrawType == SubTileDebugDrawData.DebugDrawType.FloorSparse
        )
        {
            DebugDrawRect(
                pos,
                fwdV3 * 0.5f,
                rightV3 * 0.5f,
                col,
                4
            );
        }

        if (
            debugDrawer is not null &&
            debugDrawer.debugDrawType == SubTileDebugDrawData.DebugDrawType.Cube
        )
        {
            var cubeOffset = up * debugDrawer.offset.y + rightV3 * debugDrawer.offset.x + fwdV3 * debugDrawer.offset.z;
            var center = pos + cubeOffset;
            var s = debugDrawer.size * 0.5f;
            DebugDrawRect(center + up*s.y, fwdV3 * s.z, rightV3 * s.x, col);
            DebugDrawRect(center - up*s.y, fwdV3 * s.z, rightV3 * s.x, col);
            DebugDrawRect(center + fwdV3*s.z, up * s.y, rightV3 * s.x, col);
            DebugDrawRect(center - fwdV3*s.z, up * s.y, rightV3 * s.x, col);
            DebugDrawRect(center + rightV3*s.x, up * s.y, fwdV3 * s.z, col);
            DebugDrawRect(center - rightV3*s.x, up * s.y, fwdV3 * s.z, col);
        }

        // Nested tiles use this piece's position and rotation as their parent frame.
        foreach (var subPiece in def.nestedTiles)
        {
            DebugDraw(pos, rot, subPiece, rootI);
        }
    }

    public static readonly int ID_GRID = -1;

    public float createDelay;
    private float enableTime = 0;
    private void OnEnable()
    {
        enableTime = Time.time;
    }
    private bool created = false;
    private void Update()
    {
        // In edit mode the registry is loaded on demand, and drawing waits until debug_selectedIxs
        // has been assigned. Pieces are drawn around -centerOfMass, so the center of mass sits at
        // the spawner's origin.
        if (!Application.isPlaying)
        {
            if (SubTileDefinition.idToDefinition.Count == 0)
            {
                SubTileDefinitionLoader.Load();
            }
            if (debug_selectedIxs is null) return;
            for (int i = 0; i < pieces.Count; i++)
            {
                var piece = pieces[i];
                DebugDraw(-centerOfMass, SubTiler.TilerPiece.TilePieceRotation.ZPlus, piece, i);
            }
            return;
        }
        // Spawning happens once, on the controller with a started client, after createDelay
        // seconds have passed since OnEnable.
        if (!IsClientStarted || !IsController) return;
        if (Time.time - enableTime < createDelay) return;
        if (created) return;
        created = true;
        Debug.Log("Spawning sub " + debug_label);
        // The sub is configured and placed before Spawn; the holes are then cut asynchronously.
        var inst = Instantiate(subPrefab);
        var sub = inst.GetComponent<SubBehaviour>();
        sub.interiorStart = interiorStart;
        sub.initialPieces = pieces;
        sub.centerOfMass.Value = centerOfMass;
        sub.isPlayerSub.Value = isPlayerSub;
        sub.debug_label.Value = debug_label;
        inst.transform.position = transform.position;
        inst.transform.rotation = transform.rotation;
        Spawn(inst);
        MakeHoles(sub);
    }

    public List<Transform> initialHoles;

    /// <summary>
    /// Waits two seconds, then for each hole transform picks the nearest tile whose Holeable has no
    /// holes, within 100 units. If no tile qualifies, that transform is skipped.
    /// </summary>
    private async void MakeHoles(SubBehaviour sub)
    {
        await Awaitable.WaitForSecondsAsync(2);
        foreach (var holeTransform in initialHoles)
        {
            float closestDist = 100;
            Holeable closestHoleable = null;
            foreach (var tile in sub.tiler.allTiles)
            {
                var dist = (tile.transform.position - holeTransform.position).magnitude;
                if (!tile.TryGetComponent<Holeable>(out var holeable)) continue;
                if (holeable.holes.Count > 0) continue;
                if (dist >= closestDist) continue;
                closestDist = dist;
                closestHoleable = holeable;
            }
            if (closestHoleable != null)
            {
                var go = Instantiate(Stuff.HolePrefab);
                var hole = go.GetComponent<HoleBehavior>();
                // Floor holes sit at the tile's position; wall holes are pushed half a unit along
                // the tile's forward plus the hole's up.
                var normalOffset = closestHoleable.isFloor ? Vector3.zero : (closestHoleable.transform.forward + hole.transform.up)*0.5f;
                var position = closestHoleable.transform.position + normalOffset;
                // The order is pre-spawn init, Spawn, server init, then linking the hole and the
                // tile both ways.
                hole.InitHoleServerPreSpawn(position, sub, closestHoleable);
                Spawn(go);
                hole.InitHoleServer();
                closestHoleable.AddHole(hole);
                hole.serverHoleables.Add(closestHoleable);
            }
        }
        // The spawner removes itself once every hole transform has been handled.
        Destroy(gameObject);
    }
}

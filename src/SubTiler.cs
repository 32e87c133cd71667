using System;
using System.Collections.Generic;
using UnityEngine;


/// <summary>
/// Holds a sub's tiles: each RenderedSubTile parents itself under pieceRoot and joins allTiles when
/// it initialises. Also the quarter-turn maths of the tile layout.
/// </summary>
public class SubTiler : MonoBehaviour
{
    public Transform pieceRoot;
    public List<RenderedSubTile> allTiles = new();

    /// <summary>
    /// One placed piece: a tile type id at a cell of its parent's frame, or a grid of gridId tiles
    /// when id is SubSpawner.ID_GRID.
    /// </summary>
    [Serializable]
    public class TilerPiece
    {
        /// <summary>
        /// Consecutive clockwise quarter-turns seen from above.
        /// </summary>
        public enum TilePieceRotation
        {
            ZPlus,
            XPlus,
            ZMinus,
            XMinus
        }

        public int id;
        public Vector3Int pos;
        public TilePieceRotation rot;
        public int gridId;
        public Vector3Int gridSize;
        public List<string> editorGroups;
        /// <summary>
        /// Per-piece settings; the tile built from the piece gets them as its override data.
        /// </summary>
        [SerializeReference]
        public List<SubTileData> data;

        public T Get<T>() where T : SubTileData
        {
            if (data == null) return null;
            foreach (var d in data)
            {
                if (d is T ret) return ret;
            }
            return null;
        }
    }

    private void OnEnable()
    {
        if (pieceRoot == null)
        {
            pieceRoot = new GameObject("Piece Root").transform;
            pieceRoot.SetParent(transform, false);
        }
    }

    /// <summary>
    /// The first tile of the given type.
    /// </summary>
    public bool TryGetTile(int typeId, out RenderedSubTile tile)
    {
        foreach (var t in allTiles)
        {
            if (t != null && t.typeId.Value == typeId)
            {
                tile = t;
                return true;
            }
        }
        tile = null;
        return false;
    }

    /// <summary>
    /// Appends every tile of the given type to results.
    /// </summary>
    public void TryGetTiles(int typeId, List<RenderedSubTile> results)
    {
        foreach (var t in allTiles)
        {
            if (t != null && t.typeId.Value == typeId) results.Add(t);
        }
    }

    /// <summary>
    /// The forward and right axes of a rotation and its yaw in degrees; right is forward turned a
    /// quarter clockwise.
    /// </summary>
    public static (Vector3Int fwd, Vector3Int right, float angle) RotToFwdRightAngle(TilerPiece.TilePieceRotation r)
    {
        var fwd = r switch
        {
            TilerPiece.TilePieceRotation.XPlus => Vector3Int.right,
            TilerPiece.TilePieceRotation.ZMinus => Vector3Int.back,
            TilerPiece.TilePieceRotation.XMinus => Vector3Int.left,
            _ => Vector3Int.forward,
        };
        return (fwd, new Vector3Int(fwd.z, 0, -fwd.x), 90f * (int)r);
    }

    /// <summary>
    /// A child's rotation in its parent's frame, composed into the parent's.
    /// </summary>
    public static TilerPiece.TilePieceRotation Rotate(TilerPiece.TilePieceRotation parent, TilerPiece.TilePieceRotation child)
    {
        return (TilerPiece.TilePieceRotation)(((int)parent + (int)child) % 4);
    }
}

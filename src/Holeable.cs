/*
 * Makes a wall or floor tile piece able to take holes. A synced hole list switches the tile's
 * solid colliders off once it holds destroyCutoff holes and back on below that. Materials are
 * instanced once per sub and per shared material into a static cache, so UpdateMaterialProperties
 * can push the sub's hole texture and grid placement to every holeable in that sub. EnsureSegments
 * works out, once, the tile's own cell and the cell across its wall or floor, and maps both to
 * water grid segments.
 */
using FishNet;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

public class Holeable : NetworkBehaviour
{
	private List<Renderer> allRenderers = new();
    public readonly SyncList<HoleBehavior> holes = new();
    private List<Collider> colliders = new();
    public bool isFloor;
    public int debug_holeCount;

    public int destroyCutoff = 2;
	/// <summary>
	/// Lists which tile cell each hole touches.
	/// </summary>
	public static readonly int MAX_HOLES = 16;

    [HideInInspector]
    public SubBehaviour sub;
    [HideInInspector]
    public RenderedSubTile renderedSubTile;

    /// <summary>
    /// Keyed by sub id, then by shared material; all holeables in one sub reuse a single instance
    /// per material.
    /// </summary>
    private static Dictionary<int, Dictionary<Material, Material>> subMaterialCaches = new();
	private Dictionary<Material, Material> matCache;
	private bool lastIsBroken;
    public bool initialized;

	public Vector3Int pos;
	public Vector3Int otherPos;
    /// <summary>
    /// x is the segment of the tile's cell and y the segment across it; it stays null until
    /// EnsureSegments succeeds.
    /// </summary>
    public Vector2Int? holeSegments;
    private void OnEnable()
	{
		renderedSubTile = GetComponent<RenderedSubTile>();
		GetComponentsInChildren(true, this.allRenderers);
		GetComponentsInChildren(true, this.colliders);

		holes.OnChange += (SyncListOperation op, int index, HoleBehavior oldItem, HoleBehavior newItem, bool asServer) =>
		{
			// Ignores changes while the tile has no sub id yet.
			if (renderedSubTile.subId.Value <= 0) return;

			// With destroyCutoff 2, the second hole turns the colliders off and going back to one
			// hole turns them on; lastIsBroken limits the toggling to these changes, and triggers
			// are left alone.
			var destroyed = holes.Count >= destroyCutoff;
			if (destroyed != lastIsBroken)
			{
				lastIsBroken = destroyed;
				foreach(var collider in this.colliders)
				{
					if(collider.isTrigger) continue;
					collider.enabled = !destroyed;
				}
			}
		};

		// Material setup waits until the rendered tile reports that it is initialized.
		renderedSubTile.OnInit += Initialize;
	}

	public void AddHole(HoleBehavior hole)
	{
		// The synced list is written only on the server; other callers get an error and nothing is
		// added.
		if (!IsServerInitialized)
		{
			Debug.LogError("AddHole can only be called on the server.");
			return;
		}

		holes.Add(hole);
	}

	public static void UpdateMaterialProperties(SubBehaviour sub)
	{
		// Get makes a 1x1x1 placeholder if the updater has not built this sub's texture yet.
		var tex = SubHoleableTextureUpdater.Get(sub.id.Value);
        sub.dbg_HoleMap = tex;

        if (!subMaterialCaches.TryGetValue(sub.id.Value, out var mats)) return; 

        foreach (var mat in mats.Values)
		{
			mat.SetTexture("_HoleMap", tex);
			mat.SetMatrix("_SubWorldToLocal", sub.transform.worldToLocalMatrix);
			var minMax = sub.waterGrid.GetMinMax();
			var bll = minMax.Item1;
			// Grid minimum measured from the centre of mass, the same origin HoleBehavior uses for
			// bbl.
			mat.SetVector("_SubBLL", new Vector3(bll.x, bll.y, bll.z) - sub.centerOfMass.Value);
			// Grid extent in cells; the texture itself holds FLOW_RATE texels per cell.
			var diff = minMax.Item2 - minMax.Item1;
			mat.SetVector("_SubHoleTexSize", new Vector3(diff.x, diff.y, diff.z));
		}
	}

	private void Initialize()
	{
		if(sub == null)
		{
			this.sub = GetComponentInParent<SubBehaviour>();

			if (this.sub == null)
				Debug.LogError("Holeable init failure 1");
		}
		// The cache comes from the rendered tile's Sub and is created the first time any holeable
		// of that sub asks.
		if(matCache == null && renderedSubTile.Sub && !subMaterialCaches.TryGetValue(renderedSubTile.Sub.id.Value, out this.matCache))
		{
			matCache = subMaterialCaches[renderedSubTile.Sub.id.Value] = new();
        }

		if (matCache == null)
		{
			Debug.LogError("Holeable init failure 2");
			return;
		}

        // Renderers are switched to the cached instances only once per holeable.
        if (!initialized)
		{
			initialized = true;

			foreach(var r in allRenderers)
			{
			    if (!matCache.TryGetValue(r.sharedMaterial, out var m))
			    {
				    // The first holeable to meet a material in this sub makes the instance that
				    // the others reuse.
				    m = matCache[r.sharedMaterial] = Instantiate(r.sharedMaterial);
                }

			    r.material = m;
			}
		}
	}

    public void EnsureSegments()
    {
		Holeable.EnsureSegments(ref this.holeSegments, ref this.pos, ref this.otherPos, this.renderedSubTile);
    }

    public static void EnsureSegments(ref Vector2Int? segments, ref Vector3Int pos, ref Vector3Int otherPos, RenderedSubTile subTile)
    {
        Holeable.EnsureSegments(ref segments, ref pos, ref otherPos, subTile, Vector3Int.zero);
    }

	public static void EnsureSegments(ref Vector2Int? segments, ref Vector3Int pos, ref Vector3Int otherPos, RenderedSubTile subTile, Vector3Int offset)
	{
		// The result is cached; later calls do nothing.
		if (segments != null)
			return;

		// An unknown tile type or a tile with no offset flags leaves segments null, and callers
		// stop there.
		if (!SubTileDefinition.TryGet(subTile.typeId.Value, out var st) || st.offsetFlags.Count == 0)
			return;

		var r = (SubTiler.TilerPiece.TilePieceRotation)subTile.effectiveRot.Value;
		var (fwd, right, _) = SubTiler.RotToFwdRightAngle(r);

		var center = subTile.localPos.Value + offset;
        var cellOffset = st.offsetFlags[0].p;
        // The first flagged cell offset is rotated into sub cells: x along right, z along forward,
        // y up, so an offset of (1,2,0) gives center plus right plus two up.
        pos = center + cellOffset.x * right + cellOffset.z * fwd + cellOffset.y * Vector3Int.up;

		otherPos = pos; // 1 cell, so doesn't write anything (exterior cell)

		var flags = st.offsetFlags[0].flags;
		if ((flags & WaterGrid.FLAG_FLOOR) != 0)
		{
			// For a floor, the far side is the cell below.
			otherPos = pos + Vector3Int.down;
		}
		else if ((flags & WaterGrid.FLAG_WALL_F) != 0)
        {
			// For a forward wall, the neighbour lies in the direction the piece is rotated to
			// face.
			if (r == SubTiler.TilerPiece.TilePieceRotation.ZPlus) otherPos = pos + Vector3Int.forward;
			if (r == SubTiler.TilerPiece.TilePieceRotation.XPlus) otherPos = pos + Vector3Int.right;
			if (r == SubTiler.TilerPiece.TilePieceRotation.ZMinus) otherPos = pos + Vector3Int.back;
			if (r == SubTiler.TilerPiece.TilePieceRotation.XMinus) otherPos = pos + Vector3Int.left;
		}
		else if ((flags & WaterGrid.FLAG_WALL_R) != 0)
        {
            // For a right wall, the neighbour is that facing direction turned a quarter turn
            // clockwise seen from above, so ZPlus gives right and XPlus gives back.
            if (r == SubTiler.TilerPiece.TilePieceRotation.ZPlus) otherPos = pos + Vector3Int.right;
            if (r == SubTiler.TilerPiece.TilePieceRotation.XPlus) otherPos = pos + Vector3Int.back;
            if (r == SubTiler.TilerPiece.TilePieceRotation.ZMinus) otherPos = pos + Vector3Int.left;
            if (r == SubTiler.TilerPiece.TilePieceRotation.XMinus) otherPos = pos + Vector3Int.forward;
        }
		else
		{
			// With no matching flag, otherPos stays equal to pos and both segments stay exterior.
			Debug.LogError("Hole in tile with no wall/floor?");
		}

        var segment = WaterGrid.SEGMENT_EXTERIOR;
		var otherSegment = WaterGrid.SEGMENT_EXTERIOR;
		var tileToSegmentId = subTile.Sub.waterGrid.tileToSegmentId;
		if (otherPos != pos)
		{
			// Cells missing from the grid's segment map count as exterior.
			if (!tileToSegmentId.TryGetValue(pos, out segment)) segment = WaterGrid.SEGMENT_EXTERIOR;
            if (!tileToSegmentId.TryGetValue(otherPos, out otherSegment)) otherSegment = WaterGrid.SEGMENT_EXTERIOR;
		}

		segments = new(segment, otherSegment);
	}
}

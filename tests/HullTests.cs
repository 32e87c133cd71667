/*
 * Checks how the player sub takes on and sheds water: holes on hull tiles, the segments each hole
 * joins, the flow each hole adds, pumps and their failures, and leak sprays. The constructor hosts
 * a game and keeps the player sub and its water grid; helpers find a tile by type and local
 * position, its Holeable and a floor cell's segment id. Tests make holes the way the server does,
 * then run frames or call Simulate directly and compare segment water.
 */
using System.Linq;
using FishNet;
using Host;
using UnityEngine;
using Xunit;

public class HullTests
{
    readonly SubBehaviour sub;
    readonly WaterGrid grid;

    public HullTests()
    {
        Game.Start();
        Play.Run("frames 2");
        Play.Click("Host");
        Play.Run("frames 10");
        sub = SubBehaviour.idToSub.Values.Single(s => s.isPlayerSub.Value);
        grid = sub.waterGrid;
    }

    RenderedSubTile Tile(int type, int x, int y, int z) => sub.tiler.allTiles.First(t => t.typeId.Value == type && t.localPos.Value == new Vector3Int(x, y, z));
    Holeable Hull(int type, int x, int y, int z) => Tile(type, x, y, z).GetComponent<Holeable>();
    /// <summary>
    /// Looked up at y = 0, so Segment(x, z) names the room over that floor cell.
    /// </summary>
    int Segment(int x, int z) => grid.tileToSegmentId[new Vector3Int(x, 0, z)];

    /// <summary>A hole as the server makes one (SubSpawner.MakeHoles, the leech, a shell).</summary>
    HoleBehavior Hole(Holeable h)
    {
        // Pre-spawn setup comes before the network spawn and server setup after it; then the hole
        // and its Holeable register each other.
        var hole = Object.Instantiate(Stuff.HolePrefab).GetComponent<HoleBehavior>();
        hole.InitHoleServerPreSpawn(h.transform.position, sub, h);
        InstanceFinder.ServerManager.Spawn(hole.gameObject);
        hole.InitHoleServer();
        h.AddHole(hole);
        hole.serverHoleables.Add(h);
        return hole;
    }

    [Fact]
    public void Breach_a_marked_hole_floods_its_room_and_the_leak_sprays_in_from_the_sea()
    {
        var marker = new GameObject("Hole Marker").transform;
        marker.position = Tile(StarterSub.Floor, 1, 0, 1).transform.position;
        Object.FindObjectsOfType<SubSpawner>().Single(s => s.isPlayerSub).initialHoles.Add(marker);
        // After 300 frames the marked cell's room must hold 16 to 40 water while the room at (4,
        // 1) stays dry.
        Play.Run("frames 300");
        var hole = Object.FindObjectsOfType<HoleBehavior>().Single(h => h.subId.Value == sub.id.Value);
        Assert.Same(Hull(StarterSub.Floor, 1, 0, 1), hole.nearestHoleable.Value);
        Assert.InRange(grid.segments[Segment(1, 1)].water, 16, 40);
        Assert.Equal(0, grid.segments[Segment(4, 1)].water);
        var leak = hole.GetComponentInChildren<LeakyWaterEmitterBehavior>();
        // The sea is the second segment of a floor hole's pair, so only system B sprays; in the
        // door test, water on the first side starts A.
        Assert.True(leak.twoLayerParticleSystemB.emitting);
        Assert.False(leak.twoLayerParticleSystemA.emitting);
        var map = (Texture3D)Tile(StarterSub.Wall, 5, 0, 2).GetComponentInChildren<Renderer>().material.GetTexture("_HoleMap");
        Assert.Contains((byte)127, map.GetPixelData<byte>(0));
        Assert.Empty(Debug.Errors);
    }

    [Fact]
    public void Pumps_a_failed_pump_lets_its_room_flood_and_once_repaired_pumps_it_dry()
    {
        var pump = Tile(StarterSub.Pump, 4, 0, 3);
        Hole(Hull(StarterSub.Floor, 4, 0, 1));
        Play.Run("frames 180");
        var room = grid.segments[Segment(4, 1)];
        Assert.Equal(0, room.water);
        // Both failure flags must show every failure object and let 48 to 96 water in over 180
        // frames; repairing both empties the room again.
        pump.activeMechFailures[0] = pump.activeMechFailures[1] = true;
        Play.Run("frames 180");
        Assert.True(pump.mechFailures.All(f => f.activeSelf));
        Assert.InRange(room.water, 48, 96);
        pump.RepairFailure(0);
        pump.RepairFailure(1);
        Play.Run("frames 180");
        Assert.Equal(0, room.water);
        Assert.DoesNotContain(pump.mechFailures, f => f.activeSelf);
    }

    [Fact]
    public void A_hull_tile_opens_at_destroyCutoff_holes_and_closes_when_repaired_below_it()
    {
        var floor = Hull(StarterSub.Floor, 1, 0, 1);
        var solid = floor.GetComponentInChildren<BoxCollider>();
        // One hole keeps the solid collider on and a second turns it off; fully repairing one
        // restores it and leaves one hole listed.
        var first = Hole(floor);
        Assert.True(solid.enabled);
        Hole(floor);
        Assert.False(solid.enabled);
        first.TickRepair(1);
        Assert.True(solid.enabled);
        Assert.Single(floor.holes);
    }

    [Fact]
    public void A_hole_joins_the_segments_on_either_side_of_its_tiles_face()
    {
        Vector2Int? Segments(Holeable h)
        {
            h.EnsureSegments();
            return h.holeSegments;
        }
        int a = Segment(0, 0), b = Segment(4, 0), sea = WaterGrid.SEGMENT_EXTERIOR;
        // The order follows the face: the floor at y = 0 gives (room, sea), the tile at y = 1
        // gives (sea, room), the door (a, b).
        Assert.Equal(new Vector2Int(a, sea), Segments(Hull(StarterSub.Floor, 1, 0, 1)));
        Assert.Equal(new Vector2Int(sea, a), Segments(Hull(StarterSub.Floor, 0, 1, 0)));
        Assert.Equal(new Vector2Int(b, sea), Segments(Hull(StarterSub.Wall, 5, 0, 2)));
        Assert.Equal(new Vector2Int(a, b), Segments(Hull(StarterSub.Door, 2, 0, 1)));
    }

    [Fact]
    public void Holes_add_their_flow_and_a_repair_takes_back_exactly_its_own()
    {
        var room = grid.segments[Segment(1, 1)];
        int Step()
        {
            var before = room.water;
            // The argument acts as the sea's surface; at 100 it is far above the rooms, so each
            // step adds each open hole's flow.
            grid.Simulate(100);
            return room.water - before;
        }
        var h1 = Hole(Hull(StarterSub.Floor, 0, 0, 1));
        var h2 = Hole(Hull(StarterSub.Floor, 1, 0, 1));
        Assert.Equal(2 * HoleBehavior.FLOW_RATE, Step());
        // Half a repair leaves the flow unchanged; the second half closes h1 and removes exactly
        // one FLOW_RATE.
        h1.TickRepair(0.5f);
        Assert.Equal(2 * HoleBehavior.FLOW_RATE, Step());
        h1.TickRepair(0.5f);
        Assert.Equal(HoleBehavior.FLOW_RATE, Step());
        h2.TickRepair(1);
        Assert.Equal(0, Step());
    }

    [Fact]
    public void Water_runs_to_the_lower_surface_until_levels_meet_and_the_sea_fills_or_drains_to_its_own()
    {
        var g = new WaterGrid(sub.tiler.allTiles.Select(t => (t.localPos.Value, t.effectiveRot.Value, t.typeId.Value)).ToList(), sub.interiorStart);
        // b = 1 - a takes the other room, assuming ids 0 and 1 are the rooms; the third segment
        // must stay at 0.
        int a = g.tileToSegmentId[sub.interiorStart], b = 1 - a;
        g.segments[a].water = 160;
        g.AdjustHole(a, b, 8);
        // With the sea at -1, below both rooms, 160 water through the hole settles at 80 and 80.
        for (int i = 0; i < 20; i++) g.Simulate(-1);
        Assert.Equal(new[] { 80, 80, 0 }, g.segments.Select(s => s.water));
        g.AdjustHole(b, WaterGrid.SEGMENT_EXTERIOR, 8);
        // Opening b to a sea at 0.5 levels both rooms at 0.5; back at -1, b drains fully and a,
        // draining only through b, keeps under one unit.
        for (int i = 0; i < 40; i++) g.Simulate(0.5f);
        Assert.Equal(0.5f, g.Level(a), 1);
        Assert.Equal(0.5f, g.Level(b));
        for (int i = 0; i < 40; i++) g.Simulate(-1);
        Assert.Equal(0, g.segments[b].water);
        Assert.InRange(g.segments[a].water, 0, 1);
    }

    [Fact]
    public void A_leak_between_rooms_sprays_from_the_wetter_one_and_not_while_both_are_dry()
    {
        var leak = Hole(Hull(StarterSub.Door, 2, 0, 1)).GetComponentInChildren<LeakyWaterEmitterBehavior>();
        Play.Run("frames 2");
        Assert.False(leak.twoLayerParticleSystemA.emitting || leak.twoLayerParticleSystemB.emitting);
        // Both dry, nothing sprays; 120 water in room (0, 0), the door's first segment, starts
        // system A only.
        grid.segments[Segment(0, 0)].water = 120;
        Play.Run("frames 30");
        Assert.True(leak.twoLayerParticleSystemA.emitting);
        Assert.False(leak.twoLayerParticleSystemB.emitting);
    }
}

/*
 * Covers hosting, building the starter sub, the player list, and joining through friends and
 * invites. Each test starts the game on the main menu; the helper then clicks Host and returns the
 * single player sub once it exists. One test hooks scene loading to change tile definitions and
 * spawner pieces before the sub is built, and unhooks afterwards. The join tests check the
 * transport's client address, the messages shown, and the active scene.
 */
using System.Linq;
using FishNet;
using Host;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static SubTiler.TilerPiece;

public class SessionTests
{
    public SessionTests() { Game.Start(); Play.Run("frames 2"); }

    static SubBehaviour HostAndSpawnSub()
    {
        Play.Click("Host");
        Play.Run("frames 10");
        return SubBehaviour.idToSub.Values.Single(s => s.isPlayerSub.Value);
    }

    [Fact]
    public void Hosting_loads_the_definitions_and_builds_the_starter_sub()
    {
        var sub = HostAndSpawnSub();
        // Each definition comes from one file, so the counts must match the folders' file counts.
        int Files(string folder) => System.IO.Directory.GetFiles(System.IO.Path.Combine(Resources.root, folder)).Length;
        Assert.Equal(Files("ItemDefinitions"), ItemDefinition.definitions.Count);
        Assert.Equal(Files("SubTileDefinitions"), SubTileDefinition.idToDefinition.Count);
        Assert.Equal(Files("EntityDefinitions"), EntityDefinition.definitions.Count);
        Assert.True(sub.id.Value > 0);
        // A grid piece adds x·y·z tiles and any other piece adds 1: a 5×1×5 floor grid adds 25.
        Assert.Equal(StarterSub.Pieces().Sum(p => p.id == SubSpawner.ID_GRID ? p.gridSize.x * p.gridSize.y * p.gridSize.z : 1), sub.tiler.allTiles.Count);
        Assert.Equal(25, sub.waterGrid.interior.Count);
        Assert.Equal(3, sub.waterGrid.segments.Count);
        // A point inside the sub, from local (1, 0.5, 1) shifted by the centre of mass, maps to
        // the sub's id; a point 40 away maps to 0.
        Assert.Equal(sub.id.Value, SubBehaviour.SubAt(sub.transform.TransformPoint(new Vector3(1, 0.5f, 1) - sub.centerOfMass.Value)));
        Assert.Equal(0, SubBehaviour.SubAt(sub.transform.position + new Vector3(0, 0, 40)));
        Assert.Empty(Debug.Errors);
    }

    [Fact]
    public void Spawner_places_rotated_grids_and_single_pieces_in_their_parent_frame()
    {
        var sub = HostAndSpawnSub();
        RenderedSubTile[] Tiles(int type) => sub.tiler.allTiles.Where(t => t.typeId.Value == type).ToArray();
        var walls = Tiles(StarterSub.Wall);
        // The back wall's grid runs along ZMinus's right (-x) from x = 5.
        var back = walls.Where(t => t.effectiveRot.Value == (int)TilePieceRotation.ZMinus).Select(t => t.localPos.Value.x).OrderBy(x => x);
        Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, back);
        // XPlus's right is -z: the right wall runs from z = 3 down to 0.
        var right = walls.Where(t => t.effectiveRot.Value == (int)TilePieceRotation.XPlus && t.localPos.Value.x == 5).Select(t => t.localPos.Value.z).OrderBy(z => z);
        Assert.Equal(new[] { 0, 1, 2, 3 }, right);
        var door = Tiles(StarterSub.Door).Single();
        Assert.Equal(new Vector3Int(2, 0, 1), door.localPos.Value);
        // The door is turned 90° about y.
        Assert.Equal(90f, door.localEulers.Value.y, 3);
        Assert.Equal(25, Tiles(StarterSub.Floor).Count(t => t.localPos.Value.y == 1));
    }

    [Fact]
    public void Nested_tiles_follow_their_parent_and_offsets_apply_to_the_tile()
    {
        // Hooked before hosting, so Nest edits the definitions and pieces when the game scene
        // loads, before the sub is built; the static event is unhooked in finally so that other
        // tests are not affected.
        SceneManager.sceneLoaded += Nest;
        try
        {
            var sub = HostAndSpawnSub();
            var nested = sub.tiler.allTiles.Where(t => t.typeId.Value == 54).Select(t => (t.localPos.Value, t.effectiveRot.Value)).ToArray();
            // Nested at (1,0,0) in a parent at (4,0,2) turned XPlus: right is -z, forward +x, turned twice more.
            Assert.Contains((new Vector3Int(4, 0, 1), (int)TilePieceRotation.ZMinus), nested);
            var shifted = sub.tiler.allTiles.Single(t => t.typeId.Value == 49);
            // The offset moves the tile, here up by 0.25, not its cell.
            Assert.Equal(new Vector3(4, 0.25f, 0), shifted.transform.localPosition);
        }
        finally { SceneManager.sceneLoaded -= Nest; }

        static void Nest(Scene s, LoadSceneMode m)
        {
            // Station definition 6 gets tile 54 nested at (1, 0, 0), turned XPlus.
            SubTileDefinition.TryGet(6, out var station);
            station.nestedTiles = new() { new SubTiler.TilerPiece { id = 54, pos = new Vector3Int(1, 0, 0), rot = TilePieceRotation.XPlus, data = new() } };
            var spawner = Object.FindObjectOfType<SubSpawner>();
            spawner.pieces.Add(new SubTiler.TilerPiece { id = 6, pos = new Vector3Int(4, 0, 2), rot = TilePieceRotation.XPlus, data = new() });
            spawner.pieces.Find(p => p.id == 49).data.Add(new OffsetTileData { offset = new Vector3(0, 0.25f, 0) });
        }
    }

    [Fact]
    public void Player_list_follows_connects_and_disconnects()
    {
        HostAndSpawnSub();
        var infos = SessionInfo.instance.playerInfos;
        Assert.Equal(SteamFriends.GetPersonaName(), Assert.Single(infos).displayName);
        Assert.True(SessionInfo.Me.isHost);
        // A second peer joins and is listed after the host.
        Play.Run("peer Bob", "frames 1");
        Assert.Equal(new[] { SteamFriends.GetPersonaName(), "Bob" }, infos.Select(i => i.displayName));
        var bob = infos[1];
        Assert.True(SessionInfo.TryGetName(bob.clientId, out var name) && name == "Bob");
        // Kicking the peer removes it both from the list and from the lookups by client id.
        SessionInfo.instance.Kick(bob.conn);
        Play.Run("frames 1");
        Assert.Single(infos);
        Assert.False(SessionInfo.TryGetPlayerInfo(bob.clientId, out _));
    }

    [Fact]
    public void Joining_an_outside_address_fails_with_a_message_that_OK_clears_and_hosting_after_it_joins_its_own_server()
    {
        // A friend whose address cannot be reached, so the join fails within 60 frames.
        Play.Run("steam-friend Alice 480 someaddress");
        Play.Click("Join");
        Play.Click("Alice");
        Assert.Equal("someaddress", InstanceFinder.TransportManager.Transport.GetClientAddress());
        Assert.NotNull(Play.Find("Connecting..."));
        Play.Run("frames 60");
        Assert.False(InstanceFinder.IsClientStarted);
        Assert.NotNull(Play.Find("Failed to connect."));
        Assert.NotNull(Play.Find("OK"));
        Play.Click("OK");
        Play.Run("frames 20");
        Assert.Null(Play.Find("Failed to connect."));
        Assert.Null(Play.Find("OK"));
        Play.Click("Back");
        // After the failure is cleared, hosting still starts both the server and the client, and
        // starts printing the host's body.
        HostAndSpawnSub();
        Play.Run("frames 60");
        Assert.True(InstanceFinder.IsServerStarted && InstanceFinder.IsClientStarted);
        Assert.Equal("Game", SceneManager.GetActiveScene().name);
        Assert.True(PlayerSpawner.instance.printRunning.Value);
    }

    [Fact]
    public void An_invite_in_the_main_menu_tries_the_invited_address()
    {
        // An invite received in the main menu is tried at once; 65 frames let it fail.
        Play.Run("steam-invite some-addr", "frames 65");
        Assert.Equal("some-addr", InstanceFinder.TransportManager.Transport.GetClientAddress());
        Assert.NotNull(Play.Find("Failed to connect."));
    }

    [Fact]
    public void Rich_presence_is_the_hosts_id_while_hosting_and_an_invite_leaves_for_the_invited_address()
    {
        HostAndSpawnSub();
        // While hosting, the connect key of the rich presence holds the local user's id.
        Assert.Equal(SteamStandIn.localUser.ToString(), SteamFriends.GetRichPresence("connect"));
        // An invite leaves the hosted session: the server stops, the main menu loads and the
        // presence is cleared, with no errors or warnings.
        Play.Run("steam-invite someaddress", "frames 65");
        Assert.False(InstanceFinder.IsServerStarted);
        Assert.Equal("someaddress", InstanceFinder.TransportManager.Transport.GetClientAddress());
        Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
        Assert.Equal("", SteamFriends.GetRichPresence("connect"));
        Assert.Empty(Debug.Errors);
        Assert.Empty(Debug.Warnings);
    }

    [Fact]
    public void An_invite_to_the_session_already_joined_is_ignored()
    {
        var self = SteamStandIn.localUser.ToString();
        // A friend listed with the local user's own id; joining it before hosting fails, and OK
        // and Back return to the menu.
        Play.Run($"steam-friend Me 480 {self}");
        Play.Click("Join");
        Play.Click("Me");
        Play.Run("frames 60");
        Play.Click("OK");
        Play.Click("Back");
        HostAndSpawnSub();
        // An invite to the session being hosted changes nothing.
        Play.Run($"steam-invite {self}", "frames 5");
        Assert.True(InstanceFinder.IsServerStarted && InstanceFinder.IsClientStarted);
        Assert.Equal("Game", SceneManager.GetActiveScene().name);
    }
}

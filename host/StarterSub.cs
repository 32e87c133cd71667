/*
 * Describes the starter sub as a list of tile pieces and places a networked SubSpawner that
 * carries that list. Piece makes one tile at a cell, with a rotation and an empty data list. Grid
 * turns a block of one repeated tile into a single piece whose id is SubSpawner.ID_GRID. Spawner
 * builds the GameObject, adds the SubSpawner and fills its fields, taking a fresh list from Pieces
 * each time.
 */
using System.Collections.Generic;
using UnityEngine;
using static SubTiler.TilerPiece;

namespace Host
{
    /// <summary>The starter sub as its SubSpawner lays it out: a hull of 6 x 4 cells split by a wall with a door into
    /// two rooms of 3 x 4, with the stations the tile ids name; the pump keeps the right room dry. Off the right room's
    /// bow wall, through a wide door, the one-cell airlock opens to the sea through its garage door.</summary>
    public static class StarterSub
    {
        /// <summary>
        /// Every piece gets its own empty data list, and the rotation defaults to ZPlus.
        /// </summary>
        static SubTiler.TilerPiece Piece(int id, int x, int y, int z, TilePieceRotation rot = TilePieceRotation.ZPlus)
            => new SubTiler.TilerPiece { id = id, pos = new Vector3Int(x, y, z), rot = rot, data = new List<SubTileData>() };

        /// <summary>
        /// A grid piece carries SubSpawner.ID_GRID as its id, the tile to repeat in gridId and the
        /// block's extent in cells in gridSize. For example, Grid(Floor, (0,0,0), (6,1,4)) is one
        /// piece covering the 6 x 4 floor.
        /// </summary>
        static SubTiler.TilerPiece Grid(int id, Vector3Int pos, Vector3Int size, TilePieceRotation rot = TilePieceRotation.ZPlus)
        {
            var p = Piece(SubSpawner.ID_GRID, pos.x, pos.y, pos.z, rot);
            p.gridId = id;
            p.gridSize = size;
            return p;
        }

        /// <summary>
        /// Tile ids for the hull parts placed by number in this file; the stations use ids taken
        /// from their own classes, such as Driving.StationTile.
        /// </summary>
        public const int Floor = 1, Wall = 2, Door = 3, WideDoor = 4, GarageDoor = 5, Pump = 40;

        /// <summary>
        /// Each call returns a new list of new pieces, so two spawners never share a list or a
        /// piece's data list.
        /// </summary>
        public static List<SubTiler.TilerPiece> Pieces() => new List<SubTiler.TilerPiece>
        {
            Grid(Floor, new Vector3Int(0, 0, 0), new Vector3Int(6, 1, 4)),
            Grid(Floor, new Vector3Int(0, 1, 0), new Vector3Int(6, 1, 4)),
            Grid(Wall, new Vector3Int(0, 0, 3), new Vector3Int(4, 1, 1)),
            Piece(WideDoor, 4, 0, 3),
            Piece(Wall, 5, 0, 3),
            Piece(Floor, 4, 0, 4),
            Piece(Floor, 4, 1, 4),
            Piece(Wall, 4, 0, 4, TilePieceRotation.XPlus),
            Piece(Wall, 4, 0, 4, TilePieceRotation.XMinus),
            Piece(GarageDoor, 4, 0, 4),
            Grid(Wall, new Vector3Int(5, 0, 0), new Vector3Int(6, 1, 1), TilePieceRotation.ZMinus),
            Grid(Wall, new Vector3Int(5, 0, 3), new Vector3Int(4, 1, 1), TilePieceRotation.XPlus),
            Grid(Wall, new Vector3Int(0, 0, 0), new Vector3Int(4, 1, 1), TilePieceRotation.XMinus),
            Piece(Wall, 2, 0, 3, TilePieceRotation.XPlus),
            Piece(Wall, 2, 0, 2, TilePieceRotation.XPlus),
            Piece(Door, 2, 0, 1, TilePieceRotation.XPlus),
            Piece(Wall, 2, 0, 0, TilePieceRotation.XPlus),
            Piece(Driving.StationTile, 0, 0, 2).Room(1),
            Piece(Driving.EngineTile, 0, 0, 0).Room(1),
            Piece(Driving.PeriscopeTile, 1, 0, 0),
            Piece(Weapons.AmmoContainer, 1, 0, 3),
            Piece(Printing.Microwave, 4, 0, 0),
            Piece(Power.Cabinet, 5, 0, 3),
            Piece(Power.Cabinet, 2, 0, 3).Room(1, "Bridge"),
            Piece(Power.Reactor, 5, 0, 0),
            Piece(Power.Charger, 3, 0, 0).Room(2),
            Piece(Power.Screen, 0, 0, 3),
            Piece(Power.Light, 1, 0, 1).Room(1),
            Piece(Power.Light, 1, 0, 2).Room(1),
            Piece(Power.Light, 4, 0, 1).Room(2),
            Piece(Power.Light, 4, 0, 2).Room(2).Broken(),
            Piece(Pump, 4, 0, 3),
            Piece(Interaction.LightSwitch, 3, 0, 3, TilePieceRotation.XMinus),
            Piece(Interaction.Chair, 2, 0, 2, TilePieceRotation.XMinus),
            Piece(Interaction.Tutorial, 0, 0, 1, TilePieceRotation.XMinus),
            Piece(Computers.Computer, 1, 0, 2, TilePieceRotation.XPlus),
            Inventory.Piece(Inventory.CrateTile, 3, 1, new Item { id = 7, count = 1 }),
            Inventory.Piece(Inventory.CrateTile, 3, 3, new Item { id = 9, count = 1, durability = 1 }),
            Inventory.Piece(Inventory.CrateTile, 5, 1, new Item { id = 4, count = 1 }),
            Inventory.Piece(Inventory.TrashcanTile, 5, 2),
            Inventory.Piece(Inventory.ScrapBoxTile, 4, 1),
            Piece(Weapons.GunnerSeat, 1, 0, 1).Room(1),
            Piece(Weapons.HardpointGun, 1, 2, 1),
            Piece(Weapons.HardpointGun, 1, -1, 1).Flipped(1),
            Piece(Printing.CompanyPrinter, 3, 0, 2),
            Piece(Printing.Grinder, 2, 0, 0, TilePieceRotation.ZMinus),
            Piece(Printing.DroneBay, 0, 0, 3),
        };

        public static void Spawner(Vector3 position)
        {
            // The NetworkObject is added when the GameObject is created, before the SubSpawner.
            var go = Scenes.Go("Sub Spawner", null, typeof(FishNet.Object.NetworkObject));
            go.transform.position = position;
            var spawner = go.AddComponent<SubSpawner>();
            spawner.subPrefab = Assets.Find<GameObject>("Sub");
            spawner.pieces = Pieces();
            // The cell (1, 0, 1) lies in the left room, which covers x 0 to 2 up to the dividing
            // wall at x 2.
            spawner.interiorStart = new Vector3Int(1, 0, 1);
            // The centre of mass is halfway across the six cells in x (0 to 5 gives 2.5), across
            // the four in z (0 to 3 gives 1.5), and at 0.5 in height.
            spawner.centerOfMass = new Vector3(2.5f, 0.5f, 1.5f);
            spawner.isPlayerSub = true;
            spawner.debug_label = "Starter Sub";
            // The sub starts with an empty list of holes.
            spawner.initialHoles = new List<Transform>();
        }
    }
}

/*
 * Builds the power tiles as prefabs: reactor, electrical cabinet, charger, screen and ceiling
 * light. Each tile's items live in a ContainerSpawner whose diegetic slots are clickable parts
 * holding an item renderer. Behaviours receive their parts, materials, clips and audio sources as
 * fields. The cabinet is an existing asset that gets filled in, while the others are created here.
 * Room and Broken extend a starter-sub piece by appending tile data, and they return the piece so
 * that calls chain.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static ElectricalCabinetBehavior;
using static Host.Prefabs;

namespace Host
{
    /// <summary>Power: the reactor (tile 41) with six cells in two rows, its indicators and heat bars; the electrical
    /// cabinet (tile 48) with its door, four sockets, four plugs with cords and charge bars, status bulbs and room label;
    /// the battery charger (42), the power screen (43) and the ceiling light (44) with its box light and a sparking mech
    /// failure. A tile's cell spans y 0..1 and x, z ±0.5; wall-mounted parts back onto +z and face -z. Art is blank.</summary>
    public static class Power
    {
        /// <summary>
        /// Tile ids; Cabinet is 48, not the next in sequence.
        /// </summary>
        public const int Reactor = 41, Charger = 42, Screen = 43, Light = 44, Cabinet = 48;

        /// <summary>A piece's electrical room: its cabinet (with a name) or a device in it.</summary>
        public static SubTiler.TilerPiece Room(this SubTiler.TilerPiece p, int roomId, string cabinetName = null)
        {
            // With a cabinet name, the piece becomes the room's cabinet; without one, it is only
            // assigned to the room. Appending needs p.data to be a list, which Inventory.Piece
            // always creates.
            p.data.Add(cabinetName != null ? new ElectricalCabinetTileData { roomId = roomId, roomName = cabinetName } : new ElectricalRoomAssignmentTileData { roomId = roomId });
            // Returning the piece lets calls chain, as in Inventory.Piece(Power.Light, 2,
            // 0).Room(1).Broken().
            return p;
        }

        public static SubTiler.TilerPiece Broken(this SubTiler.TilerPiece p)
        {
            // A single failure entry, set to true.
            p.data.Add(new MechFailureTileData { initialFailures = new List<bool> { true } });
            return p;
        }

        static ContainerSpawner Container(GameObject tile, string name, int slots, params int[] ids)
        {
            var c = tile.AddComponent<ContainerSpawner>();
            // One restriction listing the allowed item type ids, with its index left at the
            // default.
            c.data = new ContainerData { slotCount = slots, slotRestrictions = new[] { new ItemSlotRestriction { allowedTypeIds = ids } } };
            (c.debugName, c.itemFromRST) = (name, true);
            tile.AddComponent<DiegeticContainer>().slots = new List<Diegetic_InteractableSlot>();
            return c;
        }

        /// <summary>A slot of the tile's container: a trigger to click and the item shown in it.</summary>
        static GameObject Slot(GameObject parent, string name, Vector3 pos, int index)
        {
            var go = Part(parent, name, pos);
            // A 0.15 cube box that gives the slot something to click.
            Box(go, Vector3.one * 0.15f);
            go.AddComponent<Diegetic_InteractableSlot>().index = index;
            // The item renderer shares the slot's index.
            Part(go, "Item", Vector3.zero).AddComponent<Diegetic_ItemRenderer>().index = index;
            return go;
        }

        static TMPro.TMP_Text Text(GameObject parent, string name, Vector3 pos, Vector2 size)
        {
            var canvas = Scenes.Canvas(name, parent.transform);
            canvas.renderMode = RenderMode.WorldSpace;
            var rt = (RectTransform)canvas.transform;
            (rt.localPosition, rt.sizeDelta, rt.localScale) = (pos, size, Vector3.one * 0.001f);
            return Scenes.Text("Text", rt, "");
        }

        public static void BuildPrefabs()
        {
            BuildReactor();
            BuildCabinet(Assets.Find<GameObject>("Tile Electrical Cabinet"));
            var charger = Tile("Battery Charger");
            Model(charger, "Model", new Vector3(0, 0.25f, 0));
            Container(charger, "Battery Charger", 2, 11);
            // Two slots, at x -0.1 and 0.1, 0.55 up.
            for (int i = 0; i < 2; i++) Slot(charger, "Slot " + i, new Vector3(0.2f * i - 0.1f, 0.55f, 0), i);
            charger.AddComponent<PoweredTileBehavior>();
            charger.AddComponent<BatteryChargerBehavior>();
            var screen = Tile("Power Screen");
            // The frame sits 0.47 toward the back wall, and the text at 0.45 just in front of it,
            // facing -z.
            Model(screen, "Frame", new Vector3(0, 0.6f, 0.47f));
            screen.AddComponent<PowerScreenBehavior>().body = Text(screen, "Screen", new Vector3(0, 0.6f, 0.45f), new Vector2(500, 300));
            BuildLight();
        }

        /// <summary>Six cells 0.25 apart in two rows on the reactor's top, each a neighbour of the cells beside it;
        /// the heat bars on its front.</summary>
        static void BuildReactor()
        {
            var tile = Tile("Reactor");
            Model(tile, "Model", new Vector3(0, 0.25f, 0));
            var c = Container(tile, "Reactor", 6, 34, 35);
            var r = tile.AddComponent<ReactorBehavior>();
            tile.AddComponent<ReactorSimple>();
            var bar = Prefabs.New("Reactor Heat Bar");
            bar.AddComponent<MeshRenderer>();
            var indicator = Prefabs.New("Reactor Indicator");
            Model(indicator, "Model", Vector3.zero);
            (r.heatBarPrefab, r.neighborIndicatorPrefab) = (bar, indicator);
            (r.indicatorMatNeighbor, r.indicatorMatControl, r.heatBarsMat, r.heatBarsMatFrozen) = (Mat("Indicator Neighbor"), Mat("Indicator Control"), Mat("Heat"), Mat("Heat Frozen"));
            // The heat bars sit on the front face, toward -z.
            r.heatBarSpot = Part(tile, "Heat Bars", new Vector3(0, 0.3f, -0.31f)).transform;
            (r.clipInteract, r.clipTake, r.clipPlace) = (Clip("Reactor Interact", 0.2f), Clip("Reactor Take", 0.5f), Clip("Reactor Place", 0.5f));
            r.audioSourceActions = Audio(tile, Clip("Reactor Interact", 0.2f));
            r.audioSourceBuzz = Audio(Part(tile, "Buzz", Vector3.zero), Clip("Reactor Buzz", 4), true);
            // The buzz starts silent.
            r.audioSourceBuzz.volume = 0;
            var core = Part(tile, "Core", new Vector3(0, 0.5f, 0));
            r.cells = new List<ReactorCell>();
            for (int i = 0; i < 6; i++)
            {
                // X is the column (0 to 2) and z the row (0 or 1). For example, cell 4 is column
                // 1, row 1.
                int x = i % 3, z = i / 3;
                // Columns at x -0.25, 0 and 0.25; row 0 at z 0.125, row 1 at -0.125.
                var cell = Slot(core, "Cell " + i, new Vector3(0.25f * (x - 1), 0, 0.125f - 0.25f * z), i);
                cell.transform.localRotation = Quaternion.Euler(-90, 0, 0);
                var rc = cell.AddComponent<ReactorCell>();
                rc.ix = i;
                rc.neighbors = new List<int>();
                // Neighbours are the cells left and right in the same row, plus the cell across in
                // the other row. Cell 4 gets 3, 5 and 1; cell 0 gets 1 and 3.
                if (x > 0) rc.neighbors.Add(i - 1);
                if (x < 2) rc.neighbors.Add(i + 1);
                rc.neighbors.Add((i + 3) % 6);
                rc.residueRenderer = Model(cell, "Residue", Vector3.zero, Mat("Residue"));
                cell.AddComponent<TwoLayerParticleSystem>().speed = 0.5f;
                r.cells.Add(rc);
            }
        }

        /// <summary>The door hinges on the front's left edge and opens outward; plugs rest 0.3 below their sockets.</summary>
        static void BuildCabinet(GameObject tile)
        {
            Model(tile, "Model", new Vector3(0, 0.5f, 0.35f));
            // A thin back panel 0.47 toward the wall, behind the model at 0.35.
            Box(Part(tile, "Back", new Vector3(0, 0.5f, 0.47f)), new Vector3(0.7f, 0.8f, 0.05f), false);
            var cab = tile.AddComponent<ElectricalCabinetBehavior>();
            (cab.plugs, cab.sockets, cab.statusBulbs) = (new List<PlugBehavior>(), new List<SocketBehavior>(), new List<Renderer>());
            (cab.matStatusGreen, cab.matStatusRed) = (Mat("Status Green"), Mat("Status Red"));
            cab.roomLabel = Text(tile, "Label", new Vector3(0, 0.95f, 0.19f), new Vector2(400, 60));
            // The door's origin is its left edge, with box and model shifted 0.35 right. Rotating
            // this part therefore swings the door about that edge.
            var door = Part(tile, "Door", new Vector3(-0.35f, 0.1f, 0.2f));
            Box(door, new Vector3(0.7f, 0.8f, 0.02f), false, new Vector3(0.35f, 0.4f, 0));
            Model(door, "Model", new Vector3(0.35f, 0.4f, 0));
            Audio(door, Clip("Cabinet Door", 0.5f));
            door.AddComponent<ElectricalCabinetDoor>();
            var chargeMat = Mat("Charge Bar");
            for (int i = 0; i < 4; i++)
            {
                // Columns at x -0.3, -0.1, 0.1 and 0.3.
                float x = 0.2f * i - 0.3f;
                var socket = Part(tile, "Socket " + i, new Vector3(x, 0.7f, 0.3f), typeof(SocketBehavior));
                Model(socket, "Model", Vector3.zero);
                // Sockets, bulbs and plugs are added in the same pass, so index i in each list is
                // the same column.
                cab.sockets.Add(socket.GetComponent<SocketBehavior>());
                cab.statusBulbs.Add(Model(tile, "Bulb " + i, new Vector3(x, 0.85f, 0.3f)));
                var cord = Model(tile, "Cord " + i, new Vector3(x, 0.4f, 0.3f)).transform;
                var go = Part(tile, "Plug " + i, new Vector3(x, 0.4f, 0.3f));
                Box(go, Vector3.one * 0.08f);
                Model(go, "Model", Vector3.zero);
                go.AddComponent<DragInteractable>();
                var plug = go.AddComponent<PlugBehavior>();
                (plug.pairedSocket, plug.startPaired, plug.cord) = (i, true, cord);
                // The charge bar sits 0.05 toward -z, on the plug's front.
                plug.chargeBar = Model(go, "Charge Bar", new Vector3(0, 0, -0.05f), chargeMat);
                (plug.electricAudioSource, plug.effectsAudioSource) = (Audio(go, Clip("Electric Hum", 2)), Audio(go, Clip("Plug Effects", 0.5f)));
                (plug.clipPlugin, plug.clipUnplug, plug.clipRelease) = (Clip("Plug In", 0.3f), Clip("Unplug", 0.3f), Clip("Plug Release", 0.3f));
                cab.plugs.Add(plug);
            }
        }

        /// <summary>The lamp hangs from the ceiling and swings; its failure part is a broken wire that sparks.</summary>
        static void BuildLight()
        {
            var tile = Tile("Ceiling Light");
            tile.AddComponent<PoweredTileBehavior>();
            // The lamp hangs at the top of the cell, y 1, with the shade 0.15 below it and the
            // light source 0.2 below.
            var lamp = Part(tile, "Lamp", new Vector3(0, 1, 0));
            var shade = Model(lamp, "Shade", new Vector3(0, -0.15f, 0));
            shade.sharedMaterials = new[] { Mat("Lamp Metal"), Mat("Lamp Surface") };
            var light = Part(lamp, "Light", new Vector3(0, -0.2f, 0)).AddComponent<Light>();
            (light.intensity, light.range) = (1.5f, 4);
            Part(tile, "Box Light", new Vector3(0, 0.5f, 0), typeof(BoxLight));
            lamp.AddComponent<CeilingLightBehavior>().lightRenderer = shade;
            var failure = MechFailure(tile, "Broken Wire", new Vector3(0.2f, 0.9f, 0), 0.2f, true);
            var sparks = Part(failure, "Sparks", Vector3.zero);
            sparks.transform.localRotation = Quaternion.Euler(90, 0, 0);
            sparks.AddComponent<TwoLayerParticleSystem>().gravity = 9.8f;
            // The spark light starts at zero intensity.
            sparks.AddComponent<Light>().intensity = 0;
            Audio(sparks, Clip("Spark", 0.4f));
            sparks.AddComponent<Sparker>();
        }
    }
}

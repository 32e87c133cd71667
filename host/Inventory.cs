/*
 * Builds the inventory side of the game in two stages. BuildPrefabs creates the network container,
 * the dropped item, the hotbar slot and three tiles, and BuildGame then looks several of those
 * prefabs up by name, so it must run after BuildPrefabs. Body wires the same container spawners
 * and controllers onto each networked body. Piece describes a starter-sub cell, and its data list
 * is what Power's Room and Broken extensions append to. Slots, Only and Spawner are small builders
 * shared by the body and the crate.
 */
using System.Collections.Generic;
using System.Linq;
using FishNet.Object;
using UnityEngine;
using UnityEngine.UI;
using static Host.Scenes;

namespace Host
{
    /// <summary>Inventory, items and containers: each body's hands, hotbar and equipment containers with the controllers
    /// that select, draw, equip and wear items; the network container prefab, the dropped item, the hotbar's slot; the
    /// crate (tile 20, one slot holding what its piece's SubTileInventoryData names), the trashcan (21) and the scrap box
    /// (22); in the Game scene the ContainerManager with its debug section and the hotbar with its drop zone. Art is blank.</summary>
    public static class Inventory
    {
        /// <summary>
        /// Tile ids for the crate, trashcan and scrap box; HotbarSlots sizes the hotbar container
        /// built in Body.
        /// </summary>
        public const int CrateTile = 20, TrashcanTile = 21, ScrapBoxTile = 22, HotbarSlots = 8;

        static ContainerData Slots(int count, params ItemSlotRestriction[] restrictions) => new ContainerData { slotCount = count, slotRestrictions = restrictions };

        /// <summary>
        /// A restriction for a single slot index that admits only items carrying one tag, with a
        /// sprite name for that slot.
        /// </summary>
        static ItemSlotRestriction Only(int index, string sprite, string tag) => new ItemSlotRestriction { index = index, spriteName = sprite, allowedTags = new[] { tag } };

        /// <summary>
        /// The stack multiplier defaults to 1; only the crate passes another value (4).
        /// </summary>
        static ContainerSpawner Spawner(GameObject go, string name, ContainerData data, int stackMultiplier = 1)
        {
            var s = go.AddComponent<ContainerSpawner>();
            (s.debugName, s.data, s.stackMultiplier) = (name, data, stackMultiplier);
            return s;
        }

        /// <summary>
        /// Depth-first search in preorder: the node itself, then each child's subtree in order.
        /// Select is lazy, so FirstOrDefault stops at the first hit. Null comes back when no node
        /// has the name.
        /// </summary>
        static Transform Find(Transform t, string name) => t.name == name ? t
            : Enumerable.Range(0, t.childCount).Select(i => Find(t.GetChild(i), name)).FirstOrDefault(c => c != null);

        /// <summary>On the networked body: its containers (equipment: a suit slot and a head slot) and the item controllers;
        /// the held item hangs at the right hand and points from the shoulder.</summary>
        public static void Body(GameObject go, PControllerManager mgr)
        {
            // The body must already carry a P_PlayerInvController; only its container fields are
            // filled here.
            var inv = go.GetComponent<P_PlayerInvController>();
            inv.hands = Spawner(go, "Hands", Slots(1));
            inv.hotbar = Spawner(go, "Hotbar", Slots(HotbarSlots));
            // Equipment slot 0 admits only suit-tagged items and slot 1 only head-tagged ones.
            inv.equipment = Spawner(go, "Equipment", Slots(2, Only(0, "suit", ItemDefinition.TAG_EQUIP_SUIT), Only(1, "head", ItemDefinition.TAG_EQUIP_HEAD)));
            go.AddComponent<PController_HotbarControls>().priority = 30;
            go.AddComponent<PController_UseItems>().priority = 30;
            var held = go.AddComponent<PController_HeldItemRenderer>();
            // Searched anywhere under the animator. If the rig has no node of that name, the field
            // is left null.
            held.handTransform = Find(mgr.animator.transform, "Hand.R");
            held.shoulderTransform = Find(mgr.animator.transform, "UpperArm.R");
            go.AddComponent<PController_EquipmentRenderer>().character = mgr.animator.gameObject;
        }

        static Image Img(string name, Transform parent, Color color)
        {
            var img = Stretch(name, parent).gameObject.AddComponent<Image>();
            img.color = color;
            return img;
        }

        static GameObject Tile(string name, Vector3 size)
        {
            var tile = Prefabs.Tile(name);
            Prefabs.Model(tile, "Model", Vector3.zero);
            // The collider is raised by half its height so it stands on the tile floor. For
            // example, the crate's 0.6 height puts its centre at 0.3, so it spans 0 to 0.6.
            Prefabs.Box(tile, size, true, new Vector3(0, size.y / 2, 0));
            return tile;
        }

        public static void BuildPrefabs()
        {
            Prefabs.New("Item Container", typeof(NetworkObject), typeof(ItemContainer));
            var dropped = Prefabs.New("Dropped Item", typeof(NetworkObject), typeof(DroppedItemBehavior)).AddComponent<SphereCollider>();
            (dropped.center, dropped.radius, dropped.isTrigger) = (new Vector3(0, 0.5f, 0), 0.25f, true);
            Prefabs.New("Equipped Dive Suit", typeof(RenderedItem), typeof(RenderedDiveSuit));
            foreach (var name in new[] { "Oxygen Tank", "Battery", "Fuel Rod", "Coolant Rod" })
                Assets.Find<GameObject>("Item " + name).transform.Find("Model").gameObject.AddComponent<ScaleByDurability>().scaleY = true;

            var slot = Prefabs.New("Inventory Slot", typeof(RectTransform)).AddComponent<InvSlotUI>();
            ((RectTransform)slot.transform).sizeDelta = new Vector2(64, 64);
            var c = slot.content = Rect("Content", slot.transform, new Vector2(0.5f, 0), new Vector2(0, 32), new Vector2(64, 64));
            // Unity UI draws later siblings over earlier ones, so the slot layers are created
            // bottom to top: underlay, cell, outline, restriction, item, nesting marks, then the
            // hand overlay on top.
            slot.handUnderlay = Img("Hand Underlay", c, new Color(0.2f, 0.5f, 0.8f, 0.3f));
            slot.bg = Img("Cell", c, new Color(0, 0, 0, 0.5f));
            slot.outlines = new List<Image> { Img("Outline", c, new Color(1, 1, 1, 0.2f)) };
            slot.restrictionSprite = Img("Restriction", c, new Color(1, 1, 1, 0.3f));
            slot.itemSprite = Img("Item", c, Color.white);
            // The item image starts hidden, so a fresh slot shows no sprite.
            slot.itemSprite.enabled = false;
            slot.nestedIndicator = Img("Nested", c, new Color(1, 1, 1, 0.5f));
            slot.nestedIndicatorInternal = Img("Nested Filled", c, Color.white);
            slot.handOverlay = Img("Hand", c, new Color(1, 1, 1, 0.3f));
            slot.durabilityBG = Rect("Durability Bar", c, Vector2.zero, new Vector2(32, 6), new Vector2(48, 4), typeof(RawImage)).GetComponent<RawImage>();
            // Same rectangle as the bar background, and created after it so the fill draws over
            // it.
            slot.durability = Rect("Durability", c, Vector2.zero, new Vector2(32, 6), new Vector2(48, 4), typeof(RawImage)).GetComponent<RawImage>();
            slot.hotkeyTxt = Text("Hotkey", Rect("Hotkey", c, new Vector2(0, 1), new Vector2(10, -10), new Vector2(20, 20)), "");
            slot.countText = Text("Count", Rect("Count", c, new Vector2(1, 0), new Vector2(-15, 10), new Vector2(30, 20)), "");

            var crate = Tile("Crate", new Vector3(0.8f, 0.6f, 0.8f));
            var cb = crate.AddComponent<CrateBehavior>();
            // A single slot whose stacks are multiplied by 4.
            cb.containerSpawner = Spawner(crate, "Crate", Slots(1), 4);
            cb.containerSpawner.itemFromRST = true;
            var label = Canvas("Label", crate.transform);
            label.renderMode = RenderMode.WorldSpace;
            var rt = (RectTransform)label.transform;
            (rt.localPosition, rt.sizeDelta, rt.localScale) = (new Vector3(0, 0.8f, 0), new Vector2(300, 150), Vector3.one * 0.002f);
            cb.itemImg = Rect("Icon", rt, new Vector2(0.5f, 0.5f), new Vector2(0, 40), new Vector2(60, 60), typeof(Image)).GetComponent<Image>();
            cb.textName = Text("Name", Rect("Name", rt, new Vector2(0.5f, 0.5f), new Vector2(0, -20), new Vector2(300, 40)), "");
            cb.textCount = Text("Count", Rect("Count", rt, new Vector2(0.5f, 0.5f), new Vector2(0, -60), new Vector2(300, 40)), "");

            Tile("Trashcan", new Vector3(0.5f, 0.7f, 0.5f)).AddComponent<Interactable_Trashcan>();
            var box = Tile("Scrap Box", new Vector3(0.8f, 0.5f, 0.8f)).AddComponent<Interactable_InfiniteItemBox>();
            box.itemId = 1;
            box.spots = new List<Transform> { Prefabs.Child(box.gameObject, "Spot A").transform, Prefabs.Child(box.gameObject, "Spot B").transform };
            // The two spots sit 0.2 either side of centre at height 0.5, the top of the box.
            box.spots[0].localPosition = new Vector3(-0.2f, 0.5f, 0);
            box.spots[1].localPosition = new Vector3(0.2f, 0.5f, 0);
        }

        /// <summary>A piece of the starter sub at cell (x, 0, z); a crate's items are its inventory data.</summary>
        public static SubTiler.TilerPiece Piece(int id, int x, int z, params Item[] items) => new SubTiler.TilerPiece
        {
            id = id, pos = new Vector3Int(x, 0, z),
            data = items.Length == 0 ? new List<SubTileData>() : new List<SubTileData> { new SubTileInventoryData { items = items.ToList() } },
        };

        /// <summary>The ContainerManager (with its debug section, shown by F1's debug menu); the hotbar at the bottom centre
        /// with the selected item's name over it, the drop zone above the middle (shown while dragging) and the dragged item
        /// at the pointer; the dropped item prefab and the slot restriction sprites.</summary>
        public static void BuildGame(Stuff stuff)
        {
            // Every asset found here is made by BuildPrefabs or must already exist.
            stuff.droppedObjectPrefab = Assets.Find<GameObject>("Dropped Item");
            foreach (var name in new[] { "suit", "head", "oxygen", "battery" })
                stuff.namedSprites.Add(new Stuff.NamedSprite { name = name, sprite = Assets.Find<Sprite>(name) });
            var cm = Go("Container Manager", null, typeof(NetworkObject)).AddComponent<ContainerManager>();
            cm.containerPrefab = Assets.Find<GameObject>("Item Container");
            // Its entries show under a "Containers" section of the debug menu created next.
            cm.gameObject.AddComponent<ContainerManagerDebugMenu>().sectionName = "Containers";
            Go("Debug Menu", null, typeof(DebugMenu));

            var canvas = Canvas("Inventory Canvas", null, 11).transform;
            var ui = Stretch("Hotbar", canvas).gameObject.AddComponent<HotbarUI>();
            ui.content = Stretch("Slots", ui.transform);
            ui.slotPrefab = Assets.Find<GameObject>("Inventory Slot");
            ui.defaultItemSprite = Assets.Find<Sprite>("Item");
            var bottom = new Vector2(0.5f, 0);
            // Offsets from the bottom centre: the selected item's name sits 150 up, and the hand
            // warning 40 above that.
            ui.selectionNameText = Text("Selection", Rect("Selection", canvas, bottom, new Vector2(0, 150), new Vector2(400, 30)), "");
            ui.usableInHandWarningText = Text("Warning", Rect("Warning", canvas, bottom, new Vector2(0, 190), new Vector2(600, 30)), "Put it in a hotbar slot to use it");
            // A translucent 500 by 150 panel 250 above the centre. Its border and "Drop" label are
            // children, so they move and hide with it.
            ui.dropZone = Rect("Drop Zone", canvas, new Vector2(0.5f, 0.5f), new Vector2(0, 250), new Vector2(500, 150), typeof(Image)).GetComponent<Image>();
            ui.dropZone.color = new Color(1, 1, 1, 0.2f);
            ui.dropZoneBorder = Img("Drop Zone Border", ui.dropZone.transform, Color.white);
            Text("Drop", ui.dropZone.transform, "Drop");
            var dragged = Rect("Dragged Item", canvas, Vector2.zero, Vector2.zero, new Vector2(64, 64)).gameObject.AddComponent<MouseDraggedItem>();
            dragged.img = Img("Icon", dragged.transform, Color.white);
            dragged.countText = Text("Count", dragged.transform, "");
            // Icon and count start hidden, since nothing is being dragged yet.
            dragged.img.enabled = dragged.countText.enabled = false;
        }
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using static Host.Scenes;
using static Host.Prefabs;

namespace Host
{
    /// <summary>Interaction: the body's interactor and its sitting controller, the prompt in the Game scene, the door tile's
    /// panel, the light switch (tile 10), the chair (tile 11) and the tutorial screen with its
    /// world-canvas buttons and shape slots (tile 12). A tile's cell spans y 0..1 and x, z ±0.5; a seat faces +z;
    /// wall-mounted parts back onto +z and face -z. Art is blank.</summary>
    public static class Interaction
    {
        public const int LightSwitch = 10, Chair = 11, Tutorial = 12;

        public static void BuildPrefabs()
        {
            var human = Assets.Find<GameObject>("Human");
            var interactor = human.AddComponent<PController_Interactor>();
            interactor.priority = 20; // as PController_Alt's, so holding AltCursor still interacts
            interactor.interactableLayerMask = Physics.DefaultRaycastLayers;
            human.AddComponent<PController_Seated>().priority = 30;

            // The door tile's opening (Hull.Tiles) gets its panel: solid while closed; open, it phases out and lets walkers through.
            var door = Part(Assets.Find<GameObject>("Tile Door"), "Door", new Vector3(0, 0, 0.5f));
            Box(door, new Vector3(0.6f, 1, 0.1f), false, new Vector3(0, 0.5f, 0));
            Audio(door, Clip("Door", 1));
            door.AddComponent<DoorInteractable>();
            Model(door, "Model", new Vector3(0, 0.5f, 0)).sharedMaterial = Mat("Door");

            var sw = Part(Tile("Light Switch"), "Switch", new Vector3(0, 0.75f, 0.42f));
            Box(sw, new Vector3(0.12f, 0.18f, 0.06f));
            Audio(sw, null);
            var lightSwitch = sw.AddComponent<LightSwitchBehavior>();
            (lightSwitch.clipOn, lightSwitch.clipOff) = (Clip("Switch On", 0.2f), Clip("Switch Off", 0.2f));
            (lightSwitch.matOn, lightSwitch.matOff) = (Mat("Switch On"), Mat("Switch Off"));
            lightSwitch.pole = Model(sw, "Pole", Vector3.zero).transform;
            lightSwitch.indicator = Model(sw, "Indicator", new Vector3(0, 0.06f, 0));

            var chair = Tile("Chair");
            Model(chair, "Model", new Vector3(0, 0.2f, 0));
            Seat<Seat>(Part(chair, "Seat", Vector3.zero), "Sit", new Vector3(0, 0.5f, 0));

            TutorialScreen(Tile("Tutorial Screen"));
        }

        /// <summary>A one-slot container at pos with its slot to click and the item shown in it, holding item if given.</summary>
        static ContainerSpawner ShapeSlot(GameObject tile, string name, Vector3 pos, Item item)
        {
            var go = Part(tile, name, pos);
            Box(go, Vector3.one * 0.12f);
            var c = go.AddComponent<ContainerSpawner>();
            (c.debugName, c.data) = (name, new ContainerData { slotCount = 1, slotRestrictions = new ItemSlotRestriction[0] });
            if (item != null) c.initialItems.Add(item);
            go.AddComponent<Diegetic_InteractableSlot>();
            Part(go, "Item", Vector3.zero).AddComponent<Diegetic_ItemRenderer>();
            return c;
        }

        /// <summary>The tutorial panel slides along its wall from step to step; each step's screen is a world-space canvas
        /// with its buttons. Under it, on the wall's left, three slots hold the shapes (items 14 to 16); on its right three
        /// empty slots take them for the shape step.</summary>
        static void TutorialScreen(GameObject tile)
        {
            var panel = Part(tile, "Panel", new Vector3(-0.2f, 0.6f, 0.45f));
            var tutorial = panel.AddComponent<TutorialScreenBehavior>();
            (tutorial.stateLocations, tutorial.stateScreens) = (new List<Transform>(), new List<GameObject>());
            (tutorial.shapeDepositSlots, tutorial.shapeSlots) = (new List<ContainerSpawner>(), new List<ContainerSpawner>());
            for (int i = 0; i < 3; i++)
            {
                tutorial.shapeSlots.Add(ShapeSlot(tile, "Shape " + i, new Vector3(-0.35f + 0.15f * i, 0.3f, 0.4f), new Item { id = 14 + i, count = 1 }));
                tutorial.shapeDepositSlots.Add(ShapeSlot(tile, "Shape Deposit " + i, new Vector3(0.1f + 0.15f * i, 0.3f, 0.4f), null));
            }
            tutorial.movementAudioSource = Audio(panel, Clip("Panel Slide", 1.1f));
            Box(panel, new Vector3(0.6f, 0.4f, 0.02f), false);
            panel.AddComponent<InteractionBlocker>();
            var canvas = Canvas("Canvas", panel.transform);
            canvas.renderMode = RenderMode.WorldSpace;
            ((RectTransform)canvas.transform).sizeDelta = new Vector2(0.6f, 0.4f);
            var buttons = new List<WorldCanvasButton>();
            var steps = new[] { ("Welcome aboard", new[] { "Start" }), ("Walk, look, click to use", new[] { "Next" }), ("Deposit the shapes", new string[0]),
                ("Pick an animal", new[] { "Fish", "Leech", "Defender" }), ("Ready to dive", new string[0]) };
            for (int i = 0; i < steps.Length; i++)
            {
                tutorial.stateLocations.Add(Part(tile, "Step " + i, new Vector3(-0.2f + 0.1f * i, 0.6f, 0.45f)).transform);
                var screen = Stretch("Screen " + i, canvas.transform).gameObject;
                screen.SetActive(i == 0);
                tutorial.stateScreens.Add(screen);
                Text("Text", Rect("Title", screen.transform, new Vector2(0.5f, 0.5f), new Vector2(0, 0.1f), new Vector2(0.5f, 0.1f)), steps[i].Item1);
                var labels = steps[i].Item2;
                for (int j = 0; j < labels.Length; j++)
                {
                    var rt = Rect("Button " + labels[j], screen.transform, new Vector2(0.5f, 0.5f), new Vector2(0.18f * (j - (labels.Length - 1) / 2f), -0.08f), new Vector2(150, 60), typeof(Image));
                    rt.localScale = Vector3.one * 0.001f;
                    rt.GetComponent<Image>().color = new Color(0.1f, 0.2f, 0.3f);
                    Text("Text", rt, labels[j]);
                    buttons.Add(rt.gameObject.AddComponent<WorldCanvasButton>());
                }
            }
            (tutorial.btnState0, tutorial.btnState1, tutorial.btnAnimal1, tutorial.btnAnimal2, tutorial.btnAnimal3) = (buttons[0], buttons[1], buttons[2], buttons[3], buttons[4]);
        }

        /// <summary>The Game scene's prompt: what the hovered interactable does, and how to stand up while seated.</summary>
        public static void BuildGame(Transform hud)
        {
            var display = Go("Interaction Display", hud).AddComponent<InteractionDisplay>();
            display.textInteract = Text("Prompt", Rect("Prompt Area", hud, new Vector2(0.5f, 0.5f), new Vector2(0, -70), new Vector2(600, 50)), "");
            display.textCancel = Text("Stand Up", Rect("Stand Up Area", hud, new Vector2(0.5f, 0), new Vector2(0, 120), new Vector2(400, 40)), "Tab: Stand Up");
        }
    }
}

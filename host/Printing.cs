using System;
using UnityEngine;
using UnityEngine.UI;
using static Host.Scenes;
using static Host.Prefabs;

namespace Host
{
    /// <summary>Printing, cooking and the grinder: the company printer (tile 70) with its head, print spot, tank view (where a
    /// player without a body waits and opens the console for a body), print view and the console seat (sitting opens the
    /// console for items), the player spawner that shares the tank's view and prints each player's body beside the printer,
    /// and the ladder at the cell's -x edge; the drone bay (71) with its domes and the seat whose view is the bay's; the
    /// grinder (72) with its turning wheels under a lethal mouth; the microwave (49) with its door, buttons, ingredients and
    /// the deposit that grinds what a player holds into them; in the Game scene the printer console. A tile's cell spans
    /// y 0..1 and x, z ±0.5. Art is blank.</summary>
    public static class Printing
    {
        public const int CompanyPrinter = 70, DroneBay = 71, Grinder = 72, Microwave = 49;

        static CameraPoint Point(GameObject parent, string name, Vector3 pos, Vector3 lookAt, int priority, bool active)
        {
            var cp = Part(parent, name, pos, typeof(CameraPoint)).GetComponent<CameraPoint>();
            cp.transform.localRotation = Quaternion.LookRotation(lookAt - pos);
            (cp.priority, cp.isActive, cp.hideHotbar) = (priority, active, true);
            return cp;
        }

        public static void BuildPrefabs()
        {
            BuildCompanyPrinter();
            BuildDroneBay();
            BuildGrinder();
            BuildMicrowave(Assets.Find<GameObject>("Tile Microwave"));

            var row = Prefabs.New("Printer Console Row", typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)row.transform;
            (rt.anchorMin, rt.anchorMax, rt.sizeDelta) = (new Vector2(0, 1), Vector2.one, new Vector2(0, 60));
            row.GetComponent<Image>().color = new Color(0.1f, 0.2f, 0.3f, 0.9f);
            row.AddComponent<Clickable2>().colorClicked = new Color(0.3f, 0.7f, 0.9f, 1f);
            Text("Text", row.transform, "");
        }

        /// <summary>The printer stands over its print spot; its head hangs from the ceiling with the carbon emitters and the
        /// ready light. The tank view is where the player spawner's camera looks from, so a player without a body waits with
        /// the same view; the print view looks at the print spot; the console seat faces the printer.</summary>
        static void BuildCompanyPrinter()
        {
            var tile = Tile("Company Printer");
            tile.AddComponent<ItemPrintBehavior>();
            var spot = new Vector3(0.25f, 0, 0.25f);
            var root = Part(tile, "Printer", Vector3.zero);
            var printer = root.AddComponent<CompanyPrinterBehavior>();
            printer.printSpot = Part(root, "Print Spot", spot).transform;
            Model(root, "Frame", new Vector3(0.25f, 0.95f, 0.25f));
            var rig = Part(root, "Rig", Vector3.zero, typeof(Animator)).GetComponent<Animator>();
            var anims = new RuntimeAnimatorController().State("Idle").State("Printing").State("Print End", 2, false).State("Wave", 2, false)
                .Transition("Idle", "Printing", "PrintPerform").Transition("Printing", "Print End", "PrintEnd").Transition("Print End", "Idle", exitTime: true)
                .Transition("Idle", "Wave", "Wave").Transition("Wave", "Idle", exitTime: true);
            for (int i = 1; i <= 3; i++) anims.State("Idle " + i, 3, false).Transition("Idle", "Idle " + i, "Idle_" + i).Transition("Idle " + i, "Idle", exitTime: true);
            rig.runtimeAnimatorController = anims;
            var head = Part(rig.gameObject, "Head", spot + new Vector3(0, 0.8f, 0));
            printer.headTransform = head.transform;
            Model(head, "Model", Vector3.zero);
            var blob = Assets.Find<GameObject>("Carbon Blob");
            CarbonBlobEmitter Emitter(string name, float x)
            {
                var e = Part(head, name, new Vector3(x, -0.1f, 0)).AddComponent<CarbonBlobEmitter>();
                (e.sparkPrefab, e.particleDuration, e.particleSpeed) = (blob, 0.5f, 0.3f);
                return e;
            }
            (printer.emitterL, printer.emitterR) = (Emitter("Emitter L", -0.1f), Emitter("Emitter R", 0.1f));
            printer.readyLightRenderer = Model(head, "Ready Lamp", new Vector3(0, 0.05f, 0.1f), Mat("Ready Light"));
            printer.readyLight = Part(head, "Ready Light", new Vector3(0, 0.05f, 0.12f), typeof(Light)).GetComponent<Light>();
            (printer.readyLight.range, printer.readyLight.intensity) = (1, 0.5f);
            printer.audioSourcePrint = Audio(head, Clip("Print", 5));
            printer.audioSourceClips = Audio(Part(head, "Clips", Vector3.zero), Clip("Printer Chirp", 0.5f));
            printer.audioSourceBuzzing = Audio(Part(root, "Buzz", new Vector3(0.25f, 0.9f, 0.25f)), Clip("Printer Buzz", 4), true);
            printer.audioSourceBuzzing.volume = 0;
            // The area reaches a little under the floor, so a body standing by the printer (placed at its feet) is in it.
            printer.detectionArea = Part(root, "Detection Area", new Vector3(0, 0.4f, 0)).transform;
            printer.detectionArea.localScale = new Vector3(3, 1, 3);

            // The tank's view: the Player Spawner's camera pose in this cell; above the spawner's (5), under a body's head (10).
            var tank = Point(tile, "Tank", new Vector3(-0.1f, 0.68f, 0), new Vector3(1, 0.28f, 0), 6, true);
            tank.blurryUnderWater = true;
            var spawn = tank.gameObject.AddComponent<SpawnPlayerAction>();
            spawn.printer = printer;
            spawn.playerPrefab = Assets.Find<GameObject>("Human");
            spawn.printPoint = Point(tile, "Print View", new Vector3(-0.25f, 0.75f, -0.25f), spot + new Vector3(0, 0.35f, 0), 7, false);
            BodySpawner(tank.gameObject, Part(tile, "Body Print Spot", Vector3.right).transform);

            var ladder = Part(tile, "Ladder", new Vector3(-0.35f, 0.45f, 0), typeof(Prototype_Ladder), typeof(MeshRenderer));
            Box(ladder, new Vector3(0.2f, 0.9f, 0.5f));

            var seat = Seat<Seat>(Part(tile, "Console Seat", new Vector3(0.2f, 0, -0.3f)), "Use Printer Console", new Vector3(0, 0.5f, 0));
            seat.cameraPoint.hideHotbar = true;
            Model(tile, "Console", new Vector3(0.2f, 0.45f, -0.05f));
        }

        /// <summary>The player spawner shares the tank's view; it prints each player's body at spot, in the next cell along
        /// +x, facing the view, under its arm that comes down from above.</summary>
        static void BodySpawner(GameObject go, Transform spot)
        {
            var spawner = go.AddComponent<PlayerSpawner>();
            spawner.playerPrefab = Assets.Find<GameObject>("Human");
            spawner.dronePrefab = Assets.Find<GameObject>("Drone");
            spawner.printSpot = spot;
            spot.localRotation = Quaternion.Euler(0, -90, 0);
            var arm = Part(spot.gameObject, "Printer Arm", Vector3.zero).AddComponent<PlayerSpawnerArmAnimation>();
            (spawner.playerSpawnerArmAnimation, arm.playerSpawner) = (arm, spawner);
            arm.arm = Part(arm.gameObject, "Arm", new Vector3(0, 3, 0), typeof(MeshRenderer)).transform;
            arm.hand = Part(arm.arm.gameObject, "Hand", new Vector3(0, -0.2f, 0), typeof(MeshRenderer)).transform;
            arm.emitter = arm.hand.gameObject.AddComponent<CarbonBlobEmitter>();
            (arm.emitter.sparkPrefab, arm.emitter.particleDuration, arm.emitter.particleSpeed) = (Assets.Find<GameObject>("Carbon Blob"), 0.5f, 0.3f);
            arm.printSfx = Audio(arm.gameObject, Clip("Print", 8));
        }

        /// <summary>The bay prints its drone where its view is, under two domes that open over the print; the seat in front of
        /// it (-z) takes the bay's view (under the drone's own, 20).</summary>
        static void BuildDroneBay()
        {
            var tile = Tile("Drone Bay");
            Model(tile, "Pad", new Vector3(0, 0.05f, 0));
            var bay = Part(tile, "Bay", new Vector3(0, 0.3f, 0), typeof(CameraPoint));
            var cp = bay.GetComponent<CameraPoint>();
            (cp.priority, cp.hideHotbar) = (15, true);
            var spawner = bay.AddComponent<DroneBayDroneSpawner>();
            spawner.dronePrefab = Assets.Find<GameObject>("Drone");
            Transform Dome(string name, float z)
            {
                var hinge = Part(tile, name, new Vector3(0, 0.1f, z));
                Model(hinge, "Model", new Vector3(0, 0.15f, -z * 0.5f));
                return hinge.transform;
            }
            (spawner.dome1, spawner.dome2) = (Dome("Dome 1", 0.3f), Dome("Dome 2", -0.3f));
            Seat<Seat>(Part(tile, "Bay Seat", new Vector3(0, 0, -0.4f)), "Use Drone Bay", null).cameraPoint = cp;
        }

        /// <summary>A housing against the back wall (+z) with two wheel sets turning against each other under its mouth;
        /// whatever enters the mouth is ground. The mouth opens at a standing body's knees, so a body walks into it.</summary>
        static void BuildGrinder()
        {
            var tile = Tile("Grinder");
            Model(tile, "Housing", new Vector3(0, 0.35f, 0.3f));
            foreach (var (name, x, speed) in new[] { ("Wheels L", -0.07f, 360f), ("Wheels R", 0.07f, -360f) })
            {
                var wheels = Part(tile, name, new Vector3(x, 0.1f, 0.3f)).AddComponent<GrinderWheelSet>();
                wheels.spinSpeed = speed;
                Model(wheels.gameObject, "Model", Vector3.zero);
            }
            Box(Part(tile, "Grinder Mouth", new Vector3(0, 0.3f, 0.3f), typeof(GrinderBehavior)), new Vector3(0.3f, 0.3f, 0.3f));
        }

        /// <summary>On a counter against the back wall (-z), facing the room: the door hinges at its bottom edge; the start
        /// and door buttons on its right; the deposit over the door takes what a player holds into the ingredients; what
        /// is cooked comes out in front, and refused ingredients drop beside it.</summary>
        static void BuildMicrowave(GameObject tile)
        {
            Model(tile, "Counter", new Vector3(0, 0.2f, -0.25f));
            Model(tile, "Body", new Vector3(0, 0.5f, -0.3f));
            var mw = tile.AddComponent<MicrowaveBehavior>();
            mw.printOutputSpot = Part(tile, "Output", new Vector3(0, 0.1f, 0.2f)).transform;
            (mw.matPrintBlocked, mw.matPrintReady) = (Mat("Button Blocked"), Mat("Button Ready"));
            MicrowaveButton Button(string name, float y)
            {
                var b = Part(tile, name, new Vector3(0.2f, y, -0.1f), typeof(MeshRenderer)).AddComponent<MicrowaveButton>();
                Box(b.gameObject, new Vector3(0.06f, 0.06f, 0.04f));
                return b;
            }
            mw.microwaveButton = Button("Start Button", 0.52f);
            mw.doorButton = Button("Door Button", 0.42f);
            mw.sourceMicrowave = Audio(tile, Clip("Microwave Hum", 15));
            (mw.clipOpen, mw.clipClose) = (Clip("Microwave Open", 0.4f), Clip("Microwave Close", 0.4f));
            mw.door = Part(tile, "Door", new Vector3(-0.05f, 0.37f, -0.12f)).transform;
            Model(mw.door.gameObject, "Model", new Vector3(0, 0.13f, 0));
            mw.microwaveLight = Part(tile, "Light", new Vector3(-0.05f, 0.5f, -0.3f), typeof(Light)).GetComponent<Light>();
            mw.microwaveLight.range = 1;
            mw.microwaveLight.enabled = false;

            var ing = Part(tile, "Ingredients", new Vector3(-0.05f, 0.45f, -0.3f));
            var c = ing.AddComponent<ContainerSpawner>();
            (c.debugName, c.data) = ("Microwave", new ContainerData { slotCount = 4, slotRestrictions = new ItemSlotRestriction[0] });
            ing.AddComponent<MicrowaveIngredientsBehavior>().dropLocation = Part(tile, "Drop", new Vector3(-0.3f, 0.1f, 0.2f)).transform;
            Box(Part(tile, "Deposit", new Vector3(-0.05f, 0.5f, -0.11f), typeof(MicrowaveDepositInteractor)), new Vector3(0.3f, 0.2f, 0.04f));
        }

        /// <summary>The Game scene's printer console: a screen-space panel, hidden until a seat or the tank opens it, with the
        /// categories on the left, the items (or the body row) on the right, a status line and a close button.</summary>
        public static void BuildGame()
        {
            var canvas = Canvas("Printer Console Canvas", null, 12);
            var root = canvas.gameObject.AddComponent<PrinterUIRoot>();
            var content = Rect("Console", canvas.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1000, 700), typeof(Image));
            content.GetComponent<Image>().color = new Color(0, 0, 0, 0.85f);
            content.gameObject.SetActive(false);
            root.content = content.gameObject;
            Text("Title", Rect("Title", content, new Vector2(0.5f, 1), new Vector2(0, -40), new Vector2(600, 60)), "Printer");
            var top = new Vector2(0, 1);
            var sel = content.gameObject.AddComponent<PrintUICatItemSelection>();
            sel.rowPrefab = Assets.Find<GameObject>("Printer Console Row").GetComponent<Clickable2>();
            sel.categoryArea = Rect("Categories", content, top, new Vector2(180, -370), new Vector2(300, 540));
            sel.itemArea = Rect("Items", content, top, new Vector2(670, -370), new Vector2(600, 540));
            sel.status = Text("Status", Rect("Status", content, new Vector2(0.5f, 0), new Vector2(-100, 40), new Vector2(700, 50)), "");
            var close = Rect("Button Close", content, new Vector2(1, 0), new Vector2(-110, 40), new Vector2(180, 50), typeof(Image));
            close.GetComponent<Image>().color = new Color(0.1f, 0.2f, 0.3f, 0.9f);
            root.btnClose = close.gameObject.AddComponent<Clickable2>();
            root.btnClose.colorClicked = new Color(0.3f, 0.7f, 0.9f, 1f);
            Text("Text", close, "Close");
        }
    }
}

using System;
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.VFX;
using static Host.Scenes;
using static Host.Prefabs;

namespace Host
{
    /// <summary>Weapons, melee, the laser ping and worn lights: the gunner seat (tile 80) with its HUD of gun hotkey rows,
    /// the hardpoint gun (tile 35) that turns on its mount and fires bullets from its camera point, the ammo container
    /// (tile 54) with one slot for ammo, all on hardpoint channel 0; the bullet, its hit explosion and the muzzle flash;
    /// the body's tank-gun, melee, ping and light controllers with the laser's pointer, dot and beam; the worn
    /// flashlight; in the Game scene the melee aim overlay, the laser blinder, the held-light icon and a shootable target
    /// ahead of the sub. A tile's cell spans y 0..1 and x, z ±0.5; a seat faces +z. Art is blank.</summary>
    public static class Weapons
    {
        public const int GunnerSeat = 80, HardpointGun = 35, AmmoContainer = 54;

        /// <summary>Where the practice target stands: in the sea ahead of the starter sub's bow.</summary>
        public static readonly Vector3 TargetSpot = new Vector3(0, 0, 12);

        /// <summary>A gun that hangs upside down under the hull, the subChannel-th of its channel 0 (its row on the seat's HUD).</summary>
        public static SubTiler.TilerPiece Flipped(this SubTiler.TilerPiece p, int subChannel)
        {
            p.data.Add(new HardpointChannelData { subChannel = subChannel });
            p.data.Add(new TileOrientationData { isFlipped = true });
            return p;
        }

        static Light Lamp(GameObject parent, string name, Vector3 pos, LightType type, float intensity, float range)
        {
            var light = Part(parent, name, pos, typeof(Light)).GetComponent<Light>();
            (light.type, light.intensity, light.range) = (type, intensity, range);
            return light;
        }

        public static void BuildPrefabs()
        {
            Effects();
            Gun(Assets.Find<GameObject>("Tile Hardpoint Gun"));
            Ammo(Assets.Find<GameObject>("Tile Ammo Container"));
            Seat();
            Human(Assets.Find<GameObject>("Human"));
            Flashlight(Assets.Find<GameObject>("Equipped Flashlight"));
        }

        /// <summary>The bullet (a small trigger that flies by itself), the tank gun's hit explosion and muzzle flash.</summary>
        static void Effects()
        {
            var bullet = Prefabs.New("Bullet", typeof(SphereCollider), typeof(Rigidbody));
            var b = bullet.AddComponent<BulletBehavior>();
            (bullet.GetComponent<SphereCollider>().radius, bullet.GetComponent<SphereCollider>().isTrigger) = (0.1f, true);
            (bullet.GetComponent<Rigidbody>().isKinematic, bullet.GetComponent<Rigidbody>().useGravity) = (true, false);
            b.content = Model(bullet, "Tracer", Vector3.zero).gameObject;
            Lamp(b.content, "Glow", Vector3.zero, LightType.Point, 1, 2).color = new Color(1, 0.8f, 0.4f);

            var boom = Prefabs.New("Bullet Explosion", typeof(NetworkObject));
            Audio(boom, null);
            var e = boom.AddComponent<BulletExplosionBehavior>();
            e.clips = new List<AudioClip> { Clip("Explosion A", 1.5f), Clip("Explosion B", 1.5f) };
            e.visuals = Model(boom, "Fireball", Vector3.zero).gameObject;
            e.sparks = new List<Transform>();
            for (int i = 0; i < 4; i++) e.sparks.Add(Model(boom, "Spark " + i, Vector3.zero).transform);

            var flash = Prefabs.New("Gun Flash", typeof(NetworkObject));
            var f = flash.AddComponent<GunFlashBehavior>();
            f.visuals = Model(flash, "Flash", Vector3.zero).gameObject;
            Lamp(f.visuals, "Light", Vector3.zero, LightType.Point, 2, 3);
        }

        /// <summary>The mount turns the whole tile about y; the barrel pitches on the rotator and carries the gunner's
        /// camera at its muzzle, where bullets leave, with the muzzle flash and its light and the gun's spotlight.</summary>
        static void Gun(GameObject tile)
        {
            Model(tile, "Mount", new Vector3(0, 0.1f, 0));
            Audio(tile, Clip("Hardpoint Shot", 0.8f));
            var gun = tile.AddComponent<HardpointGunBehavior>();
            gun.rotator = Part(tile, "Rotator", Vector3.zero).transform;
            var barrel = Part(gun.rotator.gameObject, "Barrel", new Vector3(0, 0.35f, 0));
            Model(barrel, "Model", new Vector3(0, 0, 0.3f));
            gun.camControlPoint = Part(barrel, "Gun Camera", new Vector3(0, 0.05f, 0.7f), typeof(CameraPoint)).GetComponent<CameraPoint>();
            (gun.camControlPoint.priority, gun.camControlPoint.hideHotbar) = (20, true);
            gun.muzzleFlash = Part(barrel, "Muzzle Flash", new Vector3(0, 0, 0.65f), typeof(VisualEffect)).GetComponent<VisualEffect>();
            gun.pointLight = Lamp(barrel, "Muzzle Light", new Vector3(0, 0, 0.7f), LightType.Point, 3, 4);
            gun.pointLight.enabled = false;
            gun.spotLight = Lamp(barrel, "Spot Light", new Vector3(0, 0.1f, 0.6f), LightType.Spot, 2, 40);
            (gun.spotLight.spotAngle, gun.spotLight.innerSpotAngle, gun.spotLight.enabled) = (40, 25, false);
            gun.bulletPrefab = Assets.Find<GameObject>("Bullet");
            gun.bulletSpeed = 30;
        }

        /// <summary>A box with one slot for ammo that the guns of its channel draw on.</summary>
        static void Ammo(GameObject tile)
        {
            Model(tile, "Model", new Vector3(0, 0.25f, 0));
            var c = tile.AddComponent<ContainerSpawner>();
            c.data = new ContainerData { slotCount = 1, slotRestrictions = new[] { new ItemSlotRestriction { allowedTypeIds = new[] { 12 } } } };
            (c.debugName, c.itemFromRST) = ("Ammo Container", true);
            tile.AddComponent<DiegeticContainer>().slots = new List<Diegetic_InteractableSlot>();
            var slot = Part(tile, "Slot", new Vector3(0, 0.55f, 0));
            Box(slot, new Vector3(0.3f, 0.15f, 0.3f));
            slot.AddComponent<Diegetic_InteractableSlot>().index = 0;
            Part(slot, "Item", Vector3.zero).AddComponent<Diegetic_ItemRenderer>().index = 0;
        }

        /// <summary>The gunner's chair with a small copy of the selected gun on its console, the trigger's click, and its
        /// screen HUD: the hotkey rows, at the left middle, shown while the camera is at one of its guns.</summary>
        static void Seat()
        {
            var tile = Tile("Gunner Seat");
            tile.AddComponent<PoweredTileBehavior>();
            Model(tile, "Chair", new Vector3(0, 0.2f, -0.1f));
            var seat = Seat<GunnerSeat>(tile, "Use Guns", null);
            seat.guns = new List<HardpointGunBehavior>();
            seat.content = Part(tile, "Console", new Vector3(0, 0.6f, 0.3f)).transform;
            Model(seat.content.gameObject, "Gun Model", Vector3.zero);
            seat.triggerAudio = Audio(Part(tile, "Trigger", new Vector3(0.15f, 0.4f, 0.2f)), Clip("Trigger Click", 0.1f));

            var hud = Canvas("Gun HUD", tile.transform, 12);
            hud.gameObject.SetActive(false);
            seat.hudCanvas = hud.gameObject;
            seat.hudHotkeyRoot = Rect("Gun Hotkeys", hud.transform, new Vector2(0, 0.5f), new Vector2(150, 0), new Vector2(220, 40));

            var row = Prefabs.New("Gun Hotkey Row", typeof(RectTransform));
            ((RectTransform)row.transform).sizeDelta = new Vector2(220, 40);
            var r = row.AddComponent<GunHotkeyHudRow>();
            r.hotkeyBg = Stretch("Background", row.transform).gameObject.AddComponent<Image>();
            r.hotkeyBg.color = new Color(1, 1, 1, 0);
            r.textHotkey = Text("Hotkey", Rect("Hotkey Area", row.transform, new Vector2(0, 0.5f), new Vector2(20, 0), new Vector2(40, 40)), "");
            r.textLabel = Text("Label", Rect("Label Area", row.transform, new Vector2(0, 0.5f), new Vector2(130, 0), new Vector2(160, 40)), "");
            seat.hudHotkeyPrefab = row;
        }

        /// <summary>The body's weapon and light controllers, and the laser's parts: the pointer (its glare first), the dot
        /// with its sparkle, the beam stretched between them, and the box before the eyes that a laser dazzles.</summary>
        static void Human(GameObject human)
        {
            var guns = human.AddComponent<PController_TankGuns>();
            guns.priority = 40;
            guns.reticle = new Texture2D(32, 32) { name = "Tank Gun Reticle" };
            guns.shotClips = new List<AudioClip> { Clip("Tank Gun Shot A", 0.6f), Clip("Tank Gun Shot B", 0.6f) };
            guns.collisionMask = Physics.DefaultRaycastLayers;
            guns.muzzleFlashPrefab = Assets.Find<GameObject>("Gun Flash");
            guns.bulletHitExplosionPrefab = Assets.Find<GameObject>("Bullet Explosion");

            human.AddComponent<PController_Melee>().priority = 40;

            var ping = human.AddComponent<PController_Ping>();
            ping.priority = 10;
            ping.laserPointer = Part(human, "Laser Pointer", Vector3.zero);
            Model(ping.laserPointer, "Glare", Vector3.zero);
            Model(ping.laserPointer, "Pointer", Vector3.zero);
            ping.laserDot = Part(human, "Laser Dot", Vector3.zero, typeof(MeshRenderer), typeof(TwoLayerParticleSystem));
            ping.laserDot.transform.localScale = Vector3.one * 0.03f;
            ping.laserBody = Part(human, "Laser Beam", Vector3.zero, typeof(MeshRenderer));
            var head = human.transform.Find("Head");
            ping.eyeArea = Part(head.gameObject, "Eye Area", new Vector3(0, 0.02f, 0.06f)).transform;
            ping.eyeArea.localScale = new Vector3(0.12f, 0.06f, 0.1f);

            human.AddComponent<PController_ToggleLight>().priority = 10;
        }

        /// <summary>The flashlight worn on the head: its model's second material is the lens, lit while it shines.</summary>
        static void Flashlight(GameObject worn)
        {
            var w = worn.AddComponent<WornFlashlightBehavior>();
            w.flashlightModel = worn.transform.Find("Model").gameObject;
            w.flashlightRenderer = w.flashlightModel.GetComponent<Renderer>();
            w.flashlightRenderer.sharedMaterials = new[] { Mat("Flashlight Body"), Mat("Flashlight Lens") };
            (w.litMaterial, w.unlitMaterial) = (Mat("Lens Lit"), Mat("Lens Unlit"));
            w.flashlightLight = Lamp(w.flashlightModel, "Beam", Vector3.zero, LightType.Spot, 2, 15);
            w.flashlightLight.spotAngle = 50;
            w.clickSource = Audio(worn, Clip("Flashlight Click", 0.2f));
        }

        /// <summary>The Game scene's part: the shared switch clicks and the mask hands and lasers hit; on the HUD the melee
        /// aim overlay (a ring, the dot, the arrow's line and head), the laser blinder and the held-light icon; the
        /// shootable target.</summary>
        public static void BuildGame(Transform hud, Stuff stuff)
        {
            (stuff.clipSwitchOn, stuff.clipSwitchOff) = (Clip("Switch On", 0.2f), Clip("Switch Off", 0.2f));
            stuff.handInteractLayerMask = Physics.DefaultRaycastLayers;

            var center = new Vector2(0.5f, 0.5f);
            var aim = Rect("Melee Aim", hud, center, Vector2.zero, new Vector2(200, 200)).gameObject.AddComponent<MeleeAimUI>();
            aim.circleBounds = Rect("Circle Bounds", aim.transform, center, Vector2.zero, new Vector2(200, 200)).gameObject.AddComponent<UICircle>();
            aim.circleBounds.color = new Color(1, 1, 1, 0.5f);
            aim.arrowLine = Rect("Arrow Line", aim.transform, center, Vector2.zero, Vector2.zero).gameObject.AddComponent<UILine>();
            aim.arrowHead = Rect("Arrow Head", aim.transform, center, Vector2.zero, new Vector2(15, 10)).gameObject.AddComponent<UIArrowHead>();
            aim.aimDot = Rect("Aim Dot", aim.transform, center, Vector2.zero, new Vector2(16, 16)).gameObject.AddComponent<UICircle>();
            aim.aimDot.SetFilled(true);

            var blinder = Stretch("Laser Blinder", hud).gameObject.AddComponent<RawImage>();
            blinder.enabled = false;
            blinder.gameObject.AddComponent<LaserBlinder>();

            var light = Rect("Held Light", hud, new Vector2(1, 0), new Vector2(-80, 120), new Vector2(120, 48)).gameObject.AddComponent<HeldLightUI>();
            light.lightImg = Rect("Icon", light.transform, new Vector2(0, 0.5f), new Vector2(24, 0), new Vector2(48, 48), typeof(RawImage)).GetComponent<RawImage>();
            light.txt = Text("Text", Rect("Label", light.transform, new Vector2(1, 0.5f), new Vector2(-35, 0), new Vector2(70, 48)), "Light");
            (light.texUnlit, light.texLit) = (new Texture2D(48, 48) { name = "Light Off" }, new Texture2D(48, 48) { name = "Light On" });

            var target = Go("Shooting Target", null, typeof(NetworkObject), typeof(Shootable), typeof(ShootableTarget));
            target.transform.position = TargetSpot;
            var board = Go("Board", target.transform, typeof(MeshRenderer), typeof(BoxCollider));
            board.GetComponent<BoxCollider>().size = new Vector3(1.2f, 1.2f, 0.3f);
            Go("Post", target.transform, typeof(MeshRenderer)).transform.localPosition = Vector3.down;
        }
    }
}

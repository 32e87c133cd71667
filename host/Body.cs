/*
 * Builds the human body, the game's camera rig and the main menu's body at run time, with no art.
 * Human puts every controller, collider, head, bone chain and proxy on a given GameObject and
 * wires them into each other. The networked flag decides whether it also gets its NetworkObject,
 * spawn and menu controllers, name plate and the Vitals, Inventory and Repairs parts. BuildPrefabs
 * makes the networked "Human" prefab, which BuildGame then looks up by that name for Stuff.
 * BuildMainMenu builds an unnetworked body in the scene and gives it a brain and the spots it
 * walks between.
 */
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;
using static Host.Scenes;
using static Host.Prefabs;

namespace Host
{
    /// <summary>The player body (Stuff.humanPrefab, 0.7 high to stand in a one-cell sub), the camera rig that follows
    /// camera points, and the main menu's body that PBrain_MainMenu walks to the hovered button. Art is blank.</summary>
    public static class Body
    {
        /// <summary>The layer of a body's physics proxy.</summary>
        public const int PlayerLayer = 8;

        /// <summary>
        /// With a null parent, as the menu spots pass, the local position set here is a world
        /// position.
        /// </summary>
        static GameObject Part(Transform parent, string name, Vector3 pos, params System.Type[] types)
        {
            var go = Go(name, parent, types);
            go.transform.localPosition = pos;
            return go;
        }

        /// <summary>
        /// Reads size by shape: a box uses center and size, a capsule takes radius from size.x and
        /// height from size.y, and a sphere takes radius from size.x and ignores center.
        /// </summary>
        static T Box<T>(GameObject go, Vector3 center, Vector3 size, bool trigger) where T : Collider
        {
            var c = go.AddComponent<T>();
            if (c is BoxCollider b) { b.center = center; b.size = size; }
            if (c is CapsuleCollider k) { k.center = center; k.radius = size.x; k.height = size.y; }
            if (c is SphereCollider s) s.radius = size.x;
            c.isTrigger = trigger;
            return c;
        }


        /// <summary>A body on go: its controllers, the head (pitch, camera point, head trigger), the character's pieces
        /// and bones under "character" (yaw), and the physics proxy the manager takes out of the hierarchy. A networked
        /// body has its NetworkObject, name plate and the hold while it has no owner; the menu's has none of these.</summary>
        static PControllerManager Human(GameObject go, bool networked)
        {
            if (networked) go.AddComponent<NetworkObject>();
            var rb = go.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            // Radius 0.15 and height 0.7 centred at 0.35, so the trigger spans y 0 to 0.7, the
            // body's full height.
            Box<CapsuleCollider>(go, new Vector3(0, 0.35f, 0), new Vector3(0.15f, 0.7f), true);
            var mgr = go.AddComponent<PControllerManager>();
            go.AddComponent<PController_BrainInput>();
            if (networked) go.AddComponent<PController_SpawnAnim>().priority = 100;
            if (networked) go.AddComponent<PController_Menu>().priority = 90;
            var look = go.AddComponent<PController_Look>();
            var grounded = go.AddComponent<PController_GroundedPhysics>();
            grounded.debugShowGroundDetectionSphere = false;
            // The ground sphere's radius matches the proxy's 0.15 radius.
            grounded.groundSphereRadius = 0.15f;
            grounded.groundDetectStartY = 0.2f;
            grounded.groundDetectRange = 0.3f;
            var water = go.AddComponent<PController_WaterPhysics>();
            water.priority = 10;
            var alt = go.AddComponent<PController_Alt>();
            alt.priority = 20;
            go.AddComponent<PController_PosSync>();
            var hands = go.AddComponent<PController_HandSync>();
            var lookSync = go.AddComponent<PController_LookDirectionSync>();
            var tilt = go.AddComponent<PController_PlayerHeadTiltSync>();
            var mouth = go.AddComponent<PController_MouthAnimator>();
            var hide = go.AddComponent<PController_HideMyHead>();
            go.AddComponent<PController_BodyClothesRenderer>().defaultCustomization = new PlayerCustomizationInfo();
            var anim = go.AddComponent<PC_Human_Animation>();
            anim.audioSource = go.AddComponent<AudioSource>();
            anim.audioSource.playOnAwake = false;
            anim.clipsWalking = new List<AudioClip> { Clip("Step", 0.3f) };
            anim.clipsSwimming = new List<AudioClip> { Clip("Swim Stroke", 0.6f) };
            go.AddComponent<P_PlayerInvController>();
            go.AddComponent<Health>();
            go.AddComponent<Prototype_LadderDetector>();

            // The proxy has the same shape as the trigger capsule (centre 0.35, radius 0.15,
            // height 0.7) and sits on PlayerLayer.
            var proxy = Part(go.transform, "Physics Proxy", Vector3.zero).AddComponent<CharacterController>();
            proxy.center = new Vector3(0, 0.35f, 0);
            proxy.radius = 0.15f;
            proxy.height = 0.7f;
            proxy.gameObject.layer = PlayerLayer;
            mgr.physicsProxy = proxy;

            // The head sits at 0.6, just under the 0.7 top.
            var head = Part(go.transform, "Head", new Vector3(0, 0.6f, 0), typeof(CameraPoint)).transform;
            var point = head.GetComponent<CameraPoint>();
            point.priority = 10;
            // The four flags all equal networked, so on the menu body every one is false.
            point.isActive = point.onlyIfOwner = point.allowsActions = point.blurryUnderWater = networked;
            mgr.headTriggerCollider = Box<SphereCollider>(head.gameObject, Vector3.zero, Vector3.one * 0.1f, true);
            // One head transform is shared by five components, so a different head must be
            // assigned to all of them.
            mgr.headTransform = look.headTransform = water.headCameraTransform = tilt.cameraHeadTransform = alt.headCamSpot = head;
            mgr.headCameraPoint = lookSync.headCameraPoint = hide.headCamPoint = point;
            water.kneesTransform = Part(go.transform, "Knees", new Vector3(0, 0.2f, 0)).transform;

            var character = Part(go.transform, "character", Vector3.zero, typeof(Animator));
            mgr.animator = character.GetComponent<Animator>();
            foreach (var piece in new[] { "beard_01", "beard_02", "dive_suit", "eyebrows", "eyes_01", "eyes_02", "eyes_dead", "glasses_01", "glasses_02",
                "hair_01", "hair_02", "pants_01", "shorts_01", "shirt_01", "shirt_02", "body_arms", "body_legs", "body_torso", "body_head", "mouth_01" })
                Go(piece, character.transform, typeof(MeshRenderer));
            hands.armsRenderer = character.transform.Find("body_arms").GetComponent<Renderer>();
            mouth.mouthTransforms = new List<Transform> { character.transform.Find("mouth_01") };
            mouth.mouthLocalPos = new Vector3(0, -0.03f, 0.06f);
            var bone = Part(character.transform, "Mini Simple Armature", Vector3.zero).transform;
            // Each bone is a child of the one before, so the offsets add up: Hips 0.3, Spine 0.37,
            // Spine1 0.44, Spine2 0.50, Neck 0.55, Head 0.60. The Head bone therefore matches the
            // head part's height.
            foreach (var (name, y) in new[] { ("Hips", 0.3f), ("Spine", 0.07f), ("Spine1", 0.07f), ("Spine2", 0.06f), ("Neck", 0.05f), ("Head", 0.05f) })
            {
                bone = Part(bone, name, new Vector3(0, y, 0)).transform;
                // Both arms hang from Spine2, at about y 0.5.
                if (name == "Spine2")
                {
                    hands.rightArmTransforms = Arm(bone, 1);
                    hands.leftArmTransforms = Arm(bone, -1);
                }
            }
            // After the loop, bone holds the last bone, "Head".
            tilt.headTransform = mouth.headTransform = bone;
            hide.headTransform = bone.gameObject;

            if (networked)
            {
                var plate = Canvas("Name Plate", go.transform);
                plate.renderMode = RenderMode.WorldSpace;
                var rt = (RectTransform)plate.transform;
                // A 400 by 60 canvas at scale 0.001 is 0.4 by 0.06 units, placed 0.85 up, above
                // the body's 0.7 top.
                rt.localPosition = new Vector3(0, 0.85f, 0);
                rt.sizeDelta = new Vector2(400, 60);
                rt.localScale = Vector3.one * 0.001f;
                plate.gameObject.AddComponent<NamePlate>().nameText = Text("Name", rt, "");
            }
            // Only the networked body gets the vitals, inventory and repair parts.
            if (networked) Vitals.Body(go, mgr);
            if (networked) Inventory.Body(go, mgr);
            if (networked) Repairs.Body(go, mgr);
            return mgr;
        }

        /// <summary>Upper arm, forearm and hand, the chain HandSync bends toward where a hand is sent.</summary>
        static List<Transform> Arm(Transform spine, int side)
        {
            // Positive side is right and negative is left. The upper arm sits 0.12 out from the
            // spine, and the forearm and hand each sit 0.12 below the one before, so the hand
            // hangs 0.24 under the shoulder.
            var s = side > 0 ? ".R" : ".L";
            var upper = Part(spine, "UpperArm" + s, new Vector3(0.12f * side, 0, 0)).transform;
            var lower = Part(upper, "LowerArm" + s, new Vector3(0, -0.12f, 0)).transform;
            return new List<Transform> { upper, lower, Part(lower, "Hand" + s, new Vector3(0, -0.12f, 0)).transform };
        }

        public static void BuildPrefabs()
        {
            // Only this networked human becomes a prefab; the menu body is built in its scene.
            Human(Prefabs.New("Human"), true);
            Prefabs.Child(Prefabs.New("Carbon Blob", typeof(MeshRenderer)), "Glow", typeof(MeshRenderer));
        }

        /// <summary>The Game scene's part: the camera rig and the orbiting cinematic camera point. The player spawner and the
        /// ladder are parts of the company printer's tile (Printing), so they ride with the sub.</summary>
        public static void BuildGame(Stuff stuff)
        {
            // Finds the prefab by the "Human" name that BuildPrefabs gives it.
            stuff.humanPrefab = Assets.Find<GameObject>("Human");
            var cam = Camera.main.gameObject;
            cam.AddComponent<BoxLightReciever>();
            var filter = Go("Water Filter", cam.transform, typeof(MeshRenderer));
            // The filter starts hidden and is handed to CameraWaterDetector.
            filter.SetActive(false);
            cam.AddComponent<CameraWaterDetector>().waterFilter = filter;
            cam.AddComponent<CameraMgr>().fogRangeMult = 1;
            var orbit = Go("Cinematic Camera", null, typeof(CameraPoint)).AddComponent<CinematicOrbitCamera>();
            orbit.cp = orbit.GetComponent<CameraPoint>();
            // Priority 50 is above the 10 given to a body's head point.
            orbit.cp.priority = 50;
        }

        /// <summary>The main menu's part: a floor before the camera, and the menu body with its brain, the idle and hover
        /// spots it walks between, and where its hands rest when idle.</summary>
        public static void BuildMainMenu(MainMenu menu)
        {
            // The floor is 8 by 8 and 0.1 thick with its top at y 0. Both the idle spot (2.5,
            // -6.5) and the hover spot (1.3, -7.3) lie inside its x 2±4, z -6±4.
            Box<BoxCollider>(Go("Menu Floor"), new Vector3(2, -0.05f, -6), new Vector3(8, 0.1f, 8), false);
            var idle = new Vector3(2.5f, 0, -6.5f);
            var go = Go("Menu Body");
            // The 180 degree yaw turns the body to face -z.
            go.transform.SetPositionAndRotation(idle, Quaternion.Euler(0, 180, 0));
            Human(go, false);
            // The brain goes on a child of the built body.
            var brain = Go("Brain", go.transform).AddComponent<PBrain_MainMenu>();
            brain.mainMenu = menu;
            // The spots are root objects, not children of the body, so they stay put while it
            // walks between them.
            brain.spotIdle = Part(null, "Menu Idle Spot", idle).transform;
            brain.spotHover = Part(null, "Menu Hover Spot", new Vector3(1.3f, 0, -7.3f)).transform;
            // The idle hand rests are 0.15 to each side of the idle spot, 0.3 up and 0.1 toward
            // -z, and they move with that spot.
            brain.idleLHSpot = Part(brain.spotIdle, "Left Hand", new Vector3(-0.15f, 0.3f, -0.1f)).transform;
            brain.idleRHSpot = Part(brain.spotIdle, "Right Hand", new Vector3(0.15f, 0.3f, -0.1f)).transform;
        }
    }
}

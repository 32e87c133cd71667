using System;
using System.Collections.Generic;
using FishNet.Component.Transforming;
using FishNet.Object;
using UnityEngine;

namespace Host
{
    /// <summary>The prefabs the scenes and the assets name, built once at the start under an inactive holder and
    /// registered by name, with the field values an inspector would set, and the helpers their builders share. Art is
    /// blank.</summary>
    public static partial class Prefabs
    {
        static GameObject holder;

        /// <summary>A prefab under the inactive holder, registered by name; its components are added once it hangs there,
        /// so none wakes (a RectTransform is its transform from the start).</summary>
        public static GameObject New(string name, params Type[] components)
        {
            var go = Child(holder, name, Array.FindAll(components, t => t == typeof(RectTransform)));
            foreach (var t in components) if (t != typeof(RectTransform)) go.AddComponent(t);
            Assets.Register(name, go);
            return go;
        }

        public static GameObject Child(GameObject parent, string name, params Type[] components)
        {
            var go = new GameObject(name, components);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        /// <summary>A child at pos in its parent's frame, its components added once it is there.</summary>
        public static GameObject Part(GameObject parent, string name, Vector3 pos, params Type[] components)
        {
            var go = Child(parent, name);
            go.transform.localPosition = pos;
            foreach (var t in components) go.AddComponent(t);
            return go;
        }

        /// <summary>A seat on go, where the body sits: T with go as its spot, a camera point at eye (none when null: the
        /// seat finds or is given one), hand spots before it (none without hands) and the interactor that takes it,
        /// prompting text, or taken while someone sits.</summary>
        public static T Seat<T>(GameObject go, string text, Vector3? eye, bool hands = true, string taken = "Seat Taken") where T : Seat
        {
            var seat = go.AddComponent<T>();
            seat.spot = go.transform;
            if (eye is Vector3 e)
            {
                seat.cameraPoint = Part(go, "Camera Point", e).AddComponent<CameraPoint>();
                seat.cameraPoint.priority = 20;
            }
            if (hands)
            {
                seat.rightHandSpot = Part(go, "Right Hand Spot", new Vector3(0.15f, 0.4f, 0.2f)).transform;
                seat.leftHandSpot = Part(go, "Left Hand Spot", new Vector3(-0.15f, 0.4f, 0.2f)).transform;
            }
            var interactor = Part(go, "Seat Interactor", Vector3.zero).AddComponent<SeatInteractor>();
            Box(interactor.gameObject, new Vector3(0.4f, 0.6f, 0.4f), true, new Vector3(0, 0.3f, 0));
            (interactor.seatDisplayText, interactor.seatDisplayTextTaken) = (text, taken);
            return seat;
        }

        /// <summary>A tile's root: its network object and its RenderedSubTile, with no mech failures.</summary>
        public static GameObject Tile(string name)
        {
            var tile = New("Tile " + name, typeof(NetworkObject));
            tile.AddComponent<RenderedSubTile>().mechFailures = new List<GameObject>();
            return tile;
        }

        /// <summary>A renderer on a child at pos, with mat if given.</summary>
        public static Renderer Model(GameObject parent, string name, Vector3 pos, Material mat = null)
        {
            var r = Part(parent, name, pos).AddComponent<MeshRenderer>();
            if (mat != null) r.sharedMaterial = mat;
            return r;
        }

        /// <summary>A box on go itself (interaction finds what the hand clicks on the collider's own object), a trigger
        /// unless told.</summary>
        public static BoxCollider Box(GameObject go, Vector3 size, bool trigger = true, Vector3 center = default)
        {
            var box = go.AddComponent<BoxCollider>();
            (box.size, box.center, box.isTrigger) = (size, center, trigger);
            return box;
        }

        /// <summary>A source of clip on go: a looping one plays from the start, another waits to be played.</summary>
        public static AudioSource Audio(GameObject go, AudioClip clip, bool loop = false)
        {
            var source = go.AddComponent<AudioSource>();
            (source.clip, source.loop, source.playOnAwake) = (clip, loop, loop);
            return source;
        }

        /// <summary>The tile's next mech failure part at pos, hidden until it fails: a box of side size on the part
        /// itself (the drill repairs what its strike touches), solid unless told, and the repairable with its two hints
        /// and its sound.</summary>
        public static GameObject MechFailure(GameObject tile, string name, Vector3 pos, float size, bool trigger = false)
        {
            var part = Part(tile, name, pos);
            part.SetActive(false);
            Box(part, Vector3.one * size, trigger);
            var failures = tile.GetComponent<RenderedSubTile>().mechFailures;
            var m = part.AddComponent<MechRepairable>();
            (m.ix, m.rendererA, m.rendererB, m.clipRepair) = (failures.Count, Model(part, "Hint A", Vector3.zero), Model(part, "Hint B", Vector3.zero), Clip("Repair", 1));
            failures.Add(part);
            return part;
        }

        public static Material Mat(string name) => new Material(Shader.Find("Lit")) { name = name };
        public static AudioClip Clip(string name, float length) => new AudioClip { name = name, length = length };

        public static void BuildAll()
        {
            holder = new GameObject("Prefabs");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            var proxy = New("Network Transform Proxy", typeof(NetworkObject), typeof(NetworkTransform));
            var realProxy = New("Net Transform Proxy", typeof(NetworkObject), typeof(NetTransformProxy));
            realProxy.GetComponent<NetTransformProxy>().dummyPrefab = proxy;
            New("Sub", typeof(NetworkObject), typeof(SubBehaviour));
            Enemies.BuildPrefabs();
            Tiles();
            Power.BuildPrefabs();
            Items();
            Menus.BuildPrefabs();
            Body.BuildPrefabs();
            Driving.BuildPrefabs();
            Interaction.BuildPrefabs();
            Inventory.BuildPrefabs();
            Repairs.BuildPrefabs();
            Computers.BuildPrefabs();
            Printing.BuildPrefabs();
            Weapons.BuildPrefabs();
        }

        static void Tiles()
        {
            foreach (var name in new[] { "Floor", "Wall", "Door", "Driver's Station", "Hardpoint Gun", "Electrical Cabinet", "Microwave", "Ammo Container" })
                Tile(name);
            Hull.Tiles();
        }

        static void Items()
        {
            foreach (var name in new[] { "Scrap", "Hand Drill", "Hammer", "Sprayer Gun", "Tank Gun", "Knife", "Dive Suit", "Helmet", "Oxygen Tank",
                "Flashlight", "Battery", "Ammo", "Fish", "Body", "Fuel Rod", "Coolant Rod", "Cube", "Sphere", "Pyramid" })
                Child(New("Item " + name, typeof(RenderedItem)), "Model", typeof(MeshRenderer));
            foreach (var name in new[] { "Equipped Helmet", "Equipped Flashlight" }) Child(New(name, typeof(RenderedItem)), "Model", typeof(MeshRenderer));
        }
    }
}

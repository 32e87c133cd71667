using FishNet.Object;
using UnityEngine;

namespace Host
{
    /// <summary>The hull's parts: the floor, wall and door tiles are Holeable, with solid colliders and the hull material
    /// the hole map is set on; the pump tile with its two mech-failure parts; the hole prefabs (weld hint, a trigger the
    /// sprayer finds, the leak's two sprays: A along the hole's forward, B against it); in the Game scene the hole
    /// texture updater and the smoke pool. Components are added once a part hangs under the inactive prefab holder.</summary>
    public static class Hull
    {
        /// <summary>A solid box on a child of its own.</summary>
        static BoxCollider Box(GameObject parent, Vector3 center, Vector3 size) => Prefabs.Box(Prefabs.Child(parent, "Collider"), size, false, center);

        /// <summary>A door's box on the door itself, across its cell's face.</summary>
        static BoxCollider Panel(GameObject door, bool trigger) => Prefabs.Box(door, new Vector3(1, 1, 0.1f), trigger, new Vector3(0, 0.5f, 0));

        /// <summary>A tile's cell spans y 0..1 and x, z ±0.5 around it; a floor lies at its bottom, a wall faces +z.</summary>
        public static void Tiles()
        {
            var mat = new Material(Shader.Find("Hull")) { name = "Hull" };
            foreach (var (name, floor) in new[] { ("Floor", true), ("Wall", false), ("Door", false) })
            {
                var tile = Assets.Find<GameObject>("Tile " + name);
                Prefabs.Model(tile, "Model", Vector3.zero, mat);
                tile.AddComponent<Holeable>().isFloor = floor;
                if (floor) Box(tile, new Vector3(0, -0.05f, 0), new Vector3(1, 0.1f, 1));
                else if (name == "Wall") Box(tile, new Vector3(0, 0.5f, 0.5f), new Vector3(1, 1, 0.1f));
                else foreach (var x in new[] { -0.4f, 0.4f }) Box(tile, new Vector3(x, 0.5f, 0.5f), new Vector3(0.2f, 1, 0.1f));
            }

            // The airlock's doors (tiles 4 and 5) stand in their cell's +z face. The wide door's halves slide apart; its own
            // box is solid while it is shut. The garage door's slider rises out of the way; its solid box blocks the way
            // while it is shut, and a trigger of the same size takes the hand while it is open.
            var wide = Prefabs.Part(Prefabs.Tile("Wide Door"), "Door", new Vector3(0, 0, 0.5f));
            Panel(wide, false);
            Prefabs.Audio(wide, Prefabs.Clip("Wide Door", 1));
            var slide = wide.AddComponent<WideDoorInteractable>();
            (slide.doorL, slide.doorR) = (Prefabs.Child(wide, "Door L").transform, Prefabs.Child(wide, "Door R").transform);
            Prefabs.Model(slide.doorL.gameObject, "Model", new Vector3(-0.25f, 0.5f, 0), mat);
            Prefabs.Model(slide.doorR.gameObject, "Model", new Vector3(0.25f, 0.5f, 0), mat);
            var garage = Prefabs.Part(Prefabs.Tile("Garage Door"), "Door", new Vector3(0, 0, 0.5f));
            Prefabs.Audio(garage, Prefabs.Clip("Garage Door", 0.5f));
            var gate = garage.AddComponent<WideDoorGarageInteractable>();
            gate.slider = Prefabs.Model(garage, "Slider", new Vector3(0, 0.5f, 0), Prefabs.Mat("Garage Slider"));
            gate.collision = Panel(garage, false);
            Panel(garage, true);

            var pump = Prefabs.Tile("Pump");
            Prefabs.Model(pump, "Model", Vector3.zero);
            pump.AddComponent<PumpBehavior>();
            for (int i = 0; i < 2; i++) Prefabs.MechFailure(pump, "Failure " + i, new Vector3(0.4f * i - 0.2f, 0.5f, 0), 0.25f);

            foreach (var round in new[] { false, true })
            {
                var go = Prefabs.New(round ? "Round Hole" : "Hole", typeof(NetworkObject));
                Prefabs.Box(go, new Vector3(0.75f, 0.75f, 0.2f));
                var hole = go.AddComponent<HoleBehavior>();
                hole.isRound = round;
                hole.weldHint = Prefabs.Model(go, "Weld Hint", Vector3.zero);
                var leak = Prefabs.Child(go, "Leak");
                var leaky = leak.AddComponent<LeakyWaterEmitterBehavior>();
                leaky.twoLayerParticleSystemA = Prefabs.Child(leak, "Spray A").AddComponent<TwoLayerParticleSystem>();
                leaky.twoLayerParticleSystemB = Prefabs.Child(leak, "Spray B").AddComponent<TwoLayerParticleSystem>();
                leaky.twoLayerParticleSystemB.transform.localRotation = Quaternion.Euler(0, 180, 0);
            }

            var smoke = Prefabs.New("Smoke Particle");
            Prefabs.Model(smoke, "Puff", Vector3.zero);
            smoke.AddComponent<SmokeParticle>();
        }

        public static void Scene(Stuff stuff)
        {
            stuff.holePrefab = Assets.Find<GameObject>("Hole");
            stuff.roundHolePrefab = Assets.Find<GameObject>("Round Hole");
            Scenes.Go("Hole Texture Updater", null, typeof(SubHoleableTextureUpdater));
            Scenes.Go("Smoke", null).AddComponent<SmokeParticleManager>().smokePrefab = Assets.Find<GameObject>("Smoke Particle");
        }
    }
}

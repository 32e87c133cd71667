using System;
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;
using static SubTiler.TilerPiece;
using static Host.Prefabs;

namespace Host
{
    /// <summary>The creatures' bodies, registered under the names their entity definitions give (art blank), the enemy
    /// spawner tile, and in the Game scene the outpost: a non-player hut away from the starter sub whose tiles spawn a
    /// leech and a defender, and a delayed pufferfish beside it.</summary>
    public static class Enemies
    {
        const int SpawnerTile = 60;
        public static readonly Vector3 Outpost = new Vector3(0, 0, 70);

        static Transform At(GameObject parent, string name, Vector3 pos, params Type[] types)
        {
            var t = Prefabs.Child(parent, name).transform;
            t.localPosition = pos;
            foreach (var type in types) t.gameObject.AddComponent(type);
            return t;
        }

        /// <summary>A creature's root: Health first (it sets hp before the brain reads it), the manager, the brain input,
        /// the given parts, and the head's camera point.</summary>
        static GameObject Body(string name, string bodyType, params Type[] parts)
        {
            var types = new List<Type> { typeof(NetworkObject), typeof(Health), typeof(PControllerManager), typeof(PController_BrainInput) };
            types.AddRange(parts);
            var go = New(name, types.ToArray());
            var mgr = go.GetComponent<PControllerManager>();
            mgr.bodyType = bodyType;
            mgr.headTransform = At(go, "Head", Vector3.zero, typeof(CameraPoint));
            mgr.headCameraPoint = mgr.headTransform.GetComponent<CameraPoint>();
            return go;
        }

        public static void BuildPrefabs()
        {
            Leech();
            Defender();
            var puffer = Body("Pufferfish", "pufferfish", typeof(PC_LookSimple), typeof(PC_SwimSimple), typeof(PC_Pufferfish_Brain), typeof(PC_Pufferfish_Animation), typeof(CharacterController));
            puffer.GetComponent<PC_SwimSimple>().swimSpeed = 1;
            At(puffer, "Model", Vector3.zero, typeof(MeshRenderer));
            Drone();
            Tile("Enemy Spawner").AddComponent<EnemySpawner>();
            New("Outpost", typeof(NetworkObject), typeof(SubBehaviour));
        }

        static void Leech()
        {
            var go = Body("Leech", "leech", typeof(PController_PosSync), typeof(PC_LookSimple), typeof(PC_SwimSimple), typeof(PC_Leech_Brain),
                typeof(PC_Leech_Attack), typeof(PC_Leech_Animation), typeof(CharacterController), typeof(AudioSource));
            go.GetComponent<Health>().initialMaxHp = 30;
            // Kinematic, so the tongue's trigger contacts reach the root: PosSync takes the sub the tongue is in.
            var rb = go.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            var cc = go.GetComponent<CharacterController>();
            cc.radius = 0.3f;
            cc.height = 0.6f;
            var attack = go.GetComponent<PC_Leech_Attack>();
            attack.mouth = At(go, "Mouth", new Vector3(0, 0, 0.4f));
            attack.holeSound = Clip("Leech Drill", 2);
            var brain = go.GetComponent<PC_Leech_Brain>();
            brain.audioSource = go.GetComponent<AudioSource>();
            brain.clipChaseStart = Clip("Leech Chase", 1.5f);
            var tongue = At(attack.mouth.gameObject, "Tongue", Vector3.zero, typeof(BoxCollider), typeof(SphereCollider), typeof(HurtBox)).gameObject;
            brain.tongue1 = tongue.GetComponent<BoxCollider>();
            brain.tongue1.center = new Vector3(0, 0, 0.3f);
            brain.tongue1.size = new Vector3(0.15f, 0.15f, 0.6f);
            brain.tongue2 = tongue.GetComponent<SphereCollider>();
            brain.tongue2.radius = 0.15f;
            brain.tongue1.isTrigger = brain.tongue2.isTrigger = true;
            brain.hurtBox = tongue.GetComponent<HurtBox>();
            brain.hurtBox.damage = 3;
            // The model's head points its up axis forward; the body segments trail down from it.
            var anim = go.GetComponent<PC_Leech_Animation>();
            anim.head = At(go, "Model Head", Vector3.zero, typeof(MeshRenderer));
            anim.head.localRotation = Quaternion.Euler(90, 0, 0);
            anim.teeth = At(anim.head.gameObject, "Teeth", new Vector3(0, 0.4f, 0), typeof(MeshRenderer));
            anim.segments = new List<Transform>();
            for (int i = 1; i <= 4; i++) anim.segments.Add(At(go, "Segment " + i, new Vector3(0, 0, -0.3f * i), typeof(MeshRenderer)));
            anim.grindSource = Audio(At(go, "Grind", Vector3.zero).gameObject, Clip("Leech Grind", 3));
            anim.gloopA = 0.5f;
            anim.gloopB = 2.5f;
        }

        /// <summary>A stationary guard: its neck is four bones under an armature scaled 100 (a bone's step of 0.01 is a
        /// unit); the head camera point turns by its own look controller and is put at headOffsetWP each frame.</summary>
        static void Defender()
        {
            var go = Body("Defender", "defender", typeof(PC_Defender_Brain), typeof(PC_Defender_Attack), typeof(PC_Defender_Animation), typeof(AudioSource), typeof(CapsuleCollider));
            go.GetComponent<Health>().initialMaxHp = 50;
            go.GetComponent<CapsuleCollider>().center = Vector3.up;
            go.GetComponent<PControllerManager>().headTransform.gameObject.AddComponent<PC_LookSimple>();
            var hum = go.GetComponent<AudioSource>();
            hum.clip = Clip("Defender Hum", 4);
            hum.loop = true;
            var anim = go.GetComponent<PC_Defender_Animation>();
            anim.headOffsetWP = new Vector3(0, 3, 0);
            var bone = At(go, "Armature", Vector3.zero);
            bone.localScale = Vector3.one * 100;
            anim.bones = new List<Transform>();
            for (int i = 0; i < 4; i++) anim.bones.Add(bone = At(bone.gameObject, "Bone " + i, i == 0 ? Vector3.zero : Vector3.up * 0.01f));
            go.GetComponent<PC_Defender_Attack>().hitSfxSource = At(go, "Hit Sfx", Vector3.zero, typeof(AudioSource)).GetComponent<AudioSource>();
        }

        /// <summary>A drone a player flies: its camera point takes its owner's view over the body's, the physics proxy
        /// leaves the hierarchy, the model's animator spins the propeller; with no owner for two seconds it goes.</summary>
        static void Drone()
        {
            var go = Body("Drone", "drone", typeof(PController_PosSync), typeof(PC_LookSimple), typeof(PC_Drone_Movement), typeof(PC_Drone_Animation), typeof(DestroyOwnerless), typeof(BoxCollider));
            var mgr = go.GetComponent<PControllerManager>();
            mgr.headCameraPoint.isActive = mgr.headCameraPoint.onlyIfOwner = mgr.headCameraPoint.allowsActions = true;
            mgr.headCameraPoint.priority = 20;
            mgr.animator = At(go, "Model", Vector3.zero, typeof(Animator), typeof(MeshRenderer)).GetComponent<Animator>();
            go.GetComponent<PC_Drone_Animation>().propeller = At(mgr.animator.gameObject, "Propeller", new Vector3(0, 0.2f, 0), typeof(MeshRenderer));
            mgr.physicsProxy = At(go, "Physics Proxy", Vector3.zero, typeof(CharacterController)).GetComponent<CharacterController>();
            mgr.physicsProxy.radius = 0.25f;
            mgr.physicsProxy.height = 0.4f;
            go.GetComponent<BoxCollider>().size = new Vector3(0.5f, 0.3f, 0.5f);
            var move = go.GetComponent<PC_Drone_Movement>();
            move.moveSpeed = 2;
            move.runSpeed = 4;
        }

        static SubTiler.TilerPiece Piece(int id, int x, int y, int z, TilePieceRotation rot = TilePieceRotation.ZPlus, Vector3Int? grid = null, params SubTileData[] data)
            => new SubTiler.TilerPiece { id = grid == null ? id : SubSpawner.ID_GRID, gridId = id, gridSize = grid ?? default, pos = new Vector3Int(x, y, z), rot = rot, data = new List<SubTileData>(data) };

        /// <summary>A closed hut of 2 x 2 cells (floor, roof, four walls); the leech's spawner lies in front of it, toward
        /// the starter sub, and the defender's on its roof.</summary>
        static List<SubTiler.TilerPiece> OutpostPieces()
        {
            Vector3Int two = new Vector3Int(2, 1, 2), row = new Vector3Int(2, 1, 1);
            return new List<SubTiler.TilerPiece>
            {
                Piece(StarterSub.Floor, 0, 0, 0, grid: two),
                Piece(StarterSub.Floor, 0, 1, 0, grid: two),
                Piece(StarterSub.Wall, 0, 0, 1, grid: row),
                Piece(StarterSub.Wall, 1, 0, 0, TilePieceRotation.ZMinus, row),
                Piece(StarterSub.Wall, 1, 0, 1, TilePieceRotation.XPlus, row),
                Piece(StarterSub.Wall, 0, 0, 0, TilePieceRotation.XMinus, row),
                Piece(SpawnerTile, 0, 0, -3),
                Piece(SpawnerTile, 1, 1, 1, TilePieceRotation.ZMinus, data: new EnemySpawnerTileData { enemyId = 2 }),
            };
        }

        /// <summary>The Game scene's part: the sight masks (what blocks a creature's sight: the player subs' hull layer,
        /// which RenderedSubTile gives their tiles), the strike's sound, the outpost's spawner and the pufferfish's
        /// delayed spawn.</summary>
        public static void Scene(Stuff stuff)
        {
            stuff.enemySightMask = stuff.enemySightMaskNoTerrain = 1 << 15;
            stuff.clipHit = Clip("Hit", 0.3f);
            var go = Scenes.Go("Outpost Spawner", null, typeof(NetworkObject));
            go.transform.position = Outpost;
            var spawner = go.AddComponent<SubSpawner>();
            spawner.subPrefab = Assets.Find<GameObject>("Outpost");
            spawner.pieces = OutpostPieces();
            spawner.centerOfMass = new Vector3(0.5f, 0.5f, 0.5f);
            spawner.debug_label = "Outpost";
            spawner.initialHoles = new List<Transform>();
            var puffer = Scenes.Go("Pufferfish Spawn", null, typeof(NetworkObject)).AddComponent<DelayedEnemySpawn>();
            puffer.transform.position = Outpost + new Vector3(6, 2, 0);
            puffer.id = 3;
        }
    }
}

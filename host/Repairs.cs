using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using static Host.Prefabs;

namespace Host
{
    /// <summary>Repairs: on the networked body the sprayer controller (welds the holes it aims at while ADS is held with
    /// the Sprayer Gun) and the pneumatic drill controller (charges on Select with the Hand Drill, strikes at the aim and
    /// repairs a mech failure it hits); the Sprayer Gun is a blowtorch with its tip, flames and sounds; the Hand Drill
    /// has its bit and charge bar; the drill's strike effect and the rock it mines. In the Game scene the drill takes the
    /// cursor's reticle and the game's mixer, hand tools reach what lies on the default layers, and a few rocks lie off the
    /// starter sub's side. Art is blank.</summary>
    public static class Repairs
    {
        /// <summary>A source in the world that waits to be played, looping or not.</summary>
        static AudioSource Audio(GameObject go, AudioClip clip, bool loop)
        {
            var source = Prefabs.Audio(go, clip);
            (source.loop, source.spatialBlend) = (loop, 1);
            return source;
        }

        /// <summary>A serialized private field, as the inspector sets it.</summary>
        static void Serialized(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

        /// <summary>The tool controllers on the networked body; they take look input over PController_Look while aiming.</summary>
        public static void Body(GameObject go, PControllerManager mgr)
        {
            var sprayers = go.AddComponent<PController_Sprayers>();
            sprayers.priority = 20;
            sprayers.handCollisionMask = Physics.DefaultRaycastLayers;
            var drill = go.AddComponent<PController_PneumaticDrill>();
            drill.priority = 20;
            drill.whirringSound = Clip("Drill Whirr", 2);
            drill.releaseSound = Clip("Drill Release", 0.5f);
            drill.clipCharged = Clip("Drill Charged", 0.3f);
        }

        public static void BuildPrefabs()
        {
            // The sprayer: a blowtorch whose flame comes out of its tip along the item's forward.
            var sprayer = Assets.Find<GameObject>("Item Sprayer Gun");
            var tip = Part(sprayer, "TipPoint", new Vector3(0, 0.05f, 0.3f));
            var torch = sprayer.AddComponent<BlowTorchBehavior>();
            torch.tipPos = tip.transform;
            torch.particlesFiring = Part(tip, "Flame", Vector3.zero, typeof(TwoLayerParticleSystem)).GetComponent<TwoLayerParticleSystem>();
            (torch.particlesFiring.rate, torch.particlesFiring.lifetime, torch.particlesFiring.speed, torch.particlesFiring.spread) = (60, 0.2f, 3, 10);
            torch.particlesIdle = Part(tip, "Pilot Flame", Vector3.zero, typeof(TwoLayerParticleSystem)).GetComponent<TwoLayerParticleSystem>();
            (torch.particlesIdle.rate, torch.particlesIdle.lifetime, torch.particlesIdle.speed, torch.particlesIdle.gravity) = (10, 0.3f, 0.1f, -1);
            torch.audioTorchBase = Audio(sprayer, Clip("Torch Base", 3), false);
            (torch.torchBaseTimeLoopStart, torch.torchBaseTimeLoopEnd) = (0.5f, 2.5f);
            torch.audioFireClicks = Audio(sprayer, Clip("Torch Clicks", 1), true);

            // The drill: its bit sinks and turns as it charges; the bar over it fills.
            var handDrill = Assets.Find<GameObject>("Item Hand Drill");
            Part(handDrill, "DrillBit", new Vector3(0, 0, 0.25f), typeof(MeshRenderer));
            var barGo = Part(handDrill, "ProgressBar", new Vector3(0, 0.12f, 0));
            var bar = barGo.AddComponent<MeshProgressBar>();
            var bg = Part(barGo, "Background", Vector3.zero, typeof(MeshRenderer));
            bg.transform.localScale = new Vector3(0.12f, 0.02f, 1);
            var mask = Part(barGo, "Mask", new Vector3(0, 0, -0.001f), typeof(MeshRenderer));
            mask.transform.localScale = bg.transform.localScale;
            Serialized(bar, "background", bg);
            Serialized(bar, "mask", mask);

            var strike = Prefabs.New("Drill Strike", typeof(MeshRenderer));
            strike.transform.localScale = Vector3.one * 0.1f;
            var bang = strike.AddComponent<AudioSource>();
            (bang.clip, bang.spatialBlend) = (Clip("Drill Strike", 0.4f), 1);
            strike.AddComponent<AutoDisable>().limit = 0.4f;
            Assets.Find<GameObject>("Human").GetComponent<PController_PneumaticDrill>().strikeEffectsPrefab = strike;

            // A rock the drill mines: solid, so a strike lands on it; hidden until the drill reveals it.
            var rock = Prefabs.New("Mineable");
            rock.AddComponent<Mineable>();
            Box(rock, Vector3.one * 0.6f, false);
            Model(rock, "Model", Vector3.zero, Mat("Rock"));
        }

        /// <summary>After the cursor and the audio system exist.</summary>
        public static void BuildGame(Stuff stuff, CursorManager cursor)
        {
            stuff.handInteractLayerMask = Physics.DefaultRaycastLayers;
            var drill = stuff.humanPrefab.GetComponent<PController_PneumaticDrill>();
            drill.reticle = (Texture2D)cursor.reticleTexture;
            drill.mixer = Object.FindObjectOfType<AudioSystem>().mixer;
            stuff.mineablePrefab = Assets.Find<GameObject>("Mineable");
            var rocks = Scenes.Go("Mineables", null, typeof(FishNet.Object.NetworkObject)).AddComponent<MineableManager>();
            rocks.transform.position = new Vector3(7, 0, 3); // off the starter sub's right side, a short swim from its airlock, clear of its course
            rocks.spots = new List<Vector3> { Vector3.zero, new Vector3(0.5f, 0.8f, 1.2f), new Vector3(-0.3f, -0.6f, 2.2f) };
        }
    }
}

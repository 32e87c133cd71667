using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using static Host.Scenes;
using static Host.Prefabs;

namespace Host
{
    /// <summary>The body's vitals: breathing, the health manager with its death camera, the dead pose and its effects;
    /// in the Game scene the health bar and the oxygen gauges. Art is blank.</summary>
    public static class Vitals
    {

        /// <summary>On the networked body (its root AudioSource plays the drown and hurt sounds): the death camera, a
        /// ghost only others see, orbits the body's root while it is dead; the character's "Dead" state sounds the fall.</summary>
        public static void Body(GameObject go, PControllerManager mgr)
        {
            var oxygen = go.AddComponent<PController_Oxygen>();
            oxygen.audioSource = go.GetComponent<AudioSource>();
            oxygen.clipDrown = Clip("Drown", 1);
            var health = go.AddComponent<PController_HealthMgr>();
            health.priority = 80;
            health.clipHurt = Clip("Hurt", 0.4f);
            var cam = Go("Death Camera", go.transform, typeof(CameraPoint), typeof(MeshRenderer));
            cam.SetActive(false);
            health.deathCamera = cam.GetComponent<CameraPoint>();
            health.deathCamera.priority = 20;
            health.deathCamera.isActive = health.deathCamera.onlyIfOwner = true;

            mgr.animator.runtimeAnimatorController = new RuntimeAnimatorController().State("Alive").State("Dead", 2, false)
                .Transition("Alive", "Dead", when: a => a.GetBool("IsDead")).Transition("Dead", "Alive", when: a => !a.GetBool("IsDead"));
            mgr.animator.gameObject.AddComponent<AudioSource>().playOnAwake = false;
            mgr.animator.gameObject.AddComponent<AnimationEffects>().animEffects = new List<AnimationEffects.AnimEffects> { new AnimationEffects.AnimEffects {
                stateName = "Dead", effects = new List<AnimationEffects.Effect> { new AnimationEffects.Effect { time = 0.4f, clip = Clip("Body Fall", 0.5f), clipVolume = 1 } } } };
        }

        /// <summary>The health bar at the bottom left; over it the lungs and the suit tank gauges, and the out-of-oxygen
        /// mark; the whole screen darkens while out of air.</summary>
        public static void BuildGame()
        {
            var hud = Canvas("Vitals Canvas", null, 9).transform;
            var ui = Go("Vitals UI", hud).AddComponent<OxygenUI>();
            ui.o2black = Stretch("O2 Black", hud).gameObject.AddComponent<RawImage>();
            ui.o2black.color = Color.clear;
            var bar = Rect("Health", hud, Vector2.zero, new Vector2(170, 40), new Vector2(300, 24), typeof(RawImage)).GetComponent<RawImage>();
            ui.gameObject.AddComponent<HealthUI>().img = bar;
            Image Gauge(string name, float x, bool fill)
            {
                var img = Rect(name, hud, Vector2.zero, new Vector2(x, 110), new Vector2(40, 80), typeof(Image)).GetComponent<Image>();
                img.color = fill ? new Color(0.3f, 0.8f, 1f) : new Color(0, 0, 0, 0.5f);
                if (fill) (img.type, img.fillMethod) = (Image.Type.Filled, Image.FillMethod.Vertical);
                img.enabled = false;
                return img;
            }
            (ui.lungsbg, ui.lungsfg, ui.tankbg, ui.tankfg) = (Gauge("Lungs", 40, false), Gauge("Lungs Fill", 40, true), Gauge("Tank", 90, false), Gauge("Tank Fill", 90, true));
            ui.outofoxygen = Gauge("Out Of Oxygen", 140, false);
            ui.outofoxygen.color = Color.red;
        }
    }
}

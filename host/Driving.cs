using System;
using System.Collections.Generic;
using FishNet.Object;
using TMPro;
using UnityEngine;
using static Host.Prefabs;

namespace Host
{
    /// <summary>Driving the sub: the Sub prefab's SubPhysics with the rigidbody proxy it spawns; the driver's station
    /// (tile 6): the driver's seat whose camera is the radar's orbit view, the levers, wheel, displays and the persistent
    /// mode switch, the radar with the sub model and course marker; the engine (tile 30) and the periscope (tile 31);
    /// radar pips on the creatures. A tile's cell spans y 0..1 and x, z ±0.5; its console faces +z. Art is blank.</summary>
    public static class Driving
    {
        public const int StationTile = 6, EngineTile = 30, PeriscopeTile = 31;

        public static void BuildPrefabs()
        {
            var proxy = Prefabs.New("Sub Rigidbody");
            proxy.AddComponent<NetworkObject>();
            proxy.AddComponent<Rigidbody>().linearDamping = 0.2f; // the water's drag: full throttle levels off at 10 units a second
            proxy.AddComponent<SubCollisionDetector>();
            // The starter sub's hull in tile space (the root sits at -centerOfMass): the floor's bottom to the roof's top, wall to
            // wall, the airlock (cell (4, 0, 4)) included, so that none of the sub's own tiles stands in its way as it turns.
            // On Ignore Raycast: it takes part in collisions only, and the project's settings let the bodies walking inside pass it.
            var hull = Prefabs.Child(proxy, "Piece Phys Root").AddComponent<BoxCollider>();
            hull.gameObject.layer = 2;
            (hull.center, hull.size) = (new Vector3(2.5f, 0.45f, 2), new Vector3(6.1f, 1.1f, 5.1f));
            var sub = Assets.Find<GameObject>("Sub");
            var physics = sub.AddComponent<SubPhysics>();
            physics.rbProxyPrefab = proxy;
            physics.acceleration = new Vector3(1, 1, 2);
            physics.bobStrength = 0.01f;
            physics.crashClips = new List<AudioClip> { Clip("Crash A", 2), Clip("Crash B", 2) };
            physics.crashAudioSource = Part(sub, "Crash Audio", Vector3.zero, typeof(AudioSource)).GetComponent<AudioSource>();
            Station(Assets.Find<GameObject>("Tile Driver's Station"));
            Engine();
            Periscope();
            foreach (var name in new[] { "Leech", "Defender", "Pufferfish" })
                Model(Assets.Find<GameObject>(name), "Radar Pip", Vector3.zero).gameObject.AddComponent<LiveRadarPip>().GetComponent<Renderer>().sharedMaterial = Mat("Radar Pip");
        }

        static RectTransform Rect(Transform parent, string name, Vector2 size)
        {
            var rt = Scenes.Rect(name, parent, new Vector2(0.5f, 0.5f), Vector2.zero, size);
            return rt;
        }

        static void Station(GameObject tile)
        {
            tile.AddComponent<PoweredTileBehavior>();
            // The radar: its camera captures the surroundings; the model it shows is scaled by the orbit view's zoom.
            var radarGo = Part(tile, "Radar", new Vector3(0, 0.6f, 0.25f), typeof(Camera), typeof(AudioSource));
            var radar = radarGo.AddComponent<Prototype_RadarCamCubemapExtras>();
            radar.mesh = new Mesh { name = "Radar Dot" };
            radar.dotInstanceCubeMapShader = Shader.Find("Radar Dots");
            radar.pingSound = Clip("Radar Ping", 1);
            radar.radarMaterialProps.Add(new Prototype_RadarCamCubemapExtras.RadarMaterialProps { color = new Color(0.2f, 1, 0.4f), dotSize = 1, pulsePeriod = 1 });
            var model = Part(radarGo, "Radar Model", Vector3.zero);
            var subModel = Model(model, "Sub Model", Vector3.zero).transform;
            subModel.localScale = Vector3.one * 0.05f;
            var marker = Model(model, "Course Marker", Vector3.zero).gameObject.AddComponent<SubPredictionMarker>();
            marker.subModel = subModel;
            marker.dist = 0.05f;
            Part(radarGo, "Radar Glass", Vector3.zero, typeof(TransparentToPing)).AddComponent<BoxCollider>().size = Vector3.one * 0.3f;

            // The radar view comes first in the tile, so the driver's seat takes it as its camera point.
            var view = Part(tile, "Radar View", new Vector3(0, 0.7f, -0.1f), typeof(CameraPoint));
            view.transform.SetAsFirstSibling();
            var cp = view.GetComponent<CameraPoint>();
            cp.priority = 20;
            cp.hideHotbar = true;
            var orbit = view.AddComponent<Prototype_OrbitCam>();
            orbit.target = model.transform;
            orbit.radar = radar;
            orbit.camDist = 0.4f;

            var seat = Seat<DriversSeat>(Part(tile, "Seat", new Vector3(0, 0, -0.25f)), "Drive", null, false, "Taken");
            var overlay = Scenes.Canvas("Water Overlay", seat.transform);
            overlay.renderMode = RenderMode.WorldSpace;
            overlay.transform.localPosition = new Vector3(-0.3f, 0.75f, 0.45f);
            overlay.transform.localScale = Vector3.one * 0.002f;
            seat.overlayCanvas = overlay.gameObject;
            var bar = Rect(overlay.transform, "Water Bar", new Vector2(40, 116));
            bar.gameObject.AddComponent<UnityEngine.UI.Image>().color = new Color(0, 0, 0, 0.6f);
            seat.barFg = Rect(bar, "Water Level", new Vector2(24, 0));
            seat.barFg.gameObject.AddComponent<UnityEngine.UI.Image>().color = new Color(0.2f, 0.5f, 1, 0.9f);
            seat.airlockMarker = Rect(bar, "Airlock Marker", new Vector2(40, 2));
            seat.airlockMarker.gameObject.AddComponent<UnityEngine.UI.Image>().color = Color.red;

            Part(tile, "Throttle Lever", new Vector3(0.2f, 0.45f, 0.1f), typeof(MeshRenderer)).AddComponent<ThrottleLever>().maxOffset = new Vector3(0, 0, 0.08f);
            Part(tile, "Rise Lever", new Vector3(-0.2f, 0.45f, 0.1f), typeof(MeshRenderer)).AddComponent<RiseLever>().maxOffset = new Vector3(0, 0.08f, 0);
            Part(tile, "Zoom Lever", new Vector3(0.28f, 0.5f, 0.15f), typeof(MeshRenderer)).AddComponent<ZoomLever>().maxOffset = new Vector3(0, 0, 0.05f);
            var wheel = Part(tile, "Wheel", new Vector3(0, 0.45f, 0.05f), typeof(MeshRenderer)).AddComponent<TurningWheel>();
            wheel.speed = 90;
            wheel.handSpot = Part(wheel.gameObject, "Hand Spot", new Vector3(-0.12f, 0, 0)).transform;

            var dash = Scenes.Canvas("Dashboard", tile.transform);
            dash.renderMode = RenderMode.WorldSpace;
            dash.transform.localPosition = new Vector3(0.15f, 0.7f, 0.45f);
            dash.transform.localScale = Vector3.one * 0.001f;
            Scenes.Text("Speed", Rect(dash.transform, "Speed Display", new Vector2(120, 60)), "00").gameObject.AddComponent<SpeedDisplay>();
            Part(tile, "Water Gauge", new Vector3(-0.35f, 0.3f, 0.45f), typeof(MeshRenderer), typeof(WaterDisplay)).transform.localScale = new Vector3(0.05f, 0.4f, 0.05f);

            var sw = Part(tile, "Mode Switch", new Vector3(0.35f, 0.55f, 0.4f), typeof(AudioSource));
            Box(sw, Vector3.one * 0.12f);
            var mode = sw.AddComponent<DrivingModeSwitch>();
            (mode.matOn, mode.matOff) = (Mat("Neon On"), Mat("Neon Off"));
            (mode.clipOn, mode.clipOff) = (Clip("Switch On", 0.3f), Clip("Switch Off", 0.3f));
            mode.indicator = Model(sw, "Indicator", new Vector3(0, 0.08f, 0));
            mode.pole = Model(sw, "Pole", Vector3.zero).transform;
        }

        /// <summary>The engine: four cylinders, each with its failure part.</summary>
        static void Engine()
        {
            var tile = Tile("Engine");
            tile.AddComponent<PoweredTileBehavior>();
            var engine = tile.AddComponent<EngineBehavior>();
            engine.cylinders = new List<Transform>();
            for (int i = 0; i < 4; i++)
            {
                var x = -0.3f + 0.2f * i;
                engine.cylinders.Add(Model(tile, "Cylinder " + i, new Vector3(x, 0.4f, 0)).transform);
                MechFailure(tile, "Failure " + i, new Vector3(x, 0.7f, 0), 0.15f);
            }
        }

        /// <summary>The periscope: a seat whose camera point sits in the turning head above the roof, with its spotlight.</summary>
        static void Periscope()
        {
            var tile = Tile("Periscope");
            Model(tile, "Tube", new Vector3(0, 0.8f, 0));
            var head = Part(tile, "Head", new Vector3(0, 1.4f, 0));
            var cp = Part(head, "Periscope Camera", Vector3.zero, typeof(CameraPoint)).GetComponent<CameraPoint>();
            cp.priority = 20;
            cp.hideHotbar = true;
            var light = Part(head, "Spot Light", Vector3.zero, typeof(Light)).GetComponent<Light>();
            light.type = LightType.Spot;
            (light.range, light.intensity, light.spotAngle, light.innerSpotAngle) = (40, 2, 50, 30);
            var periscope = tile.AddComponent<PeriscopeBehaviour>();
            periscope.camControlPoint = cp;
            periscope.spotLight = light;
            Seat<Seat>(Part(tile, "Seat", new Vector3(0, 0, -0.3f)), "Use Periscope", null, false, "Taken").cameraPoint = cp;
        }
    }
}

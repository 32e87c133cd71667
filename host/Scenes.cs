/*
 * Builds each scene in code: Register pairs the names "MainMenu" and "Game" with BuildMainMenu and
 * BuildGame, and each builder creates that scene's objects and fills their fields with the values
 * an inspector would set. The public helpers (Go, Rect, Stretch, Text, Canvas, MainCamera) are
 * shared with other builders, such as StarterSub.Spawner. The main menu builder first makes the
 * network manager and the connection overlay, each only when none exists yet, and passes the
 * finished menu to Body.BuildMainMenu. The game builder creates Stuff, the HUD canvas and the
 * cursor first, then passes them to each module's BuildGame in a fixed order.
 */
using System;
using System.Collections.Generic;
using FishNet;
using FishNet.Managing;
using FishNet.Managing.Transporting;
using FishNet.Transporting.Multipass;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Host
{
    /// <summary>The scene builders: each creates its scene's objects with the field values an inspector would set. Art is blank.</summary>
    public static class Scenes
    {
        /// <summary>
        /// Pairs each scene name with its builder through SceneManager.RegisterBuilder; this class
        /// gives no builder to any other scene name.
        /// </summary>
        public static void Register()
        {
            SceneManager.RegisterBuilder("MainMenu", BuildMainMenu);
            SceneManager.RegisterBuilder("Game", BuildGame);
        }

        /// <summary>
        /// Makes a GameObject with the listed components already added. With a parent,
        /// worldPositionStays false leaves the local position, rotation and scale at their
        /// defaults, so the object sits at the parent's origin; without one it stays at the scene
        /// root.
        /// </summary>
        public static GameObject Go(string name, Transform parent = null, params Type[] components)
        {
            var go = new GameObject(name, components);
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// Makes a UI box of fixed size pinned to one anchor point of the parent. The object is
        /// created with a RectTransform so that the cast of transform holds, and the extra
        /// components are added after the layout is set.
        /// </summary>
        public static RectTransform Rect(string name, Transform parent, Vector2 anchor, Vector2 position, Vector2 size, params Type[] components)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            // With both anchors on one point, sizeDelta is the box's real size and
            // anchoredPosition is the offset of its centre from that point, because the pivot
            // stays at its default of (0.5, 0.5).
            rt.anchorMin = rt.anchorMax = anchor;
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
            foreach (var c in components) go.AddComponent(c);
            return rt;
        }

        public static RectTransform Stretch(string name, Transform parent)
        {
            // Fills the parent exactly: the anchors span (0, 0) to (1, 1), and with zero size and
            // position the edges sit on the parent's edges and follow them when the parent
            // resizes.
            var rt = Rect(name, parent, Vector2.zero, Vector2.zero, Vector2.zero);
            rt.anchorMax = Vector2.one;
            return rt;
        }

        public static TMP_Text Text(string name, Transform parent, string text)
        {
            // The text is stretched over its parent, so a label covers the whole button or panel
            // it is placed in.
            var t = Stretch(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            t.text = text;
            return t;
        }

        public static Canvas Canvas(string name, Transform parent = null, int sortingOrder = 0)
        {
            // The RectTransform is given at creation so the Canvas sits on a UI object. renderMode
            // stays at Unity's default, Screen Space Overlay, unless the caller changes it. Among
            // overlay canvases a higher sortingOrder draws on top, so the connection overlay (100)
            // covers the HUD (10), which covers the default (0).
            var canvas = Go(name, parent, typeof(RectTransform)).AddComponent<Canvas>();
            canvas.sortingOrder = sortingOrder;
            return canvas;
        }

        public static Camera MainCamera(Vector3 position)
        {
            var cam = Go("Main Camera", null, typeof(Camera), typeof(AudioListener)).GetComponent<Camera>();
            // Camera.main finds the camera by the MainCamera tag. Rotation stays at identity, so
            // the camera looks along +Z, and the world-space menu canvas is placed on that
            // assumption.
            cam.tag = "MainCamera";
            cam.transform.position = position;
            return cam;
        }

        /// <summary>
        /// A menu button: a dark translucent Image, a Clickable2 with its clicked colour, and the
        /// label as stretched text on top.
        /// </summary>
        static Clickable2 Button(string label, Transform parent, Vector2 anchor, Vector2 position, Vector2 size)
        {
            var rt = Rect("Button " + label, parent, anchor, position, size, typeof(Image));
            rt.GetComponent<Image>().color = new Color(0.1f, 0.2f, 0.3f, 0.9f);
            var c = rt.gameObject.AddComponent<Clickable2>();
            c.colorClicked = new Color(0.3f, 0.7f, 0.9f, 1f);
            Text("Text", rt, label);
            return c;
        }

        static void NetworkManagerObject()
        {
            // Returns early while a NetworkManager is still found, so loading the main menu again
            // adds no second one.
            if (InstanceFinder.NetworkManager != null) return;
            var go = Go("NetworkManager", null, typeof(NetworkManager), typeof(TransportManager), typeof(Multipass), typeof(FishySteamworks.FishySteamworks));
            var multipass = go.GetComponent<Multipass>();
            // Multipass gets FishySteamworks as its one transport, and the TransportManager is
            // pointed at Multipass. The network manager therefore reaches FishySteamworks through
            // Multipass.
            multipass.Transports.Add(go.GetComponent<FishySteamworks.FishySteamworks>());
            go.GetComponent<TransportManager>().Transport = multipass;
        }

        /// <summary>The connection messages overlay with its OK button; it keeps itself across scene loads.</summary>
        static void ConnectionManagerObject()
        {
            // Returns early when a ConnectionManager instance exists, so loading the menu again
            // does not stack a second overlay.
            if (ConnectionManager.instance != null) return;
            var canvas = Canvas("Connection Canvas", null, 100);
            var cm = canvas.gameObject.AddComponent<ConnectionManager>();
            cm.canvas = canvas;
            cm.bg = Stretch("Background", canvas.transform).gameObject.AddComponent<RawImage>();
            cm.bgVignette = Stretch("Vignette", canvas.transform).gameObject.AddComponent<Image>();
            cm.text = Text("Message", canvas.transform, "");
            // The OK button has no Image of its own. Its look comes from the four stretched layers
            // under Content, which UGUI draws in sibling order: the shadow first and the text
            // last, on top.
            var ok = Rect("Button OK", canvas.transform, new Vector2(0.5f, 0.5f), new Vector2(0, -120), new Vector2(300, 70));
            cm.buttonOk = ok.gameObject.AddComponent<Clickable>();
            cm.buttonOk.content = Stretch("Content", ok).gameObject;
            cm.buttonOk.bgShadow = Stretch("Shadow", cm.buttonOk.content.transform).gameObject.AddComponent<Image>();
            cm.buttonOk.bgOuter = Stretch("Outer", cm.buttonOk.content.transform).gameObject.AddComponent<Image>();
            cm.buttonOk.bgMid = Stretch("Mid", cm.buttonOk.content.transform).gameObject.AddComponent<Image>();
            cm.buttonOk.bgInner = Stretch("Inner", cm.buttonOk.content.transform).gameObject.AddComponent<Image>();
            cm.buttonOk.text = Text("Text", cm.buttonOk.content.transform, "OK");
            cm.buttonOk.primaryColorDefault = new Color(0.1f, 0.2f, 0.3f);
            cm.buttonOk.primaryColorHovered = new Color(0.2f, 0.4f, 0.6f);
            cm.buttonOk.primaryColorClicked = new Color(0.3f, 0.7f, 0.9f);
            // The chained assignment makes all three secondary colours black, so only the primary
            // colour changes on hover and click.
            cm.buttonOk.secondaryColorDefault = cm.buttonOk.secondaryColorHovered = cm.buttonOk.secondaryColorClicked = Color.black;
        }

        static void BuildMainMenu()
        {
            NetworkManagerObject();
            ConnectionManagerObject();
            var cam = MainCamera(new Vector3(0, 1, -10));

            var stuff = Go("MainMenuSceneStuff", null, typeof(AudioSource));
            var music = stuff.GetComponent<AudioSource>();
            music.clip = Prefabs.Clip("MenuMusic", 96f);
            music.loop = true;
            stuff.AddComponent<MainMenuSceneStuff>().music = music;

            var rng = new System.Random(7);
            for (int i = 0; i < 6; i++)
            {
                var fishGo = Go("Fish " + i, null);
                // Fish i is placed at x = -5 + 3i, y = -2 + i % 3, z = 6 + i. For example, fish 4
                // sits at (7, -1, 10), so the six fish spread from x -5 to 10 and step back in
                // depth.
                fishGo.transform.position = new Vector3(-5 + 3 * i, -2 + i % 3, 6 + i);
                Go("Body", fishGo.transform, typeof(MeshRenderer));
                var fish = fishGo.AddComponent<FishBehavior>();
                // xOffset is read back from the position just set, and swimDist rises from 6 to 11
                // with i.
                fish.xOffset = fishGo.transform.position.x;
                fish.swimDist = 6 + i;
                // Even fish get two trigger times; fish 2, for example, triggers at 6 and 22. Odd
                // fish get an empty list rather than null.
                fish.triggerTimes = i % 2 == 0 ? new List<float> { 4f + i, 20f + i } : new List<float>();
                fish.lightColor = new Color(0.2f, 0.4f, 1f);
                fish.lightTriggerColor = new Color(0.4f, 1f, 1f);
                fish.lightRange = 2;
                fish.lightTriggerRange = 6;
            }
            for (int i = 0; i < 4; i++)
            {
                var wormGo = Go("Glow Worm " + i, null);
                // The four worms stand in a row at x -6, -2, 2 and 6, at height -4 and depth 8.
                wormGo.transform.position = new Vector3(-6 + 4 * i, -4, 8);
                Go("Body", wormGo.transform, typeof(MeshRenderer));
                var light = Go("Light", wormGo.transform, typeof(Light)).GetComponent<Light>();
                light.color = new Color(0.1f, 0.5f, 0.1f);
                light.intensity = 0.3f;
                light.range = 1.5f;
                var worm = wormGo.AddComponent<GlowWormBehavior>();
                // Worm i triggers at 2 + 3i and 30 + 3i, so worm 1 triggers at 5 and 33 and each
                // worm starts 3 after the one before.
                worm.triggerTimes = new List<float> { 2f + 3 * i, 30f + 3 * i };
            }

            // A world-space canvas 2.5 before the camera that fills its view, so each button shows where a screen canvas
            // would put it and the menu body can look and reach at the point under the pointer.
            var menuCanvas = Canvas("Menu Canvas");
            (menuCanvas.renderMode, menuCanvas.worldCamera) = (RenderMode.WorldSpace, cam);
            var canvas = (RectTransform)menuCanvas.transform;
            (canvas.position, canvas.sizeDelta) = (cam.transform.position + cam.transform.forward * 2.5f, new Vector2(Screen.width, Screen.height));
            // At distance d, a vertical field of view f shows a height of 2 d tan(f / 2); dividing
            // that by Screen.height makes one canvas unit one screen pixel. For example, f = 60
            // and 1080 rows give 2 * 2.5 * 0.577 / 1080 ≈ 0.00267 world units per pixel. The width
            // fits as well while the camera's aspect equals the screen's.
            canvas.localScale = Vector3.one * (2 * 2.5f * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) / Screen.height);
            var menuGo = Stretch("MainMenu", canvas).gameObject;
            var menu = menuGo.AddComponent<MainMenu>();
            menu.contentMain = Stretch("Content Main", menuGo.transform).gameObject;
            var left = new Vector2(0, 0.5f);
            // Anchored at the left middle, each 400 x 70 button centred at x 260 has its left edge
            // 60 from the left. The rows at 100, 0 and -100 leave 30 between buttons.
            menu.buttonHost = Button("Host", menu.contentMain.transform, left, new Vector2(260, 100), new Vector2(400, 70));
            menu.buttonJoin = Button("Join", menu.contentMain.transform, left, new Vector2(260, 0), new Vector2(400, 70));
            menu.buttonExit = Button("Exit", menu.contentMain.transform, left, new Vector2(260, -100), new Vector2(400, 70));
            // The 600-wide join panel, centred at x 360, also starts 60 from the left, in line
            // with the main buttons.
            menu.contentJoin = Rect("Content Join", menuGo.transform, left, new Vector2(360, 0), new Vector2(600, 700)).gameObject;
            // Anchored at the panel's top-left, a centre of (200, -35) and a size of 400 x 70 put
            // the Back button's top-left corner exactly on the panel's.
            menu.buttonBack = Button("Back", menu.contentJoin.transform, new Vector2(0, 1), new Vector2(200, -35), new Vector2(400, 70));
            // Anchored at the bottom centre, the 900 x 80 banner centred 80 up spans from 40 to
            // 120 above the bottom edge.
            menu.steamWarningBg = Rect("Steam Warning", menuGo.transform, new Vector2(0.5f, 0), new Vector2(0, 80), new Vector2(900, 80), typeof(Image)).GetComponent<Image>();
            menu.steamWarningBg.color = new Color(0.5f, 0, 0, 0.8f);
            menu.steamWarningTxt = Text("Steam Warning Text", menu.steamWarningBg.transform, "Steam is not running: start Steam to host or join a game.");
            // Body.BuildMainMenu runs last, after every field of menu has been assigned.
            Body.BuildMainMenu(menu);
        }

        static void BuildGame()
        {
            MainCamera(new Vector3(0, 1, -10));
            var stuff = Go("Stuff").AddComponent<Stuff>();
            // namedSprites starts as an empty list before any module receives stuff.
            stuff.namedSprites = new List<Stuff.NamedSprite>();
            stuff.networkTransformProxyPrefab = Assets.Find<GameObject>("Network Transform Proxy");
            stuff.networkTransformProxyPrefabForReal = Assets.Find<GameObject>("Net Transform Proxy");
            // Hull.Scene receives stuff after its list and both proxy prefabs are set.
            Hull.Scene(stuff);
            Go("Definition Loaders", null, typeof(ItemDefinitionLoader), typeof(SubTileDefinitionLoader), typeof(EntityDefinitionLoader));
            Go("Session Info", null, typeof(FishNet.Object.NetworkObject), typeof(SessionInfo));
            // The starter sub's spawner stands at the world origin.
            StarterSub.Spawner(Vector3.zero);
            Enemies.Scene(stuff);
            var hud = Canvas("HUD Canvas", null, 10).transform;
            // The RawImage and ScreenFadeToBlack share one stretched object, so the fade covers
            // the whole HUD.
            var fade = Stretch("Fade To Black", hud).gameObject.AddComponent<RawImage>().gameObject.AddComponent<ScreenFadeToBlack>();
            var cursor = Stretch("Cursor", hud).gameObject.AddComponent<CursorManager>();
            // The decorator is a 32 x 32 RawImage anchored at the HUD's bottom-left corner, the
            // same size as the reticle texture below.
            cursor.cursorDecorator = Rect("Cursor Decorator", hud, Vector2.zero, Vector2.zero, new Vector2(32, 32), typeof(RawImage)).GetComponent<RawImage>();
            cursor.reticleTexture = new Texture2D(32, 32) { name = "Reticle" };
            // Each module then adds its own parts and receives only what it takes: stuff, the HUD
            // transform or the cursor. Repairs runs after the cursor exists and is the only module
            // given it.
            Body.BuildGame(stuff);
            Interaction.BuildGame(hud);
            Vitals.BuildGame();
            Inventory.BuildGame(stuff);
            Weapons.BuildGame(hud, stuff);
            Menus.BuildGame();
            DebugMenus.BuildGame();
            Repairs.BuildGame(stuff, cursor);
            Printing.BuildGame();
        }
    }
}

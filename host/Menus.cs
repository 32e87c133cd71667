using FishNet.Object;
using MetaVoiceChat;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using static Host.Scenes;

namespace Host
{
    /// <summary>The pause menus with their pages, the sound settings' mixer, the lobby row and per-player voice prefabs, and the main
    /// menu's dark backdrop, with the field values an inspector would set. Art is blank.</summary>
    public static class Menus
    {
        /// <summary>The mixer's exposed volume parameters (each also the settings key of its row) and the groups they drive.</summary>
        public static readonly (string label, string key, string group)[] Volumes =
            { ("Master", "volume_master", "Master"), ("Music", "volume_music", "Music"), ("Sound FX", "volume_sfx", "SoundFX"), ("Voice", "volume_voice", "Voice") };
        static readonly Color Idle = new Color(0.1f, 0.2f, 0.3f, 0.9f), Lit = new Color(0.3f, 0.7f, 0.9f, 1f);
        static readonly Vector2 Left = new Vector2(0, 0.5f), Top = new Vector2(0.5f, 1);

        static Clickable2 Button(string label, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, bool stay = false, bool toggle = false)
        {
            var rt = Rect("Button " + (label == "" ? "Mute" : label), parent, anchor, pos, size, typeof(Image));
            rt.GetComponent<Image>().color = Idle;
            var c = rt.gameObject.AddComponent<Clickable2>();
            c.colorClicked = Lit;
            c.stayClicked = stay;
            c.toggleOffOnClick = toggle;
            if (label != "") Text("Text", rt, label);
            return c;
        }

        static Image Icon(string name, Transform parent, Vector2 pos) => Rect(name, parent, Left, pos, new Vector2(40, 40), typeof(Image)).GetComponent<Image>();

        static TMP_Text Label(string text, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size) => Text("Text", Rect(text, parent, anchor, pos, size), text);

        /// <summary>A SliderBar: it reads the bar's position as its far corner, so the bar's pivot is its top right.</summary>
        static SliderBar Slider(Transform parent, Vector2 anchor, Vector2 pos, float width, int page)
        {
            var s = Rect("Slider", parent, anchor, pos, new Vector2(width, 30)).gameObject.AddComponent<SliderBar>();
            s.page = page;
            s.bar = Stretch("Bar", s.transform);
            s.bar.pivot = Vector2.one;
            s.bar.gameObject.AddComponent<Image>().color = Idle;
            s.pip = Rect("Pip", s.bar, Left, Vector2.zero, new Vector2(16, 40), typeof(Image));
            return s;
        }

        /// <summary>The lobby's player row and the per-player connection object that carries the voice.</summary>
        public static void BuildPrefabs()
        {
            var go = Prefabs.New("Player Row", typeof(RectTransform), typeof(Image));
            ((RectTransform)go.transform).sizeDelta = new Vector2(1000, 80);
            go.GetComponent<Image>().color = new Color(0, 0, 0, 0.5f);
            var row = go.AddComponent<EscapeMenuPlayerRowBehavior>();
            row.hostIcon = Icon("Host Icon", go.transform, new Vector2(40, 0));
            row.txtName = Label("connecting...", go.transform, Left, new Vector2(230, 0), new Vector2(300, 60));
            row.volumeDrag = Slider(go.transform, Left, new Vector2(600, 0), 300, 0);
            row.btnMute = Button("Mute", go.transform, Left, new Vector2(830, 0), new Vector2(120, 60), true, true);
            row.mutedIcon = Icon("Muted", row.btnMute.transform, new Vector2(-30, 0));
            row.notMutedIcon = Icon("Not Muted", row.btnMute.transform, new Vector2(-30, 0));
            row.btnKick = Button("Kick", go.transform, Left, new Vector2(940, 0), new Vector2(90, 60));
            Prefabs.New("Player Connection", typeof(NetworkObject), typeof(PlayerConnectionDummy), typeof(MetaVc), typeof(VOIPFollower));
        }

        public static void BuildGame()
        {
            var mixer = new AudioMixer { name = "Mixer" };
            foreach (var v in Volumes) mixer.exposedParameters.Add(v.key);
            var audio = Go("Audio System").AddComponent<AudioSystem>();
            audio.mixer = mixer;
            audio.volumeKeys = System.Array.ConvertAll(Volumes, v => v.key);
            Object.FindObjectOfType<SessionInfo>().connectionPrefab = Assets.Find<GameObject>("Player Connection");
            EscapeMenu(mixer);
            Diegetic(mixer);
            OlderMenu();
        }

        /// <summary>The screen pause menu: backdrop, content with the tabs and the lobby, sound and settings pages.</summary>
        static void EscapeMenu(AudioMixer mixer)
        {
            var canvas = Canvas("Escape Menu Canvas", null, 50);
            var menu = canvas.gameObject.AddComponent<EscapeMenu2>();
            menu.bg = Stretch("Background", canvas.transform).gameObject.AddComponent<RawImage>();
            menu.bg.color = Color.clear;
            menu.content = Stretch("Content", canvas.transform);
            menu.btnLobby = Button("Lobby", menu.content, Top, new Vector2(-450, -60), new Vector2(280, 70), true);
            menu.btnSound = Button("Sound", menu.content, Top, new Vector2(-150, -60), new Vector2(280, 70), true);
            menu.btnSettings = Button("Settings", menu.content, Top, new Vector2(150, -60), new Vector2(280, 70), true);
            menu.btnHide = Button("Hide", menu.content, Top, new Vector2(450, -60), new Vector2(280, 70), true);

            menu.contentLobby = Stretch("Lobby", menu.content);
            var lobby = menu.contentLobby.gameObject.AddComponent<EscapeMenuLobbyPage>();
            lobby.playerRowPrefab = Assets.Find<GameObject>("Player Row");
            lobby.playersArea = Rect("Players", menu.contentLobby, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1200, 780));
            lobby.txtYoureAlone = Label("Nobody else is here yet.", lobby.playersArea, Top, new Vector2(0, -190), new Vector2(1000, 60));
            lobby.btnExitToMenu = Button("Disconnect", menu.contentLobby, new Vector2(0.5f, 0), new Vector2(-220, 60), new Vector2(400, 70));
            lobby.btnExit = Button("Quit", menu.contentLobby, new Vector2(0.5f, 0), new Vector2(220, 60), new Vector2(400, 70));

            menu.contentSound = Stretch("Sound", menu.content);
            var sound = menu.contentSound.gameObject.AddComponent<EscapeMenuSoundPage>();
            for (int i = 0; i < Volumes.Length; i++)
            {
                var rt = Rect("Row " + Volumes[i].label, menu.contentSound, Top, new Vector2(0, -80 - 100 * i), new Vector2(1200, 80));
                var row = rt.gameObject.AddComponent<EscapeMenuSoundRow>();
                Label(Volumes[i].label, rt, Left, new Vector2(120, 0), new Vector2(220, 60));
                row.sliderBar = Slider(rt, Left, new Vector2(480, 0), 400, 1);
                row.txtPct = Label("50%", rt, Left, new Vector2(760, 0), new Vector2(120, 60));
                row.btnMute = Button("", rt, Left, new Vector2(900, 0), new Vector2(80, 60), true, true);
                row.iconMute = Icon("Muted", row.btnMute.transform, new Vector2(40, 0));
                row.iconNoMute = Icon("Not Muted", row.btnMute.transform, new Vector2(40, 0));
                row.volumeMixerGroup = mixer.FindMatchingGroups(Volumes[i].group)[0];
                row.volumeKey = Volumes[i].key;
            }
            var rows = sound.GetComponentsInChildren<EscapeMenuSoundRow>();
            (sound.rowMaster, sound.rowMusic, sound.rowSoundFx, sound.rowVoice) = (rows[0], rows[1], rows[2], rows[3]);
            sound.btnMicMute = Button("Mute Microphone", menu.contentSound, Top, new Vector2(-220, -520), new Vector2(400, 70), true, true);
            sound.imgMute = Icon("Muted", sound.btnMicMute.transform, new Vector2(30, 0));
            sound.imgNoMute = Icon("Not Muted", sound.btnMicMute.transform, new Vector2(30, 0));
            sound.btnMicPTT = Button("Push to Talk", menu.contentSound, Top, new Vector2(220, -520), new Vector2(400, 70), true, true);

            menu.contentSettings = Stretch("Settings", menu.content);
            var settings = menu.contentSettings.gameObject.AddComponent<EscapeMenuSettingsPage>();
            Label("Mouse Sensitivity", menu.contentSettings, Top, new Vector2(-400, -100), new Vector2(400, 60));
            settings.senseSlider = Slider(menu.contentSettings, Top, new Vector2(100, -100), 500, 2);
            settings.txtPct = Label("10%", menu.contentSettings, Top, new Vector2(450, -100), new Vector2(120, 60));
        }

        /// <summary>A world-space label: a small canvas 1000 pixels a metre.</summary>
        static TMP_Text WorldLabel(string text, Transform parent, Vector3 pos, Vector2 size)
        {
            var canvas = Canvas("Label", parent);
            canvas.renderMode = RenderMode.WorldSpace;
            var rt = (RectTransform)canvas.transform;
            rt.localPosition = pos;
            rt.sizeDelta = size * 1000;
            rt.localScale = Vector3.one * 0.001f;
            return Text("Text", rt, text);
        }

        static GameObject Solid(string name, Transform parent, Vector3 pos, Vector3 size, Color color)
        {
            var go = Go(name, parent, typeof(MeshRenderer), typeof(BoxCollider));
            go.transform.localPosition = pos;
            go.GetComponent<BoxCollider>().size = size;
            go.GetComponent<MeshRenderer>().sharedMaterial.color = color;
            return go;
        }

        static EscapeMenuButtonBehavior WorldButton(string label, Transform parent, Vector3 pos, int type, float width = 0.5f)
        {
            var b = Solid("Button " + label, parent, pos, new Vector3(width, 0.08f, 0.02f), Idle).AddComponent<EscapeMenuButtonBehavior>();
            b.type = type;
            WorldLabel(label, b.transform, new Vector3(0, 0, -0.011f), new Vector2(width, 0.08f));
            return b;
        }

        /// <summary>The world-space pause menu: drawn by its own camera on the main camera, with the main page's buttons (resume,
        /// options, leave, quit) and the options page's volume sliders, mouse-sense buttons and back.</summary>
        static void Diegetic(AudioMixer mixer)
        {
            var menu = Go("Diegetic Escape Menu").AddComponent<DiegeticEscapeMenu>();
            var main = Camera.main;
            menu.menuCamera = Go("Menu Camera", main != null ? main.transform : null, typeof(Camera)).GetComponent<Camera>();
            menu.menuCamera.depth = 1;
            menu.menuCamera.clearFlags = CameraClearFlags.Depth;
            menu.menuCamera.gameObject.SetActive(false);
            GameObject Content(string name) { var go = Go(name, menu.transform); go.SetActive(false); return go; }
            menu.contentShared = Content("Shared");
            Go("Panel", menu.contentShared.transform, typeof(MeshRenderer)).transform.localScale = new Vector3(1, 0.8f, 0.01f);
            WorldLabel("Paused", menu.contentShared.transform, new Vector3(0, 0.32f, -0.01f), new Vector2(0.5f, 0.08f));

            menu.contentMain = Content("Main");
            WorldButton("Resume", menu.contentMain.transform, new Vector3(0, 0.15f, -0.01f), 1);
            WorldButton("Options", menu.contentMain.transform, new Vector3(0, 0.03f, -0.01f), 2);
            WorldButton("Leave", menu.contentMain.transform, new Vector3(0, -0.09f, -0.01f), 4);
            WorldButton("Quit Game", menu.contentMain.transform, new Vector3(0, -0.21f, -0.01f), 5);

            menu.contentSettings = Content("Options");
            var t = menu.contentSettings.transform;
            for (int i = 0; i < Volumes.Length; i++)
            {
                float y = 0.2f - 0.09f * i;
                WorldLabel(Volumes[i].label + " Volume", t, new Vector3(-0.28f, y, -0.01f), new Vector2(0.3f, 0.06f));
                // The handle moves 0.66 of its parent either side of the middle and the track spans half its own scale, so the
                // track is 1.32 units of a parent scaled to the track's width.
                var slider = Go("Slider " + Volumes[i].label, t);
                slider.transform.localPosition = new Vector3(0.15f, y, -0.01f);
                slider.transform.localScale = new Vector3(0.4f / 1.32f, 1, 1);
                var track = Solid("Track", slider.transform, Vector3.zero, Vector3.one, Idle);
                track.transform.localScale = new Vector3(1.32f, 0.05f, 0.02f);
                var drag = track.AddComponent<EscapeMenuDraggable>();
                drag.handle = Go("Handle", slider.transform, typeof(MeshRenderer));
                drag.handle.transform.localScale = new Vector3(0.02f * 1.32f / 0.4f, 0.07f, 0.03f);
                drag.volumeMixerGroup = mixer.FindMatchingGroups(Volumes[i].group)[0];
                drag.volumeKey = Volumes[i].key;
                drag.defaultVolume = 0.5f;
            }
            var sense = Go("Mouse Sensitivity", t).AddComponent<EscapeMenuMouseSense>();
            sense.transform.localPosition = new Vector3(0, -0.16f, -0.01f);
            WorldLabel("Mouse Sensitivity", sense.transform, new Vector3(-0.28f, 0, 0), new Vector2(0.3f, 0.06f));
            sense.btnMinus = WorldButton("-", sense.transform, new Vector3(0, 0, 0), 7, 0.08f);
            sense.senseText = WorldLabel("", sense.transform, new Vector3(0.12f, 0, 0), new Vector2(0.14f, 0.06f));
            sense.btnPlus = WorldButton("+", sense.transform, new Vector3(0.24f, 0, 0), 8, 0.08f);
            WorldButton("Back", t, new Vector3(0, -0.28f, -0.01f), 6);
        }

        static Clickable Clickable(string label, Transform parent, Vector2 pos)
        {
            var c = Rect("Button " + label, parent, new Vector2(0.5f, 0.5f), pos, new Vector2(400, 70)).gameObject.AddComponent<Clickable>();
            c.content = Stretch("Content", c.transform).gameObject;
            c.bgShadow = Stretch("Shadow", c.content.transform).gameObject.AddComponent<Image>();
            c.bgOuter = Stretch("Outer", c.content.transform).gameObject.AddComponent<Image>();
            c.bgMid = Stretch("Mid", c.content.transform).gameObject.AddComponent<Image>();
            c.bgInner = Stretch("Inner", c.content.transform).gameObject.AddComponent<Image>();
            c.text = Text("Text", c.content.transform, label);
            c.primaryColorDefault = Idle;
            c.primaryColorHovered = Color.Lerp(Idle, Lit, 0.5f);
            c.primaryColorClicked = Lit;
            c.secondaryColorDefault = c.secondaryColorHovered = c.secondaryColorClicked = Color.black;
            return c;
        }

        /// <summary>The older pause menu: its in-game and invite views stay hidden, as nothing in this version shows them.</summary>
        static void OlderMenu()
        {
            var canvas = Canvas("Game Escape Menu", null, 40);
            var menu = canvas.gameObject.AddComponent<GameEscapeMenu>();
            menu.content = Stretch("Content", canvas.transform).gameObject;
            menu.content.SetActive(false);
            menu.clickableExit = Clickable("Exit", menu.content.transform, new Vector2(0, -200));
            menu.clickableInvite = Clickable("Invite", menu.content.transform, new Vector2(0, -100));
            menu.clickablePlayersTemplate = Clickable("Player", menu.content.transform, new Vector2(0, 200));
            menu.clickablePlayersTemplate.gameObject.SetActive(false);
            menu.contentInvite = Stretch("Invite", canvas.transform).gameObject;
            menu.contentInvite.SetActive(false);
            menu.clickableInviteBack = Clickable("Back", menu.contentInvite.transform, new Vector2(0, -200));
            menu.clickableInviteFriendTemplate = Clickable("Friend", menu.contentInvite.transform, new Vector2(0, 200));
            menu.clickableInviteFriendTemplate.gameObject.SetActive(false);
        }

        /// <summary>The main menu's backdrop that darkens while the world-space pause menu shows.</summary>
        public static void BuildMainMenu()
        {
            var bg = Go("Dark Background", null, typeof(MeshRenderer));
            bg.transform.position = new Vector3(0, 1, -9);
            bg.transform.localScale = new Vector3(40, 24, 0.01f);
            bg.AddComponent<MainMenuDarkBG>();
        }
    }
}

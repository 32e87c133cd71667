/*
 * Builds the audio and pause-menu side of the Game scene from the Volumes table. BuildPrefabs must
 * run first, because BuildGame and EscapeMenu look up the row and connection prefabs by name.
 * BuildGame exposes each volume key on a new mixer and gives AudioSystem the same keys, then
 * builds the menu. The menu's sound rows take their mixer groups from the mixer by the table's
 * group names. Button, Icon, Label and Slider give every control the same tints and layout.
 */
using FishNet.Object;
using MetaVoiceChat;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using static Host.Scenes;

namespace Host
{
    /// <summary>The pause menu with its pages, the sound settings' mixer, and the lobby row and per-player voice prefabs, with
    /// the field values an inspector would set. Art is blank.</summary>
    public static class Menus
    {
        /// <summary>The mixer's exposed volume parameters (each also the settings key of its row) and the groups they drive.</summary>
        public static readonly (string label, string key, string group)[] Volumes =
            { ("Master", "volume_master", "Master"), ("Music", "volume_music", "Music"), ("Sound FX", "volume_sfx", "SoundFX"), ("Voice", "volume_voice", "Voice") };
        /// <summary>
        /// Idle is every button's and slider bar's resting tint; Lit is the clicked tint.
        /// </summary>
        static readonly Color Idle = new Color(0.1f, 0.2f, 0.3f, 0.9f), Lit = new Color(0.3f, 0.7f, 0.9f, 1f);
        static readonly Vector2 Left = new Vector2(0, 0.5f), Top = new Vector2(0.5f, 1);

        static Clickable2 Button(string label, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, bool stay = false, bool toggle = false)
        {
            // An empty label names the object "Button Mute" and adds no text child; the sound
            // rows' icon-only mute buttons rely on this.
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
            // The lobby row's voice slider passes 0, the sound rows pass 1 and mouse sensitivity
            // passes 2.
            s.page = page;
            s.bar = Stretch("Bar", s.transform);
            s.bar.pivot = Vector2.one;
            s.bar.gameObject.AddComponent<Image>().color = Idle;
            // The pip hangs from the bar's left middle.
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
            // Stay and toggle are both set, as on every mute button built here. The muted and
            // not-muted icons share one position inside it.
            row.btnMute = Button("Mute", go.transform, Left, new Vector2(830, 0), new Vector2(120, 60), true, true);
            row.mutedIcon = Icon("Muted", row.btnMute.transform, new Vector2(-30, 0));
            row.notMutedIcon = Icon("Not Muted", row.btnMute.transform, new Vector2(-30, 0));
            row.btnKick = Button("Kick", go.transform, Left, new Vector2(940, 0), new Vector2(90, 60));
            // BuildGame later gives this prefab to SessionInfo as its connection prefab.
            Prefabs.New("Player Connection", typeof(NetworkObject), typeof(PlayerConnectionDummy), typeof(MetaVc), typeof(VOIPFollower));
        }

        public static void BuildGame()
        {
            var mixer = new AudioMixer { name = "Mixer" };
            // Each volume key becomes an exposed parameter, and these are the same names the sound
            // rows store as volumeKey.
            foreach (var v in Volumes) mixer.exposedParameters.Add(v.key);
            var audio = Go("Audio System").AddComponent<AudioSystem>();
            audio.mixer = mixer;
            // Same keys in the same order as Volumes.
            audio.volumeKeys = System.Array.ConvertAll(Volumes, v => v.key);
            // A SessionInfo must already exist in the scene. Otherwise FindObjectOfType returns
            // null and this assignment throws.
            Object.FindObjectOfType<SessionInfo>().connectionPrefab = Assets.Find<GameObject>("Player Connection");
            // Runs after the mixer is filled, because the sound rows look their groups up in it.
            EscapeMenu(mixer);
        }

        /// <summary>The screen pause menu: backdrop, content with the tabs and the lobby, sound and settings pages.</summary>
        static void EscapeMenu(AudioMixer mixer)
        {
            var canvas = Canvas("Escape Menu Canvas", null, 50);
            var menu = canvas.gameObject.AddComponent<EscapeMenu2>();
            menu.bg = Stretch("Background", canvas.transform).gameObject.AddComponent<RawImage>();
            menu.bg.color = Color.clear;
            menu.content = Stretch("Content", canvas.transform);
            // Four tabs 300 apart at x -450, -150, 150 and 450. At 280 wide, that leaves 20
            // between neighbours.
            menu.btnLobby = Button("Lobby", menu.content, Top, new Vector2(-450, -60), new Vector2(280, 70), true);
            menu.btnSound = Button("Sound", menu.content, Top, new Vector2(-150, -60), new Vector2(280, 70), true);
            menu.btnSettings = Button("Settings", menu.content, Top, new Vector2(150, -60), new Vector2(280, 70), true);
            menu.btnHide = Button("Hide", menu.content, Top, new Vector2(450, -60), new Vector2(280, 70), true);

            // All three pages stretch over the same content area and overlap one another.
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
                // Rows step down by 100 from -80: -80, -180, -280 and -380.
                var rt = Rect("Row " + Volumes[i].label, menu.contentSound, Top, new Vector2(0, -80 - 100 * i), new Vector2(1200, 80));
                var row = rt.gameObject.AddComponent<EscapeMenuSoundRow>();
                Label(Volumes[i].label, rt, Left, new Vector2(120, 0), new Vector2(220, 60));
                row.sliderBar = Slider(rt, Left, new Vector2(480, 0), 400, 1);
                row.txtPct = Label("50%", rt, Left, new Vector2(760, 0), new Vector2(120, 60));
                row.btnMute = Button("", rt, Left, new Vector2(900, 0), new Vector2(80, 60), true, true);
                row.iconMute = Icon("Muted", row.btnMute.transform, new Vector2(40, 0));
                row.iconNoMute = Icon("Not Muted", row.btnMute.transform, new Vector2(40, 0));
                // Takes the first group whose name matches. If none matches, the empty result
                // makes the index throw.
                row.volumeMixerGroup = mixer.FindMatchingGroups(Volumes[i].group)[0];
                row.volumeKey = Volumes[i].key;
            }
            // GetComponentsInChildren returns rows in hierarchy order, which here is creation
            // order, so they line up with Volumes. A table with fewer than four entries would
            // throw on the indexing below.
            var rows = sound.GetComponentsInChildren<EscapeMenuSoundRow>();
            (sound.rowMaster, sound.rowMusic, sound.rowSoundFx, sound.rowVoice) = (rows[0], rows[1], rows[2], rows[3]);
            // Placed at -520, below the last volume row at -380.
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
    }
}

using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Host.Scenes;
using static Host.Prefabs;

namespace Host
{
    /// <summary>The computer (tile 13): a seat before a desk with a world-space screen the seated player works with the
    /// arrow keys, and its screens: 0 the main menu, 1 the power cabinets, 2 a cabinet's devices, 3 snake, 4 the
    /// microwave's recipes (the ids the main menu and the cabinet list go to). The screen's texts are the standard rows
    /// the screens share: a title, four wide rows and eight narrow ones, each a pip, a label and a value on the right.
    /// A tile's cell spans y 0..1 and x, z ±0.5; a seat faces +z, the screen backs onto +z. Art is blank.</summary>
    public static class Computers
    {
        public const int Computer = 13;
        const float W = 480, H = 360;

        static TMP_Text Label(Transform parent, string name, Vector2 pos, Vector2 size, string text = "", TextAlignmentOptions align = TextAlignmentOptions.Left, float fontSize = 24)
        {
            var t = Text("Text", Rect(name, parent, new Vector2(0.5f, 0.5f), pos, size), text);
            (t.alignment, t.fontSize, t.enabled) = (align, fontSize, false);
            return t;
        }

        static RawImage Fill(Transform parent, string name, Vector2 pos, Vector2 size, Color color)
        {
            var img = Rect(name, parent, new Vector2(0.5f, 0.5f), pos, size, typeof(RawImage)).GetComponent<RawImage>();
            (img.color, img.enabled) = (color, false);
            return img;
        }

        public static void BuildPrefabs()
        {
            var tile = Tile("Computer");
            tile.AddComponent<AudioSource>();
            Part(tile, "Desk", new Vector3(0, 0.35f, 0.25f), typeof(MeshRenderer));
            Part(tile, "Keyboard", new Vector3(0, 0.42f, -0.05f), typeof(MeshRenderer));
            var computer = tile.AddComponent<ComputerBehavior>();
            computer.seat = Seat<Seat>(Part(tile, "Seat", new Vector3(0, 0, -0.35f)), "Use Computer", new Vector3(0, 0.7f, 0));
            (computer.clipUp, computer.clipRight, computer.clipDown, computer.clipLeft) = (Clip("Beep Up", 0.1f), Clip("Beep Right", 0.1f), Clip("Beep Down", 0.1f), Clip("Beep Left", 0.1f));

            var canvas = Canvas("Screen", tile.transform);
            canvas.renderMode = RenderMode.WorldSpace;
            var rt = (RectTransform)canvas.transform;
            (rt.localPosition, rt.sizeDelta, rt.localScale) = (new Vector3(0, 0.7f, 0.4f), new Vector2(W, H), Vector3.one * 0.001f);
            computer.canvas = canvas;
            var s = canvas.transform;
            Fill(s, "Backdrop", Vector2.zero, new Vector2(W, H), new Color(0.02f, 0.05f, 0.03f)).enabled = true;
            computer.splash = Label(s, "Splash", Vector2.zero, new Vector2(W, 120), "SUB-OS\nRight: start", TextAlignmentOptions.Center, 36);
            computer.txtTitle = Label(s, "Title", new Vector2(0, 150), new Vector2(W - 40, 40), "", TextAlignmentOptions.Center, 30);
            computer.txtControls = Label(s, "Controls", new Vector2(0, -160), new Vector2(W - 20, 30), "Arrows: choose  Right: open  Left: back", TextAlignmentOptions.Center, 18);
            computer.pipMoreUp = Label(s, "More Up", new Vector2(210, 120), new Vector2(30, 24), "^", TextAlignmentOptions.Center);
            computer.pipMoreDown = Label(s, "More Down", new Vector2(210, -135), new Vector2(30, 24), "v", TextAlignmentOptions.Center);
            for (int i = 0; i < 4; i++)
            {
                float y = 90 - 55 * i;
                computer.txt4RowPips.Add(Label(s, "Row4 Pip " + i, new Vector2(-200, y), new Vector2(30, 40), ">"));
                computer.txt4RowLabels.Add(Label(s, "Row4 Label " + i, new Vector2(-40, y), new Vector2(280, 40)));
                computer.txt4RowRs.Add(Label(s, "Row4 Value " + i, new Vector2(170, y), new Vector2(100, 40), "", TextAlignmentOptions.Right));
            }
            for (int i = 0; i < 8; i++)
            {
                float y = 110 - 30 * i;
                computer.txt8RowPips.Add(Label(s, "Row8 Pip " + i, new Vector2(-220, y), new Vector2(20, 28), ">", TextAlignmentOptions.Left, 20));
                var label = Label(s, "Row8 Label " + i, new Vector2(-110, y), new Vector2(200, 28), "", TextAlignmentOptions.Left, 20);
                computer.txt8RowLabels.Add(label);
                computer.txt8RowRs.Add(Label(s, "Row8 Value " + i, new Vector2(20, y), new Vector2(50, 28), "", TextAlignmentOptions.Right, 20));
                // The highlight sits under its label: the recipes screen sizes it to the label's text.
                var bg = Fill(label.transform.parent, "Highlight", Vector2.zero, new Vector2(200, 28), new Color(0.2f, 0.5f, 0.3f, 0.6f));
                bg.transform.SetAsFirstSibling();
                computer.txt8Bgs.Add(bg);
            }

            var screens = Part(tile, "Screens", Vector3.zero);
            T Screen<T>(int id) where T : ComputerScreenBehavior
            {
                var screen = Part(screens, typeof(T).Name, Vector3.zero).AddComponent<T>();
                screen.id = id;
                computer.screenBehaviors.Add(screen);
                return screen;
            }
            computer.screenBehaviors = new List<ComputerScreenBehavior>();
            Screen<ComputerScreenMainMenu>(0);
            Screen<ComputerScreenSelectPowerCabinet>(1);
            Screen<ComputerScreenCabDevices>(2);
            Snake(Screen<ComputerScreenSnake>(3), s);
            Recipes(Screen<ComputerScreenRecipes>(4), s);
        }

        /// <summary>The board's cells and borders are made by the screen itself from the pixel prefab, over the whole
        /// screen; the score shows on two framed plates in its middle.</summary>
        static void Snake(ComputerScreenSnake snake, Transform s)
        {
            var px = Prefabs.New("Computer Pixel", typeof(RectTransform), typeof(RawImage));
            px.GetComponent<RawImage>().color = Color.black;
            snake.pxPrefab = px;
            snake.pxRoot = Stretch("Snake Board", s);
            snake.scoreBg1 = Fill(s, "Score Frame", Vector2.zero, new Vector2(260, 80), Color.white);
            snake.scoreBg2 = Fill(s, "Score Plate", Vector2.zero, new Vector2(252, 72), Color.black);
            snake.scoreText = Label(s, "Score", Vector2.zero, new Vector2(240, 60), "", TextAlignmentOptions.Center, 30);
        }

        /// <summary>The recipe list takes the eight narrow rows on the left; the chosen recipe's description and its
        /// costs (present / needed) are on the right.</summary>
        static void Recipes(ComputerScreenRecipes recipes, Transform s)
        {
            recipes.bg1 = Fill(s, "Description Plate", new Vector2(125, 55), new Vector2(220, 120), new Color(0.1f, 0.2f, 0.15f));
            recipes.desc = Label(s, "Description", new Vector2(125, 55), new Vector2(210, 110), "", TextAlignmentOptions.TopLeft, 16);
            recipes.bg2 = Fill(s, "Cost Plate", new Vector2(125, -75), new Vector2(220, 120), new Color(0.1f, 0.2f, 0.15f));
            (recipes.costLabel, recipes.costAmt1, recipes.costSlash, recipes.costAmt2) = (new List<TMP_Text>(), new List<TMP_Text>(), new List<TMP_Text>(), new List<TMP_Text>());
            for (int i = 0; i < 4; i++)
            {
                float y = -30 - 28 * i;
                recipes.costLabel.Add(Label(s, "Cost Label " + i, new Vector2(80, y), new Vector2(120, 26), "", TextAlignmentOptions.Left, 16));
                recipes.costAmt1.Add(Label(s, "Cost Present " + i, new Vector2(165, y), new Vector2(30, 26), "", TextAlignmentOptions.Right, 16));
                recipes.costSlash.Add(Label(s, "Cost Slash " + i, new Vector2(185, y), new Vector2(10, 26), "/", TextAlignmentOptions.Center, 16));
                recipes.costAmt2.Add(Label(s, "Cost Needed " + i, new Vector2(205, y), new Vector2(30, 26), "", TextAlignmentOptions.Left, 16));
            }
        }
    }
}

/*
 * Runs the pause menu. The Escape action toggles showing and asks CursorManager to free the
 * cursor, and four Clickable2 buttons pick a section through their int data. Each frame, separate
 * 0-to-1 values for the background and each of three pages ease toward their targets and slide the
 * matching RectTransforms in from below the screen. Layout is redone only when a value changes.
 * PageReady lets page widgets ignore input until their page has fully arrived.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class EscapeMenu2 : MonoBehaviour
{
    public static EscapeMenu2 instance;

    public static bool showing;

    public RectTransform content;
    public RawImage bg;
    public RectTransform contentLobby;
    public RectTransform contentSound;
    public RectTransform contentSettings;

    public Clickable2 btnLobby;
    public Clickable2 btnSound;
    public Clickable2 btnSettings;
    public Clickable2 btnHide;

    int section;

    float sectionLobbyT;
    /// <summary>
    /// Starting at -1 forces the first Update to lay out each panel.
    /// </summary>
    float lastSectionLobbyT = -1;

    float sectionSoundT;
    float lastSectionSoundT = -1;

    float sectionSettingsT;
    float lastSectionSettingsT = -1;

    float bgT;
    float lastBgT = -1;

    InputAction actionEscape;

    /// <summary>
    /// True only when id is the current section and both the background and that page's value have
    /// reached 1. Ids other than 0, 1 and 2 give false.
    /// </summary>
    public static bool PageReady(int id)
    {
        return id == instance.section && instance.bgT == 1 &&
            (id == 0 ? instance.sectionLobbyT == 1 :
            id == 1 ? instance.sectionSoundT == 1 :
            id == 2 ? instance.sectionSettingsT == 1 :
            false);
    }

    void OnEnable()
    {
        instance = this;
        showing = false;
        actionEscape = InputSystem.actions.FindAction("Escape");
        btnLobby.data = 0;
        btnLobby.onSelect = SectionChanged;
        btnSound.data = 1;
        btnSound.onSelect = SectionChanged;
        btnSettings.data = 2;
        btnSettings.onSelect = SectionChanged;
        btnHide.data = 3;
        btnHide.onSelect = SectionChanged;
    }

    void SectionChanged(object data)
    {
        // Button data is the section index: 0 lobby, 1 sound, 2 settings, 3 hide. The pressed
        // button already has a click time, so its SetClicked(true) returns early and keeps its
        // animation, while the others are set or cleared so exactly one is shown clicked.
        section = (int)data;
        btnLobby.SetClicked(section == 0);
        btnSound.SetClicked(section == 1);
        btnSettings.SetClicked(section == 2);

        // special case
        btnHide.SetClicked(section == 3);
    }

    void UpdateT(ref float t, bool up, float multiplier)
    {
        // At multiplier 15, a value crosses the full range in about 0.067 seconds.
        t = Mathf.Clamp01(t + (up ? 1 : -1) * multiplier * Time.deltaTime);
    }

    void Update()
    {
        if (actionEscape.WasPressedThisFrame())
        {
            showing = !showing;
            CursorManager.SetCursorRequested(this, showing, false);
        }


        UpdateT(ref bgT, showing, 15);

        // Section 3 leaves the background transparent, and because no page matches it, every page
        // slides away.
        bg.color = new Color(0f, 0f, 0f, section == 3 ? 0 : bgT * 0.8f);

        if (bgT != lastBgT)
        {
            lastBgT = bgT;
            // The offset is (1 - bgT) times 1.1 screen heights below. With a 1080-pixel screen,
            // bgT 0 puts the content at -1188, fully offscreen, and bgT 1 puts it at 0.
            content.SetInsetAndSizeFromParentEdge(
                RectTransform.Edge.Bottom,
                (1 - bgT) * -Screen.height * 1.1f,
                Screen.height
            );
        }

        UpdateT(ref sectionLobbyT, section == 0, 15);
        if (sectionLobbyT != lastSectionLobbyT)
        {
            lastSectionLobbyT = sectionLobbyT;
            // Pages sit 200 above the bottom and are 300 shorter than the screen.
            contentLobby.SetInsetAndSizeFromParentEdge(
                RectTransform.Edge.Bottom,
                (1 - sectionLobbyT) * -Screen.height * 1.1f + 200,
                Screen.height - 300
            );
        }

        UpdateT(ref sectionSoundT, section == 1, 15);
        if (sectionSoundT != lastSectionSoundT)
        {
            lastSectionSoundT = sectionSoundT;
            contentSound.SetInsetAndSizeFromParentEdge(
                RectTransform.Edge.Bottom,
                (1 - sectionSoundT) * -Screen.height * 1.1f + 200,
                Screen.height - 300
            );
        }

        UpdateT(ref sectionSettingsT, section == 2, 15);
        if (sectionSettingsT != lastSectionSettingsT)
        {
            lastSectionSettingsT = sectionSettingsT;
            contentSettings.SetInsetAndSizeFromParentEdge(
                RectTransform.Edge.Bottom,
                (1 - sectionSettingsT) * -Screen.height * 1.1f + 200,
                Screen.height - 300
            );
        }
    }
}

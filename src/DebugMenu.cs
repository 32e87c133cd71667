using System;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// F1 shows or hides the debug menu: every enabled CustomDebugSection under its name. While it
/// shows, the cursor is free and the player's look input is off.
/// </summary>
public class DebugMenu : MonoBehaviour
{
    public static bool ShowDebugMenu;

    void Update()
    {
        if (!Keyboard.current.f1Key.wasPressedThisFrame) return;
        ShowDebugMenu = !ShowDebugMenu;
        CursorManager.SetCursorRequested(this, ShowDebugMenu, false);
    }

    void OnDisable()
    {
        ShowDebugMenu = false;
        CursorManager.SetCursorRequested(this, false, false);
    }

    void OnGUI()
    {
        if (!ShowDebugMenu) return;
        // A copy, as a section may enable or disable others while it draws.
        foreach (var section in CustomDebugSection.allSections.ToArray())
        {
            if (!section.isActiveAndEnabled) continue;
            GUILayout.Label(section.sectionName);
            section.OnSection();
        }
    }

    /// <summary>Lays out what a using block draws side by side.</summary>
    public class Horizontal : IDisposable
    {
        public Horizontal() => GUILayout.BeginHorizontal();
        public void Dispose() => GUILayout.EndHorizontal();
    }
}

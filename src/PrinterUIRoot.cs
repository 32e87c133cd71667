using UnityEngine;

/// <summary>
/// The printer console's screen root. Whoever opens the console shows content; while it shows, the
/// cursor is freed for its buttons, and btnClose hides it again.
/// </summary>
public class PrinterUIRoot : MonoBehaviour
{
    public static PrinterUIRoot instance;
    public GameObject content;
    public Clickable2 btnClose;
    bool shown;

    void OnEnable()
    {
        instance = this;
        if (btnClose != null) btnClose.onSelect = _ => content.SetActive(false);
    }

    void Update()
    {
        // The cursor request changes only when the console opens or closes.
        if (content.activeSelf == shown) return;
        shown = content.activeSelf;
        CursorManager.SetCursorRequested(this, shown, false);
    }

    void OnDisable()
    {
        shown = false;
        CursorManager.SetCursorRequested(this, false, false);
    }
}

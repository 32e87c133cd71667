using UnityEngine;

/// <summary>
/// The printer console's screen root. Whoever opens the console shows content; while it shows, the
/// cursor is freed for its buttons, and btnClose hides it again. Sitting at an item printer's seat
/// opens it in item mode, and leaving the seat closes it.
/// </summary>
public class PrinterUIRoot : MonoBehaviour
{
    public static PrinterUIRoot instance;
    public GameObject content;
    public Clickable2 btnClose;
    bool shown;
    bool seated;

    void OnEnable()
    {
        instance = this;
        if (btnClose != null) btnClose.onSelect = _ => content.SetActive(false);
    }

    void Update()
    {
        var seat = Seat.MySeat();
        var atPrinter = seat != null && seat.GetComponentInParent<ItemPrintBehavior>() != null;
        if (atPrinter != seated)
        {
            seated = atPrinter;
            content.SetActive(atPrinter);
            if (atPrinter) content.GetComponentInChildren<PrintUICatItemSelection>().bodyMode = false;
        }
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

/*
 * Runs a seated terminal whose menu is a stack of screen indices: the top index picks the screen
 * that renders each frame. The sitter changes a local stack at once and sends each push or pop to
 * the server's synced stack. Other clients copy the synced stack into their local one. Move input
 * becomes one step per tilt, which plays sounds relayed to other players and nudges the hands with
 * a jiggle that fades out.
 */
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class ComputerBehavior : NetworkBehaviour
{
    public TMP_Text splash;
    public Seat seat;
    public Canvas canvas;
    /// <summary>
    /// Resting local positions of the seat's hand spots, taken in OnEnable; the jiggle is added to
    /// these each frame, so the hands settle back here.
    /// </summary>
    private Vector3 lhLP, rhLP;

    InputAction moveAction;
    
    public List<ComputerScreenBehavior> screenBehaviors;

    [HideInInspector]
    public RenderedSubTile rst;
    AudioSource audioSource;
    public AudioClip clipUp, clipRight, clipDown, clipLeft;

    Vector3 handJiggle;

    public List<TMP_Text> txt4RowLabels = new(),
        txt4RowPips = new(),
        txt4RowRs = new(),
        txt8RowLabels = new(),
        txt8RowPips = new(),
        txt8RowRs = new();

    public List<RawImage> txt8Bgs = new();

    public bool hideControlsThisFrame;
    public MicrowaveBehavior microwaveBehavior;
    public readonly SyncList<int> menuStack = new();
    readonly List<int> sitterMenuStack = new();
    // The synced stack's length when the controller, with nobody seated, sent its change; -1 once that change is in.
    int sentAtMenuCount = -1;

    [ServerRpc(RequireOwnership = false)]
    void AddMenuStackRPC(int v)
    {
        if (v == -1 && menuStack.Count > 0)
        {
            menuStack.RemoveAt(menuStack.Count-1);
        }

        if (v != -1)
            menuStack.Add(v);
    }

    /// <summary>
    /// Applies the change locally first so this client's screen switches without waiting for the
    /// sync, then sends it to the server.
    /// </summary>
    void AddMenuStack(int v)
    {
        if (v == -1 && sitterMenuStack.Count > 0)
        {
            sitterMenuStack.RemoveAt(sitterMenuStack.Count-1);
        }

        if (v != -1)
            sitterMenuStack.Add(v);
        
        AddMenuStackRPC(v);
    }

    public bool IsSitter => seat.sitterConnId.Value == LocalConnection.ClientId;

    /// <summary>
    /// Expects at least 4 and 8 entries in the row lists, or indexing throws; 8-row labels are also
    /// reset to white.
    /// </summary>
    public void HideStandardTexts()
    {
        txtTitle.enabled = false;
        for (int i = 0; i < 4; i++)
        {
            txt4RowLabels[i].enabled = false;
            txt4RowPips[i].enabled = false;
            txt4RowRs[i].enabled = false;
        }

        for (int i = 0; i < 8; i++)
        {
            txt8RowLabels[i].enabled = false;
            txt8RowLabels[i].color = Color.white;
            txt8RowPips[i].enabled = false;
            txt8RowRs[i].enabled = false;
            txt8Bgs[i].enabled = false;
        }

        pipMoreUp.enabled = false;
        pipMoreDown.enabled = false;
    }

    void OnEnable()
    {
        moveAction = InputSystem.actions.FindAction("Move");
        audioSource = GetComponent<AudioSource>();
        rst = GetComponent<RenderedSubTile>();
        lhLP = seat.leftHandSpot.localPosition;
        rhLP = seat.rightHandSpot.localPosition;

        // Each screen gets a link back to this computer and starts disabled, so only the one
        // Update enables is active.
        foreach (var b in screenBehaviors)
        {
            b.cptr = this;
            b.ScreenDisabled();
        }
    }
    
    public TMP_Text txtTitle, txtControls,
        pipMoreUp, pipMoreDown;

    int lastMenu = -1;
    Vector2 lastRawInput;
    private void Update()
    {
        // The splash shows only while the local stack is empty. hideControlsThisFrame is cleared
        // right after it is read, so a screen must set it again every frame to keep the controls
        // hidden.
        splash.enabled = sitterMenuStack.Count == 0;
        txtControls.enabled = !splash.enabled && !hideControlsThisFrame;

        hideControlsThisFrame = false;

        // Looked up until found, then kept.
        if (microwaveBehavior == null && rst?.Sub?.tiler?.TryGetTile(49, out var mctile) == true)
        {
            microwaveBehavior = mctile.GetComponent<MicrowaveBehavior>();
        }

        var inp = Vector2Int.zero;
        if (IsSitter)
        {
            var mvo = moveAction.ReadValue<Vector2>();
            // An axis counts only if its raw value last frame was neutral, so holding the stick
            // gives one step. Example: x reads 0, 0.8, 0.9 over three frames, which gives 0, 1, 0.
            mvo = new Vector2(
                Mathf.Abs(lastRawInput.x) > 0.01f ? 0 : mvo.x < -0.01f ? -1 : mvo.x > 0.01f ? 1 : 0,
                Mathf.Abs(lastRawInput.y) > 0.01f ? 0 : mvo.y < -0.01f ? -1 : mvo.y > 0.01f ? 1 : 0
            );
            // Stored after the comparison so that next frame compares against this frame.
            lastRawInput = moveAction.ReadValue<Vector2>();
            
            inp = new Vector2Int(
                mvo.x < -0.01f ? -1 : mvo.x > 0.01f ? 1 : 0,
                mvo.y < -0.01f ? -1 : mvo.y > 0.01f ? 1 : 0
            );
            if (inp != Vector2Int.zero)
            {
                InputSound(inp);
                handJiggle -= (inp.y*transform.forward + inp.x*transform.right) * 0.1f;
            }
        }
        else if (menuStack.Count != sentAtMenuCount)
        {
            // Skipped while the controller's own change is on its way: the local stack keeps it, so it is not sent again.
            sentAtMenuCount = -1;
            // The stack is rebuilt whole. While sentAtMenuCount is -1 no count can match it, so
            // this copy runs every frame.
            sitterMenuStack.Clear();
            foreach (var o in menuStack)
            {
                sitterMenuStack.Add(o);
            }
        }
        
        seat.leftHandSpot.localPosition = lhLP + handJiggle;
        seat.rightHandSpot.localPosition = rhLP + handJiggle;

        if (handJiggle.magnitude > 0)
        {
            // The length shrinks by deltaTime per second and is capped at 1; a 0.1 nudge is gone
            // after about 6 frames at 60 fps.
            handJiggle = handJiggle.normalized * Mathf.Clamp01(handJiggle.magnitude - Time.deltaTime);
        }

        // Only the sitter has nonzero input, so only the sitter can open screen 0 with a rightward
        // press.
        if (sitterMenuStack.Count == 0)
        {
            
            if (inp.x == 1)
            {
                AddMenuStack(0);
            }

            if (lastMenu >= 0)
                screenBehaviors[lastMenu].ScreenDisabled();
            lastMenu = -1;
            return;
        }
        
        var idx = sitterMenuStack[sitterMenuStack.Count - 1];
        // A top index with no screen is popped by the sitter; other clients skip rendering until
        // the sync removes it.
        if (idx < 0 || idx >= screenBehaviors.Count || screenBehaviors[idx] == null)
        {
            if (IsSitter)
                AddMenuStack(-1);
            return;
        }

        var ss = screenBehaviors[idx];
        if (idx != lastMenu)
        {
            if (lastMenu >= 0)
                screenBehaviors[lastMenu].ScreenDisabled();
            lastMenu = idx;
            ss.ScreenEnabled();
        }

        // The screen returns its own id to stay, -1 to go back, or another id to push.
        var next = ss.RenderAndGoTo(inp);
        if (next != idx)
        {
            // Only the sitter, or the controller while the seat is empty (id -1), may change the
            // stack.
            if (IsSitter || seat.sitterConnId.Value == -1 && IsController)
            {
                if (!IsSitter)
                    sentAtMenuCount = menuStack.Count;
                AddMenuStack(next);
            }
        }
    }

    /// <summary>
    /// Plays one clip per nonzero axis; relayed calls pass emit false so they are not sent out
    /// again.
    /// </summary>
    void InputSound(Vector2Int i, bool emit = true)
    {
        if (i.x == 1)
            audioSource.PlayOneShot(clipRight);
        if (i.x == -1)
            audioSource.PlayOneShot(clipLeft);
        if (i.y == 1)
            audioSource.PlayOneShot(clipUp);
        if (i.y == -1)
            audioSource.PlayOneShot(clipDown);

        if (emit)
        {
            InputSoundRpc(i);
        }
    }

    [ServerRpc(RequireOwnership = false)]
    void InputSoundRpc(Vector2Int i, NetworkConnection caller = null)
    {
        // The caller is skipped because it already played the sound locally.
        foreach (var o in SessionInfo.instance.playerInfos)
        {
            if (o.conn == caller)
                continue;
            
            InputSoundOther(o.conn, i);
        }
    }
    
    [TargetRpc]
    void InputSoundOther(NetworkConnection conn, Vector2Int i)
    {
        InputSound(i, false);
    }
}

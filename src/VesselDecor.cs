using FishNet.Object;
using FishNet.Object.Synchronizing;
using System.Linq;
using UnityEngine;

/// <summary>
/// Represents the drivers seat, with water level <see cref="barFg"/> and airlock warning position <see cref="airlockMarker"/>, of a subtile.
/// </summary>
public class DriversSeat : Seat
{
    /// <summary>
    /// In-world canvas.
    /// </summary>
    public GameObject overlayCanvas;
    /// <summary>
    /// Whether the local player was sitting; used to detect when the player sits.
    /// </summary>
    bool lastMeSitting;

    /// <summary>
    /// RectTransform that represents the level of water in the sub, starting at the bottom of the parent rect.
    /// </summary>
    public RectTransform barFg;
    /// <summary>
    /// RectTransform that marks the airlock's share of the sub's volume, starting at the bottom of the parent rect.
    /// </summary>
    public RectTransform airlockMarker;
    /// <summary>
    /// <see cref="RenderedSubTile"/> of the sub's driver seat.
    /// </summary>
    RenderedSubTile rst;

    protected override void SeatEnable()
    {
        lastMeSitting = false;
        overlayCanvas.SetActive(false);
        rst = GetComponentInParent<RenderedSubTile>();
    }

    protected override void SeatUpdate()
    {
        if (cameraPoint == null)
        {
            // Tile 6 is looked up by index; until it exists there is no camera point and the whole
            // update is skipped, so the overlay stays hidden.
            if (!rst.Sub.tiler.TryGetTile(6, out var cmpTile)) return;
            cameraPoint = cmpTile.GetComponentInChildren<CameraPoint>();
        }
        // Compared every frame against the previous value, so the overlay is only toggled on the
        // frame the local player sits down or stands up.
        var meSitting = sitterConnId.Value == LocalConnection.ClientId;
        if (meSitting != lastMeSitting)
        {
            lastMeSitting = meSitting;
            overlayCanvas.SetActive(meSitting);
        }

        // Adjust fill bar / airlock marker

        int volume = 0, water = 0;
        foreach (var segment in rst.Sub.waterGrid.segments)
        {
            volume += segment.volume;
            water += segment.water;
        }
        var rt = (RectTransform)barFg.parent;
        
        // Fill is total water over total capacity, e.g. 30 water in 5 cells with a capacity of 10
        // per cell gives 0.6. Nothing here guards against a sub with zero volume.
        var fill = (float)water / (volume * WaterGrid.MAX_PER_CELL);
        // The bar is inset 8 units from the bottom and may use the parent height minus 8 at both
        // ends, e.g. a height of 116 leaves 100 units, so a fill of 0.6 draws 60.
        barFg.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Bottom, 8, (rt.sizeDelta.y - 8 * 2) * fill);

        // The marker height is 24 volume units as a share of the total volume, e.g. 24 over 96
        // places it a quarter of the way up the same inset range.
        fill = 24f / volume;
        airlockMarker.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Bottom, 8, (rt.sizeDelta.y - 8 * 2) * fill);
    }
}

/// <summary>
/// Represents the switch that toggles the sub's persistent mode.
/// </summary>
public class DrivingModeSwitch : NetInteractable
{
    /// <summary>
    /// <see cref="Renderer"/> of the neon indicator for whether persistent mode is enabled.
    /// </summary>
    public Renderer indicator;
    /// <summary>
    /// Material for when persistent mode is enabled.
    /// </summary>
    public Material matOn;
    /// <summary>
    /// Material for when persistent mode is disabled.
    /// </summary>
    public Material matOff;

    RenderedSubTile rst;
    public AudioClip clipOn;
    public AudioClip clipOff;

    AudioSource source;
    public Transform pole;
    float animT;

    bool lastEnabled;

    void OnEnable()
    {
        source = GetComponent<AudioSource>();
        rst = GetComponentInParent<RenderedSubTile>();
    }

    void Update()
    {
        // Nothing is shown or animated until the tile is attached to a sub.
        if (!rst.Sub) return;
        bool shouldEnable = rst.Sub.physics.persistentMode.Value;

        // The sound plays only when the synced mode flips; lastEnabled starts false, so a sub
        // loaded with the mode already on plays the on clip once.
        if (shouldEnable != lastEnabled)
        {
            lastEnabled = shouldEnable;
            source.PlayOneShot(shouldEnable ? clipOn : clipOff);
        }
        // The pole swings 0 to 1 over about 0.1 s when switching on and returns eleven times
        // faster when switching off.
        animT = Mathf.Clamp01(animT + (shouldEnable ? 1 : -11) * Time.deltaTime * 10f);
        // The pole angle runs from -45 degrees at rest to 45 degrees when fully enabled.
        pole.transform.localEulerAngles = Vector3.right * (-45 + 90 * animT);
        indicator.sharedMaterial = shouldEnable ? matOn : matOff;
    }

    public override string ActionDisplayText(PController_Interactor.Mod modifier) => !rst.Sub.physics.persistentMode.Value ? "Enable Persistent Mode" : "Disable Persistent Mode";
    public override void Interact(PController_Interactor.Mod modifier)
    {
        var val = rst.Sub.physics.persistentMode.Value;
        // The toggle is based on the value this client sees; SetPersistentMode decides how the
        // change reaches the other peers.
        rst.Sub.physics.SetPersistentMode(!val);
    }
}

/// <summary>
/// Represents the lever that moves up-down, controlling rise, in drivers seat.
/// </summary>
public class RiseLever : MonoBehaviour
{
    /// <summary>
    /// <see cref="RenderedSubTile"/> of the sub.
    /// </summary>
    RenderedSubTile rst;
    /// <summary>
    /// The lever's local position, stored so that offset animations can be applied relative to initial position.
    /// </summary>
    Vector3 localStart;
    /// <summary>
    /// How far the lever should move given the maximum input value of 1.
    /// </summary>
    public Vector3 maxOffset;

    /// <summary>
    /// Smoothed version of the incoming rise input, used to animate the lever without jumps.
    /// </summary>
    public float smoothedRise;

    void OnEnable()
    {
        rst = GetComponentInParent<RenderedSubTile>();
        // The start position is captured on every enable, so OnDisable must restore it first, or
        // the next enable would record a displaced position.
        localStart = transform.localPosition;
    }

    void OnDisable()
    {
        transform.localPosition = localStart;
    }

    void Update()
    {
        if (rst.Sub == null) return;

        const float LagStopSpeed = 1;

        var cInputY = rst.Sub.physics.Inputs.y;
        var diff = cInputY - smoothedRise;
        // The smoothed value moves toward the input by at most LagStopSpeed per second and never
        // overshoots. Going from -1 to 1 takes two seconds.
        smoothedRise = Mathf.Clamp(smoothedRise + Mathf.Sign(diff) * Mathf.Min(Time.deltaTime * LagStopSpeed, Mathf.Abs(diff)), -1, 1);
        var riseOffset = rst.Sub.physics.riseOffsetFromWater.Value;
        // The synced rise offset from water is added after smoothing and the sum is clamped to the
        // lever's -1 to 1 range, so the offset is not smoothed.
        transform.localPosition = localStart + maxOffset * Mathf.Clamp(smoothedRise + riseOffset, -1, 1);
    }
}

/// <summary>
/// Represents the speed display next to the drivers seat, showing the sub's speed as two digits.
/// </summary>
public class SpeedDisplay : MonoBehaviour
{
    /// <summary>
    /// The <see cref="TMPro.TMP_Text"/> that is edited with speed digits.
    /// </summary>
    TMPro.TMP_Text speedText;
    /// <summary>
    /// <see cref="RenderedSubTile"/> of the sub.
    /// </summary>
    RenderedSubTile rst;

    /// <summary>
    /// Positional history, used to calculate speed.
    /// </summary>
    readonly Vector3[] recentPos = new Vector3[21];
    /// <summary>
    /// Current index in <see cref="recentPos"/> to be updating.
    /// </summary>
    int posI;

    void OnEnable()
    {
        speedText = GetComponent<TMPro.TMP_Text>();
        rst = GetComponentInParent<RenderedSubTile>();
    }

    void Update()
    {
        if (rst.Sub == null) return;

        // The entry 20 steps back, at index (posI + 1) mod 21, is the oldest sample in the ring.
        // That gives 20 fixed steps, so the divisor is 20 steps.
        var speed = (recentPos[posI] - recentPos[(posI + recentPos.Length - 20) % recentPos.Length]) / (Time.fixedDeltaTime * 20);

        var mps = Mathf.RoundToInt(speed.magnitude);

        // speed.magnitude is never negative, so the sign prefix is always empty.
        var signPrefix = mps < 0 ? "-" : "";
        // The zero is padded before mps is capped at 99; this is safe because any capped value was
        // already 10 or more.
        var zeroPrefix = Mathf.Abs(mps) < 10 ? "0" : "";
        if (Mathf.Abs(mps) > 99) mps = 99;

        speedText.text = $"{signPrefix}{zeroPrefix}{Mathf.Abs(mps)}";
    }

    void FixedUpdate()
    {
        // Samples are taken on the fixed step so the interval between them matches
        // Time.fixedDeltaTime, which the speed formula divides by.
        Rigidbody rb = rst?.Sub?.physics?.rb;
        if (rb == null)  return;

        posI = (posI + 1) % recentPos.Length;
        recentPos[posI] = rb.transform.position;
    }
}

/// <summary>
/// Represents the lever that moves back-forth, controlling throttle, in drivers seat.
/// </summary>
public class ThrottleLever : MonoBehaviour
{
    /// <summary>
    /// <see cref="RenderedSubTile"/> of the sub.
    /// </summary>
    RenderedSubTile rst;
    /// <summary>
    /// The lever's local position, stored so that offset animations can be applied relative to initial position.
    /// </summary>
    Vector3 localStart;
    /// <summary>
    /// How far the lever should move given the maximum input value of 1.
    /// </summary>
    public Vector3 maxOffset;

    /// <summary>
    /// Smoothed version of the incoming throttle input, used to animate the lever without jumps.
    /// </summary>
    float smoothedZ;
    /// <summary>
    /// Reference to <see cref="DriversSeat"/> of the sub, needed for hand IKs.
    /// </summary>
    DriversSeat seat;

    void OnEnable()
    {
        rst = GetComponentInParent<RenderedSubTile>();
        // This expects a DriversSeat under the same sub tile; Update would throw if there is none.
        seat = rst.GetComponentInChildren<DriversSeat>();
        localStart = transform.localPosition;
    }

    void OnDisable()
    {
        transform.localPosition = localStart;
    }

    void Update()
    {
        if (rst.Sub == null) return;

        const float LagStopSpeed = 1;

        var cInputZ = rst.Sub.physics.Inputs.z;
        var diff = cInputZ - smoothedZ;
        smoothedZ = Mathf.Clamp(smoothedZ + Mathf.Sign(diff) * Mathf.Min(Time.deltaTime * LagStopSpeed, Mathf.Abs(diff)), -1, 1);
        transform.localPosition = localStart + smoothedZ * maxOffset;

        // The right hand goes to the throttle only while it is noticeably off centre; otherwise
        // the seat has no right-hand target.
        if (Mathf.Abs(smoothedZ) > 0.01f) seat.rightHandSpot = transform;
        else seat.rightHandSpot = null;
    }
}

/// <summary>
/// Represents the water level indicator in the subtile.
/// </summary>
public class WaterDisplay : MonoBehaviour
{
    /// <summary>
    /// <see cref="RenderedSubTile"/> of the sub.
    /// </summary>
    RenderedSubTile rst;
    /// <summary>
    /// The scale of the display when it's full; needed as water display is "0 to 1 scale".
    /// </summary>
    Vector3 originalScale;

    void OnEnable()
    {
        rst = GetComponentInParent<RenderedSubTile>();
        originalScale = transform.localScale;
    }

    void OnDisable()
    {
        transform.localScale = originalScale;
    }

    void Update()
    {
        if (rst.Sub == null) return;

        // Modify water display to be a relative value of
        // (total water in sub) / (total volume in sub * max_per_cell)

        int volume = 0, waterTotal = 0;
        foreach (var segment in rst.Sub.waterGrid.segments)
        {
            volume += segment.volume;
            waterTotal += segment.water;
        }

        // A sub with zero volume reads as empty instead of dividing by zero.
        float fill = volume <= 0 ? 0 : ((float)waterTotal / (volume * WaterGrid.MAX_PER_CELL));
        transform.localScale = new Vector3(originalScale.x, originalScale.y * fill, originalScale.z);
    }
}

/// <summary>
/// Represents the drivers seat's radar zoom lever - the third lever that is slightly shorter positioned above throttle lever.
/// </summary>
public class ZoomLever : MonoBehaviour
{
    /// <summary>
    /// <see cref="RenderedSubTile"/> of the sub.
    /// </summary>
    RenderedSubTile rst;

    /// <summary>
    /// Reference to radar cam extras, required to read the current radar zoom.
    /// </summary>
    Prototype_RadarCamCubemapExtras radar;
    /// <summary>
    /// Reference to the turning wheel for conditionally enabling left hand spot.
    /// </summary>
    TurningWheel turningWheel;
    /// <summary>
    /// The lever's local position, stored so that offset animations can be applied relative to initial position.
    /// </summary>
    Vector3 localStart;
    /// <summary>
    /// Reference to <see cref="RiseLever"/> in current sub for conditional left hand spot enabling if it's moving.
    /// </summary>
    RiseLever riseLever;
    /// <summary>
    /// How far the lever should move given the maximum normalized zoom value of 1.
    /// </summary>
    public Vector3 maxOffset;
    /// <summary>
    /// Reference to <see cref="DriversSeat"/> of the sub, needed for hand IKs.
    /// </summary>
    DriversSeat seat;
    /// <summary>
    /// Storage for detection of actual zoom modifications, allows hand IK to be enabled/disabled.
    /// </summary>
    float lastLogZ;
    /// <summary>
    /// Whether the zoom level was modified recently, as detected by <see cref="lastLogZ"/>.
    /// </summary>
    bool zoomModified;

    void OnEnable()
    {
        rst = GetComponentInParent<RenderedSubTile>();
        turningWheel = rst.GetComponentInChildren<TurningWheel>();
        riseLever = rst.GetComponentInChildren<RiseLever>();
        seat = rst.GetComponentInChildren<DriversSeat>();
        localStart = transform.localPosition;
    }

    void OnDisable()
    {
        transform.localPosition = localStart;
    }

    void Update()
    {
        if (rst.Sub == null) return;
        // find camera IF exist
        if (radar == null)
        {
            if (rst.Sub.tiler.TryGetTile(6, out var cmpTile))
                radar = cmpTile.GetComponentInChildren<Prototype_RadarCamCubemapExtras>();

            // The lever is not driven until tile 6 has a radar component; Update retries the
            // lookup each frame until it is found.
            if (radar == null) return;
        }

        // update offset to account for zoom value;
        // the zoom is first converted to log scale, then to a 0-1 value
        // between the minimum and maximum zoom
        var logMin = Mathf.Log10(Prototype_OrbitCam.ZOOM_MIN);
        var logMax = Mathf.Log10(Prototype_OrbitCam.ZOOM_MAX);
        // Log scale gives equal lever travel for each zoom factor. If zoom equals ZOOM_MIN the
        // value is 0, at ZOOM_MAX it is 1, and at their geometric mean it is 0.5.
        var zNormal = (Mathf.Log10(radar.zoom) - logMin) / (logMax - logMin);
        transform.localPosition = localStart + zNormal * maxOffset;

        // left hand goes to the rise lever if it's moving, else to the wheel if it's turning,
        // else to this lever if the zoom was modified, else nowhere

        if (Mathf.Abs(riseLever.smoothedRise) > 0.1f)
            seat.leftHandSpot = riseLever.transform;
        else if (turningWheel.turning)
            seat.leftHandSpot = turningWheel.handSpot;
        else if (zoomModified)
            seat.leftHandSpot = transform;
        else
            seat.leftHandSpot = null;
    }
    void FixedUpdate()
    {
        if (radar == null) return;
        var currLogZ = Mathf.Log10(radar.zoom);
        // lastLogZ starts at 0, so the first fixed step after the radar is found may report the
        // zoom as modified.
        zoomModified = Mathf.Abs(currLogZ - lastLogZ) > 0.0075f;
        lastLogZ = currLogZ;
    }
}

/// <summary>
/// Represents a sliding double door.
/// </summary>
public class WideDoorInteractable : NetInteractable
{
    /// <summary>
    /// The object that will be moved sideways as the state of the door - close / open - changes.
    /// </summary>
    public Transform doorL;
    /// <summary>
    /// The object that will be moved sideways as the state of the door - close / open - changes.
    /// </summary>
    public Transform doorR;

    /// <summary>
    /// <see cref="AudioSource"/>, with set <see cref="AudioClip"/>, used for playing sound effect when door changes states.
    /// </summary>
    AudioSource source;

    /// <summary>
    /// Whether the door is open.
    /// If null, the local state is the state that is loaded from <see cref="isOpen"/>.
    /// </summary>
    bool? openLocal = null;
    /// <summary>
    /// Whether the door is open.
    /// If null, the local state is the state that is loaded from <see cref="isOpen"/>.
    /// </summary>
    public bool IsOpen => openLocal ?? isOpen.Value;

    /// <summary>
    /// When the last change to the door state was made.
    /// Used to interpolate the door animation between states.
    /// </summary>
    float changeTime;
    /// <summary>
    /// How long the door animation should be at maximum.
    /// </summary>
    public float animationDuration = 4f;

    /// <summary>
    /// State of the door; set to be synced from the host.
    /// </summary>
    public readonly SyncVar<bool> isOpen = new();

    /// <summary>
    /// The local's <see cref="RenderedSubTile"/>, for finding a <see cref="SubBehaviour"/> to modify hole flows on.
    /// </summary>
    RenderedSubTile renderedSubTile;
    /// <summary>
    /// State of when the door is entirely closed; used to detect changes and adjust holes.
    /// </summary>
    bool wasWalledOff;
    /// <summary>
    /// Local parent position at the start of the world; used to animate relative to this.
    /// </summary>
    Vector3 originalLocalPos;
    /// <summary>
    /// Bottom-level segment bounds that are contained in footprint; see <see cref="Holeable.EnsureSegments"/>.
    /// </summary>
    Vector2Int? segmentsBottom;
    /// <summary>
    /// Top-level segment bounds that are contained in footprint; see <see cref="Holeable.EnsureSegments"/>.
    /// </summary>
    Vector2Int? segmentsTop;
    /// <summary>
    /// Last flow value set across holes, required to set holes to full again.
    /// </summary>
    int lastFlow;
    /// <summary>
    /// First point of the Holeable's footprint, passed for ease of calculation.
    /// </summary>
    Vector3Int pos;
    /// <summary>
    /// Second point of the Holeable's footprint, passed for ease of calculation.
    /// </summary>
    Vector3Int otherPos;

    BoxCollider boxCollider;

    [ServerRpc(RequireOwnership = false)]
    void SetIsOpen(bool newIsOpen)
    {
        isOpen.Value = newIsOpen;
    }

    SyncVar<bool>.OnChanged isOpenChanged;
    void OnEnable()
    {
        renderedSubTile = GetComponentInParent<RenderedSubTile>();
        boxCollider = GetComponent<BoxCollider>();

        source = GetComponent<AudioSource>();
        originalLocalPos = transform.localPosition;
        // A change time far in the past means the door starts fully settled in its synced state,
        // and it can be used straight away.
        changeTime = -100;
        isOpen.OnChange += isOpenChanged = (_, nval, _) =>
        {
            // Ignore if local value already matches server value
            if (openLocal != null && openLocal.Value == nval) return;
            changeTime = Time.time;
            // Clearing the prediction hands control back to the server value, including when the
            // server rejects or overrides a local change.
            openLocal = null;
            source.PlayOneShot(source.clip);
        };
    }
    void OnDisable()
    {
        transform.localPosition = originalLocalPos;
        // The handler goes with the prediction it would have cleared; OnEnable adds it again.
        isOpen.OnChange -= isOpenChanged;
        openLocal = null;
    }
    public override string ActionDisplayText(PController_Interactor.Mod modifier)
        => Time.time - changeTime < animationDuration ? "" : !IsOpen ? "Open Door" : "Close Door";
    public override void Interact(PController_Interactor.Mod modifier)
    {
        // The door opens or closes locally at once and the request goes to the server; OnChange
        // later drops the echo of that same value.
        openLocal = !IsOpen; changeTime = Time.time;
        source.PlayOneShot(source.clip);
        SetIsOpen(openLocal.Value);
    }
    public override bool CanInteract() => ActionDisplayText(PController_Interactor.Mod.None) != "";


    void Update()
    {
        var t = Mathf.Clamp01((Time.time - changeTime) / animationDuration);
        // When closing, t runs from 1 down to 0, so the doors slide back in.
        if (!IsOpen) t = 1 - t;

        boxCollider.isTrigger = IsOpen;
        doorL.localPosition = Vector3.left * t * 0.8f;
        doorR.localPosition = Vector3.right * t * 0.8f;

        // detect whether walled off across entire width
        // or not, and adjust holes appropriately

        var isWalledOff = t < 0.5f;
        // Only the controller changes the water grid, and only on a change of state, so each
        // crossing applies one adjustment.
        if (IsController && isWalledOff != wasWalledOff)
        {
            wasWalledOff = isWalledOff;

            Holeable.EnsureSegments(ref segmentsBottom, ref pos, ref otherPos, renderedSubTile);
            Holeable.EnsureSegments(ref segmentsTop, ref pos, ref otherPos, renderedSubTile, Vector3Int.up);

            if (segmentsBottom != null)
            {
                // Holes are changed by the difference from the last flow, e.g. opening adds 2 ×
                // MAX_PER_CELL and closing takes the same amount away, so the totals never pile
                // up.
                var newLastFlow = isWalledOff ? 0 : WaterGrid.MAX_PER_CELL * 2;
                int flowToSet = newLastFlow - lastFlow;

                renderedSubTile.Sub.waterGrid.AdjustHole(segmentsBottom.Value.x, segmentsBottom.Value.y, flowToSet);
                // segmentsTop is read without its own null check; it is assumed to resolve
                // whenever segmentsBottom does.
                renderedSubTile.Sub.waterGrid.AdjustHole(segmentsTop.Value.x, segmentsTop.Value.y, flowToSet);
                lastFlow = newLastFlow;
            }
        }
    }
}

/// <summary>
/// Represents a "horizontal garage door".
/// </summary>
public class WideDoorGarageInteractable : NetInteractable
{
    /// <summary>
    /// Renderer for a transparent slider, moved up and down rather than doors like in <see cref="WideDoorInteractable"/>.
    /// </summary>
    public Renderer slider;
    /// <summary>
    /// Collider, associated with the Renderer, that blocks off players while the door is closed.
    /// </summary>
    public Collider collision;

    /// <summary>
    /// Last change in <see cref="isOpen"/> state of the door.
    /// </summary>
    float lastChangeTime;
    /// <summary>
    /// The <see cref="slider"/>'s local position at the start of the world; used to animate relative to this.
    /// </summary>
    Vector3 originalLP;

    /// <summary>
    /// The local's <see cref="RenderedSubTile"/>, for finding a <see cref="SubBehaviour"/> to modify hole flows on.
    /// </summary>
    RenderedSubTile rst;
    /// <summary>
    /// <see cref="AudioSource"/>, with set <see cref="AudioClip"/>, used for playing sound effect when door changes states.
    /// </summary>
    AudioSource audioSource;
    /// <summary>
    /// Unique instantiated material for a slider.
    /// </summary>
    Material sliderMat;

    /// <summary>
    /// Whether the slider material and change listener were already set up.
    /// </summary>
    bool initialized;

    /// <summary>
    /// Bottom-level segment bounds that are contained in footprint; see <see cref="Holeable.EnsureSegments"/>.
    /// </summary>
    Vector2Int? segmentsBottom;
    /// <summary>
    /// Top-level segment bounds that are contained in footprint; see <see cref="Holeable.EnsureSegments"/>.
    /// </summary>
    Vector2Int? segmentsTop;
    /// <summary>
    /// Last flow value set across holes, required to set holes to full again.
    /// </summary>
    int lastFlow;
    /// <summary>
    /// First point of the Holeable's footprint, passed for ease of calculation.
    /// </summary>
    Vector3Int pos;
    /// <summary>
    /// Second point of the Holeable's footprint, passed for ease of calculation.
    /// </summary>
    Vector3Int otherPos;

    /// <summary>
    /// State of when the door is entirely closed; used to detect changes and adjust holes.
    /// </summary>
    bool wasWalledOff;

    /// <summary>
    /// State of whether the door is open; SyncVar means server has authority.
    /// </summary>
    public readonly SyncVar<bool> isOpen = new();

    [ServerRpc(RequireOwnership = false)]
    void SetIsOpen(bool v) { isOpen.Value = v; }

    float T
    {
        get
        {
            // The door takes a fixed 0.5 s to animate, and interaction is locked out for the same
            // time.
            var t = Mathf.Clamp01((Time.time - lastChangeTime) / 0.5f);
            if (!isOpen.Value) t = 1 - t;
            return t;
        }
    }

    /// <summary>
    /// Unlike the sliding door there is no local prediction; the slider moves only once the server
    /// value changes.
    /// </summary>
    public override void Interact(PController_Interactor.Mod modifier) { SetIsOpen(!isOpen.Value); }
    public override bool CanInteract() => Time.time - lastChangeTime >= 0.5f;
    public override string ActionDisplayText(PController_Interactor.Mod modifier) => !isOpen.Value ? "Open Door" : "Close Door";

    void OnEnable()
    {
        rst = GetComponentInParent<RenderedSubTile>();
        audioSource = GetComponent<AudioSource>();
        originalLP = slider.transform.localPosition;

        // The material and listener are set up only once per instance, so re-enabling neither
        // clones the material again nor adds a second handler.
        if (initialized) return;
        initialized = true;
        lastChangeTime = -999;
        // A material copy per door stops the _YLimit value from being shared by every slider that
        // uses the same material.
        sliderMat = slider.sharedMaterial = Instantiate(slider.sharedMaterial);
        isOpen.OnChange += (_, _, _) =>
        {
            lastChangeTime = Time.time;
            audioSource.Play();
        };
    }

    void Update()
    {
        var t = T;

        collision.enabled = !isOpen.Value;
        slider.transform.localPosition = originalLP + Vector3.up * (1.9f * t);
        // The clipping limit follows the door in world space, one unit above its origin.
        sliderMat.SetFloat("_YLimit", transform.position.y + 1);

        // detect whether walled off across entire width
        // or not, and adjust holes appropriately

        var isWalledOff = t < 0.5f;
        if (IsController && isWalledOff != wasWalledOff)
        {
            wasWalledOff = isWalledOff;

            Holeable.EnsureSegments(ref segmentsBottom, ref pos, ref otherPos, rst);
            Holeable.EnsureSegments(ref segmentsTop, ref pos, ref otherPos, rst, Vector3Int.up);

            if (segmentsBottom != null)
            {
                var newLastFlow = isWalledOff ? 0 : WaterGrid.MAX_PER_CELL * 2;
                int flowToSet = newLastFlow - lastFlow;

                rst.Sub.waterGrid.AdjustHole(segmentsBottom.Value.x, segmentsBottom.Value.y, flowToSet);
                rst.Sub.waterGrid.AdjustHole(segmentsTop.Value.x, segmentsTop.Value.y, flowToSet);
                lastFlow = newLastFlow;
            }
        }
    }
}

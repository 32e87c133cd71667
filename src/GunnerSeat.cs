/*
 * A seat that gathers the gun tiles on its sub that share its channel, orders them by subchannel
 * and lets the occupant switch guns with hotbar keys while looking through a gun camera. Setup
 * runs lazily in SeatUpdate and repeats every frame until at least one gun is found. The selected
 * index is kept locally while the camera is at a gun and is otherwise read from the synced value.
 * One HUD row per gun is built and highlighted, and the content swings after recent fire.
 */
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;
using UnityEngine.UI;

public class GunnerSeat : Seat
{
    public Transform content;
    public AudioSource triggerAudio;
    public GameObject hudCanvas, hudHotkeyPrefab;
    public Transform hudHotkeyRoot;
    [HideInInspector]
    public ContainerSpawner ammoContainer;

    private bool initialized;
    private RenderedSubTile rst;
    public List<HardpointGunBehavior> guns;

    /// <summary>
    /// Built in the same order as the sorted guns; the highlight loop indexes both lists by the
    /// same i.
    /// </summary>
    List<GunHotkeyHudRow> hudRows = new();

    int channel = -1;
    float creationTime;
    InputAction[] selectGunActions;
    int localGunIndex;
    public readonly SyncVar<int> gunIndex = new();

    [HideInInspector]
    public PoweredTileBehavior poweredTileBehavior;

    bool wasHudActive = true;

    /// <summary>
    /// True when the camera sits at any gun's control point.
    /// </summary>
    bool IsCameraAnyGun
    {
        get
        {
            foreach (var gun in guns)
            {
                if (gun.camControlPoint.IsCameraHere)
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// The local index is used while this client looks through a gun, so key presses take effect at
    /// once; otherwise the synced value is used.
    /// </summary>
    int GunIndex => IsCameraAnyGun ? localGunIndex : gunIndex.Value;

    [ServerRpc(RequireOwnership = false)]
    void SetGunIndex(int index) => gunIndex.Value = index;

    protected override void SeatEnable()
    {
        poweredTileBehavior = GetComponent<PoweredTileBehavior>();
        rst = GetComponentInParent<RenderedSubTile>();
        creationTime = Time.time;
        // Only five actions exist, so only the first five guns can be picked by key.
        selectGunActions = new InputAction[5];
        for (int i = 0; i < 5; i++)
        {
            selectGunActions[i] = InputSystem.actions.FindAction($"Hotbar{i + 1}");
        }
    }

    protected override void SeatUpdate()
    {
        // Nothing runs during the first second after enable.
        if (Time.time - creationTime < 1)
            return;

        var idx = GunIndex;
        // An index at or past the gun count gives no gun and a null camera point.
        var gun = idx < (guns?.Count ?? 0) ? guns[idx] : null;
        cameraPoint = gun?.camControlPoint;

        var hudActive = false;

        if (IsCameraAnyGun)
        {
            hudActive = true;

            for (int i = 0; i < guns.Count; i++)
            {
                hudRows[i].hotkeyBg.color = new Color(1, 1, 1, localGunIndex == i ? 0.3f : 0.0f);
            }

            for (int i = 0; i < selectGunActions.Length; i++)
            {
                // The key of the current gun is ignored, and the first pressed key wins because of
                // the break.
                if (i < guns.Count && i != localGunIndex)
                {
                    if (selectGunActions[i].WasPressedThisFrame())
                    {
                        idx = i;
                        localGunIndex = i;
                        SetGunIndex(i);

                        cameraPoint.isActive = false;
                        gun = guns[idx];
                        cameraPoint = gun.camControlPoint;
                        cameraPoint.isActive = true;
                        break;
                    }
                }
            }
        }
        else
        {
            // Keeps the local index in step so the camera starts on the synced gun when it
            // arrives.
            localGunIndex = idx;
        }

        // wasHudActive starts true, so the HUD is hidden on the first frame without a gun camera.
        if (hudActive != wasHudActive)
        {
            wasHudActive = hudActive;
            hudCanvas.SetActive(hudActive);
        }

        if (gun != null)
        {
            float lastFire = 0;
            foreach (var o in guns)
            {
                lastFire = Mathf.Max(o.lastShootTime, lastFire);
            }

            // Example: 0.2 s after the last shot, clamp gives 0.6 and intensity is 1 - 0.5/0.9 ≈
            // 0.44. Intensity ramps up over the first 1/30 s and falls back to 0 at 1/3 s.
            float bounceIntensity = Mathf.Clamp01((Time.time - lastFire)*3);
            if (bounceIntensity < 0.1f)
            {
                bounceIntensity = bounceIntensity * 10f;
            }
            else
            {
                bounceIntensity = 1f - (bounceIntensity - 0.1f) / (1f - 0.1f);
            }
            
            // A yaw wobble of up to 15 degrees is added to the gun's own local rotation.
            content.localEulerAngles = gun.transform.localEulerAngles + Vector3.up * Mathf.Sin(Time.time * 14f) * 15 * bounceIntensity;
        }

        if (initialized || (rst?.Sub?.tiler?.allTiles?.Count ?? 0) == 0)
            return;
        channel = rst.Get<HardpointChannelData>().channel;
        
        List<RenderedSubTile> allTiles = new();
        // Only tiles with this seat's channel are taken, and each is bound back to this seat.
        rst.Sub.tiler.TryGetTiles(35, allTiles);

        guns.Clear();
        foreach (var tile in allTiles)
        {
            if (tile.Get<HardpointChannelData>()?.channel == channel)
            {
                var hardpointGun = tile.GetComponent<HardpointGunBehavior>();
                hardpointGun.seat = this;
                guns.Add(hardpointGun);
            }
        }
        
        allTiles.Clear();
        // The first matching tile becomes the ammo container.
        rst.Sub.tiler.TryGetTiles(54, allTiles);
        foreach (var tile in allTiles)
        {
            if (tile.Get<HardpointChannelData>()?.channel == channel)
            {
                ammoContainer = tile.GetComponent<ContainerSpawner>();
                break;
            }
        }

        if (guns.Count > 0)
        {
            initialized = true;
            guns.Sort((a,b) => a.GetComponent<RenderedSubTile>().Get<HardpointChannelData>().subChannel - b.GetComponent<RenderedSubTile>().Get<HardpointChannelData>().subChannel);
            cameraPoint = guns[0].camControlPoint;

            for (int i = 0; i < guns.Count; i++)
            {
                var go = Instantiate(hudHotkeyPrefab);
                var rt = (RectTransform)go.transform;
                rt.SetParent(hudHotkeyRoot);
                rt.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, rt.sizeDelta.x);
                // Rows are centred on the root: offset = (i - (n-1)/2) * height * 1.5. Example:
                // with n=3 and height 20, the offsets are -30, 0 and 30.
                var offset = ((guns.Count - 1) * -1/2f + i) * rt.sizeDelta.y * 1.5f;
                rt.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, offset, rt.sizeDelta.y);
                
                var row = go.GetComponent<GunHotkeyHudRow>();
                // The number shown matches the HotbarN action that selects this gun.
                row.textHotkey.text = $"{i + 1}";
                if (i == 0)
                    row.textLabel.text = "Top Gun";
                else if (i == 1)
                    row.textLabel.text = "Bottom Gun";
                else
                    row.textLabel.text = $"Gun {i+1}";
                
                hudRows.Add(row);
            }
        }
    }
}

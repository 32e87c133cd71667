/*
 * Runs a networked microwave that cooks ingredients into an item. A start request on the server
 * sets the synced printing state, and every peer derives cooking progress from the shared start
 * timestamp. When the cook finishes, the controller spawns the output and reopens the door. Any
 * client may ask to toggle the door, but Update recomputes forceDoorState every frame, the server
 * rejects requests that disagree with it, and the controller writes the forced value directly.
 * Button text, materials, light, sounds and door angle all follow from the synced values each
 * frame.
 */
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.Events;

public class MicrowaveBehavior : NetworkBehaviour
{
    public Transform printOutputSpot;
    public Material matPrintBlocked, matPrintReady;
    public MicrowaveButton microwaveButton;
    public AudioSource sourceMicrowave;
    public Transform door;
    public Light microwaveLight;
    public MicrowaveButton doorButton;
    public AudioClip clipOpen, clipClose;
    [HideInInspector]
    public MicrowaveIngredientsBehavior ingredientsBehavior;
    bool pendingSpawn;
    SyncVar<bool>.OnChanged doorStateChanged;

    void OnEnable()
    {
        microwaveButton.onClick = new UnityEngine.Events.UnityAction(StartButtonClicked);
        doorButton.onClick = new UnityEngine.Events.UnityAction(DoorButtonClicked);

        doorState.OnChange += doorStateChanged = (pval, nval, asServer) =>
        {
            doorStateChangeTime = Time.time;
            if (!asServer)
                sourceMicrowave.PlayOneShot(nval ? clipOpen : clipClose);
        };

        buttonRenderer = microwaveButton.GetComponent<Renderer>();
        ingredientsBehavior = GetComponentInChildren<MicrowaveIngredientsBehavior>();
    }
    
    void OnDisable()
    {
        doorState.OnChange -= doorStateChanged;
    }

    [ServerRpc(RequireOwnership = false)]
    void StartPrinting()
    {
        // The check uses the server's own per-frame readyToPrint, not the caller's; pendingSpawn
        // marks that the coming completion should produce output.
        if (!readyToPrint)
            return;
        isPrinting.Value = true;
        serverTimePrintStateChanged.Value = Time.time;
        pendingSpawn = true;
    }
    
    void StartButtonClicked()
    {
        if (readyToPrint)
        {
            StartPrinting();
        }
    }

    [ServerRpc(RequireOwnership = false)]
    void SetDoorState(bool v)
    {
        // A request against the forced state is dropped; when nothing is forced, either value goes
        // through.
        if (forceDoorState.HasValue)
        {
            if (v != forceDoorState.Value)
                return;
        }
        doorState.Value = v;
    }

    void DoorButtonClicked()
    {
        SetDoorState(!doorState.Value);
    }

    bool readyToPrint;
    Renderer buttonRenderer;
    bool? forceDoorState = null;
    float doorStateChangeTime;

    public float PrintT
    {
        get
        {
            // Progress runs from 0 to 1 over 15 seconds after the synced timestamp, converted to
            // local time, so 7.5 s after start gives 0.5; it reads 0 whenever not printing.
            var t = Mathf.Clamp01((Time.time - ServerTimeManager.ToLocalTime(serverTimePrintStateChanged.Value)) / 15f);
            if (!isPrinting.Value)
                t = 0;

            return t;
        }
    }

    public int dbgItemId;
    int lastPrintItemId = -1;

    void Update()
    {
        readyToPrint = !isPrinting.Value && ingredientsBehavior.requirementsMet;

        var t = PrintT;

        dbgItemId = printItemId.Value;
        
        // Later rules override earlier ones, so the door is left free only when an item id is set,
        // requirementsMet is false, no cook is running and the door is not mid-swing.
        forceDoorState = null;

        if (t > 0 && t < 1f)
            forceDoorState = false;

        if (ingredientsBehavior.requirementsMet)
            forceDoorState = false;

        var doorT = Mathf.Clamp01((Time.time - doorStateChangeTime) / 0.25f);
        if (!doorState.Value)
            doorT = 1 - doorT;
        if (doorT > 0 && doorT < 1f)
            forceDoorState = doorState.Value;

        // A newly assigned positive item id opens the door and clears requirementsMet on this
        // peer.
        if (lastPrintItemId != printItemId.Value &&
            printItemId.Value > 0)
        {
            forceDoorState = true;
            ingredientsBehavior.requirementsMet = false;
        }

        if (printItemId.Value <= 0)
        {
            forceDoorState = false;
        }

        if (isPrinting.Value)
        {
            forceDoorState = false;
        }

        lastPrintItemId = printItemId.Value;

        if (forceDoorState.HasValue)
            doorButton.message = "";
        else
            doorButton.message = doorState.Value ? "Close" : "Open";

        // Only the controller writes the synced flag; other peers just hide the door button text
        // while a state is forced.
        if (IsController && forceDoorState.HasValue && doorState.Value != forceDoorState.Value)
        {
            Debug.Log($"forceDoorState.Value={forceDoorState.Value} reqsMet={ingredientsBehavior.requirementsMet} t={t}");
            doorState.Value = forceDoorState.Value;
        }

        // doorT climbs 0 to 1 over 0.25 s after opening and falls back after closing, swinging the
        // door between 0 and -120 degrees about local X.
        door.transform.localEulerAngles = (Vector3.right) * doorT * -120f;
        microwaveButton.message = readyToPrint ? "Start Cookin" : "";
        buttonRenderer.sharedMaterial = (microwaveButton.message == "") ? matPrintBlocked : matPrintReady;

        if (isPrinting.Value && !sourceMicrowave.isPlaying)
            if (t < 0.3f)
                sourceMicrowave.Play();

        float lightIntensity = 0;
        
        if (t > 0)
        {
            // Gives a base glow of 0.1 once t passes 0.01, plus a sine that completes three cycles
            // over the cook; a sum at or below zero turns the light off.
            lightIntensity = Mathf.Clamp01(t * 100f) * 0.1f + Mathf.Sin(t * 6f * Mathf.PI) * 0.3f;
        }

        // t hits exactly 1 only once Clamp01 saturates, 15 s after start; clearing isPrinting
        // makes PrintT read 0 next frame, so this runs once per cook.
        if (t == 1 && IsController)
        {
            TryCreateItem();
            isPrinting.Value = false;
            serverTimePrintStateChanged.Value = Time.time;
            doorState.Value = true;
            printItemId.Value = 0;
        }
        
        microwaveLight.intensity = lightIntensity * 3f;
        microwaveLight.enabled = lightIntensity > 0;
    }

    public readonly SyncVar<bool> isPrinting = new(false);
    public readonly SyncVar<float> serverTimePrintStateChanged = new();
    public readonly SyncVar<int> printItemId = new();
    public readonly SyncVar<bool> doorState = new();

    /// <summary>
    /// Spawns the cook's output at most once per started cook, guarded by pendingSpawn, then
    /// empties the ingredients.
    /// </summary>
    void TryCreateItem()
    {
        if (IsController)
        {
            if (pendingSpawn)
            {
                pendingSpawn = false;
                // Item id 10 spawns a player body instead of an item, using the rounded durability
                // of the ingredient with id 33 as the controller id.
                if (printItemId.Value == 10)
                {
                    var controllerId = -1;
                    // If several ingredients have id 33, the last one wins; with none, -1 is
                    // looked up.
                    for (int i = 0; i < ingredientsBehavior.ingredients.Count; i++)
                    {
                        var item = ingredientsBehavior.ingredients[i];
                        if (item != null && item.id == 33)
                        {
                            controllerId = Mathf.RoundToInt(item.durability);
                        }
                    }
                    
                    if (SessionInfo.TryGetPlayerInfo(controllerId, out var playerInfo))
                    {
                        // Any existing controller for that id loses ownership before the new body
                        // is spawned and handed to that player's connection.
                        if (PControllerManager.TryGet(controllerId, out var testOwner))
                        {
                            testOwner.RemoveOwnership();
                        }

                        var human = Instantiate(Stuff.HumanPrefab, printOutputSpot.position, printOutputSpot.rotation);
                        human.GetComponent<PControllerManager>().playerCustomization.Value = playerInfo.customizationInfo;
                        var humanNetObj = human.GetComponent<NetworkObject>();
                        Spawn(humanNetObj);
                        humanNetObj.GiveOwnership(playerInfo.conn);
                    }
                }
                else
                {
                    // Every other id becomes one item with durability 1, dropped at the output
                    // spot through the container system.
                    ContainerManager.instance.TryPerformAction(new()
                    {
                        sourceContainerId = ContainerManager.SPECIALSOURCEID_SPAWN,
                        sourceItem = new()
                        {
                            id = printItemId.Value,
                            count = 1,
                            durability = 1,
                        },
                        dropWp = printOutputSpot.position
                    });

                }
                ingredientsBehavior.ClearIngredients();
            }
        }
    }
}

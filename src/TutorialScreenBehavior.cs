/*
 * Moves a tutorial screen through numbered states. After each state change it slides from
 * stateLocations[state-1] to stateLocations[state] over 1.1 seconds, and once the slide ends it
 * shows only the screen for the current state. The controlling peer wires the buttons that set
 * state, and it advances state 2 to 3 once every shape deposit slot holds something. The synced
 * state drives the position and screens on all peers. stateLocations needs an entry at every state
 * index that is used.
 */
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

public class TutorialScreenBehavior : NetworkBehaviour
{
    public readonly SyncVar<int> state = new SyncVar<int>(); 
    public float timeStateChanged;
    public WorldCanvasButton btnState0;
    public WorldCanvasButton btnState1;
    public List<Transform> stateLocations;
    public List<GameObject> stateScreens;
    public List<ContainerSpawner> shapeDepositSlots;
    public List<ContainerSpawner> shapeSlots;
    public WorldCanvasButton btnAnimal1;
    public WorldCanvasButton btnAnimal2;
    public WorldCanvasButton btnAnimal3;

    private bool initialized;
    private bool stateChangeSubscribed;

    public AudioSource movementAudioSource;
    public Transform suckT1;
    public Transform suckT2;
    public Transform suckT3;
    
    void Update()
    {
        // Button wiring retries every frame until this peer is the controller. The change
        // subscription happens once, on the first Update.
        if (!initialized)
        {
            if (IsController)
            {
                initialized = true;
                btnState0.onClick = () => { state.Value = 1; };
                btnState1.onClick = () => { state.Value = 2; };
                btnAnimal1.onClick = () => { state.Value = 4; };
            }
            
            if (!stateChangeSubscribed)
            {
                stateChangeSubscribed = true;
                state.OnChange += (pval, nval, _) =>
                {
                    // Every peer stamps its own time when the synced state changes, which keeps
                    // the slides local.
                    if (nval != pval) timeStateChanged = Time.time;
                };
            }
        }

        if (state.Value == 2 && IsController)
        {
            var pass = true;
            foreach (var shapeDepositSlot in shapeDepositSlots)
            {
                // A null first slot means that deposit slot is still empty.
                if (shapeDepositSlot.container[0] == null) pass = false;
            }

            if (pass)
            {
                state.Value = 3;
                // The local stamp also restarts the slide on the controlling side at once.
                timeStateChanged = Time.time;
            }
        }

        var rawDur = Mathf.Clamp01((Time.time - timeStateChanged) / 1.1f);
        var dur = Extensions.EaseInOut(rawDur);
        var isAnimating = rawDur < 1;

        // This runs only when the state or the sliding flag changes, and the movement sound starts
        // when a slide begins.
        if (state.Value != lastState || isAnimating != lastIsMoving)
        {
            lastState = state.Value;
            if (isAnimating && !lastIsMoving)
            {
                movementAudioSource.Play();
            }
            lastIsMoving = isAnimating;
            for (int i = 0; i < stateScreens.Count; i++)
            {
                // All screens are hidden during a slide. After the slide into state 2, only
                // stateScreens[2] is active.
                stateScreens[i].SetActive(i == state.Value && !isAnimating);
            }
        }

        if (state.Value > 0)
        {
            var transforma = stateLocations[state.Value - 1];
            var transformb = stateLocations[state.Value];
            transform.position = Vector3.Lerp(transforma.position, transformb.position, dur);
        }
        else
        {
            transform.position = stateLocations[0].position;
        }
    }

    private int lastState = -1;
    /// <summary>
    /// lastState starting at -1 forces the first frame to set which screens are active.
    /// </summary>
    private bool lastIsMoving =true;
}

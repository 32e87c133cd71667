/*
 * Runs a reactor made of cells whose fuel and control rods sit in the matching slots of a
 * ContainerSpawner, slot i belonging to cell i. Each frame it recomputes cell radiation, the
 * neighbour indicators and a heat count from the slot contents, and shows heat as a row of bars.
 * Only the controller drains item durability and moves each cell's synced residue, once per
 * second. Cell slot interactions play sounds locally, and a ServerRpc relays them through
 * TargetRpcs to the other players.
 */
using UnityEngine;
using System.Collections.Generic;
using FishNet.Managing;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;

public class ReactorBehavior : NetworkBehaviour
{
    public GameObject neighborIndicatorPrefab;
    /// <summary>
    /// Keyed by (lower index, higher index), so each adjacent pair has one indicator.
    /// </summary>
    Dictionary<(int,int), Renderer> neighborIndicators = new Dictionary<(int, int), Renderer>();
    public List<ReactorCell> cells;
    public Material indicatorMatNeighbor;
    public Material indicatorMatControl;
    public Transform heatBarSpot;
    public GameObject heatBarPrefab;
    List<Renderer> heatBars = new List<Renderer>();
    public int lastHeat = 0;
    public int lastFrozenHeat = 0;
    public Material heatBarsMat;
    public Material heatBarsMatFrozen;
    public AudioClip clipInteract;
    public AudioClip clipTake;
    public AudioClip clipPlace;
    public AudioSource audioSourceActions;
    public AudioSource audioSourceBuzz;
    ContainerSpawner container;
    float lastPowerTick = 0f;
    /// <summary>
    /// Sized to cells.Count on the first Update; set for neighbours of active rods during a power
    /// tick.
    /// </summary>
    bool[] cellIsControlRodded = null;

    /// <summary>
    /// Creates one indicator per neighbour pair, only for i &lt; j, so each pair is built once, and
    /// hooks up every cell's slot callbacks.
    /// </summary>
    void OnEnable()
    {
        container = GetComponent<ContainerSpawner>();

        for (int i = 0; i < cells.Count; i++)
        {
            foreach (var j in cells[i].neighbors)
            {
                if(i < j){
                    var tupleKey = (i,j);

                    var instance = GameObject.Instantiate(neighborIndicatorPrefab);
                    neighborIndicators[tupleKey] = instance.GetComponentInChildren<Renderer>();
                    instance.transform.parent = cells[i].transform.parent;
                    var rawDir = cells[j].transform.localPosition - cells[i].transform.localPosition;
                    instance.transform.localPosition = 
                        0.5f * (cells[i].transform.localPosition) +
                        0.5f * (cells[j].transform.localPosition) +
                        Vector3.up * 0.03f;
                    instance.transform.localScale = Vector3.one;
                    instance.transform.localRotation = Quaternion.AngleAxis(90f, Vector3.up) * Quaternion.LookRotation(rawDir);
                }
            }

            var slot = cells[i].GetComponent<Diegetic_InteractableSlot>();
            // Records whether the action is a place before it runs, so the later relay can pick
            // the matching sound.
            slot.aboutToPerform = AboutToInteractWithCell;
            slot.afterPerform += AfterInteractWithCell;
        }
    }

    void OnDisable(){
        foreach (var rend in neighborIndicators.Values)
        {
            Destroy(rend.gameObject);
        }
        neighborIndicators.Clear();
        foreach (var cell in cells)
        {
            cell.GetComponent<Diegetic_InteractableSlot>().afterPerform -= AfterInteractWithCell;
        }
        // Resets the tick clock so re-enabling does not replay the ticks missed while disabled.
        lastPowerTick = Time.time;
    }

    bool latestActionWasPlace = false;

    void Update(){
        if(cellIsControlRodded == null)
            cellIsControlRodded = new bool[cells.Count];

        // Radiation and indicator visibility are rebuilt from scratch every frame.
        foreach (var cell in cells)
        {
            cell.radiation = 0f;
        }
        foreach (var renderer in neighborIndicators.Values)
        {
            renderer.enabled = false;
        }

        int heat = 0;
        int frozenHeat = 0;

        for (int i = 0; i < cells.Count; i++)
        {
            // Items with id 34 and durability above 0 count as fuel; an empty slot gives null and
            // counts as nothing.
            bool isFuelPresent = container[i]?.id == 34 && container[i]?.durability > 0;
            if(isFuelPresent){
                cells[i].radiation += 1f;
                heat += 2; // <-- value for fuel-present case
                // A fuel cell whose residue is exactly 1 adds to frozenHeat, which the buzz and
                // the frozen bars use.
                if(cells[i].residue.Value == 1)
                    frozenHeat ++;
            }
            
            foreach (var j in cells[i].neighbors)
            {
                var tupleKey = (Mathf.Min(i,j), Mathf.Max(i,j));
                // A rod next to fuel is checked before the i >= j skip, so it applies from either
                // side: a lone fuel cell beside one rod ends at 1 - 2 = -1 radiation and emits no
                // particles.
                if(isFuelPresent && container[j]?.id == 35 && container[j]?.durability > 0){
                    neighborIndicators[tupleKey].enabled = true;
                    neighborIndicators[tupleKey].sharedMaterial = indicatorMatControl;
                    cells[i].radiation -= 2f;
                    continue;
                }
                // Keys with i > j rely on cell j also listing i, since indicators were built only
                // from the lower index; fuel pairs past this point are counted once.
                if(i >= j) continue; // <-- hacky


                if(isFuelPresent && container[j]?.id == 34 && container[j]?.durability > 0){
                    neighborIndicators[tupleKey].enabled = true;
                    neighborIndicators[tupleKey].sharedMaterial = indicatorMatNeighbor;
                    cells[i].radiation += 0.5f;
                    cells[j].radiation += 0.5f;
                    // Two adjacent fuel cells with no rods give heat 2 + 2 + 1 = 5 and radiation
                    // 1.5 each.
                    heat++; // <-- value for neighbor-present and the neighbor pair
                }
            }
        }

        for (int i = 0; i < cells.Count; i++)
        {
            // Residue 1 shows at 0.99 alpha; otherwise 0.8 maps to 0.45, and anything at or below
            // 0.5 is invisible after clamping.
            var a = cells[i].residue.Value == 1f ? 0.99f : (cells[i].residue.Value - 0.5f) * 1.5f;
            var a2 =Mathf.Clamp01(a);

            cells[i].residueMaterial.color = cells[i].residueMaterial.color.WithA(a2);
            cells[i].particles.emitting = cells[i].radiation > 0f;
            // Cleared every frame; the power tick below sets it again before reading it.
            cellIsControlRodded[i] = false;
        }

        if(IsController){
            if(Time.time - lastPowerTick > 1f){
                // Adding one second rather than taking Time.time keeps a steady cadence; after a
                // stall it runs one catch-up tick per frame.
                lastPowerTick += 1f;
                for (int i = 0; i < container.Count; i++)
                {
                    if(container[i]?.id == 34 && container[i]?.durability > 0){
                        // 1/900 per tick empties full fuel in 900 seconds.
                        container[i].durability = Mathf.Clamp01(container[i].durability - 0.001111111111111f);
                        ContainerManager.SERVER_MarkDirty(container.containerId.Value, i);
                    }
                    else if(container[i]?.id == 35 && container[i]?.durability > 0){
                        // 1/3600 per tick, so 3600 seconds from full.
                        container[i].durability = Mathf.Clamp01(container[i].durability - 0.0002777777777778f); // <- four times as long
                        ContainerManager.SERVER_MarkDirty(container.containerId.Value, i);
                        foreach (var neighbor in cells[i].neighbors)
                        {
                            cellIsControlRodded[neighbor] = true;
                        }
                    }
                }
                for (int i = 0; i < cells.Count; i++)
                {

                    // Rodded cells gain residue, taking 600 ticks from 0 to 1; others lose it,
                    // taking 60 ticks from 1 to 0.
                    if(cellIsControlRodded[i]){
                        // cool cells when control-rodded (0.5 per second)
                        cells[i].residue.Value = Mathf.Clamp01(cells[i].residue.Value + 0.5f / 300);
                    }else{
                        // heat up otherwise (5 per second)
                        cells[i].residue.Value = Mathf.Clamp01(cells[i].residue.Value - 5f / 300);
                    }

                }
            }
        }

        // Ramps at 2 per second, so a full fade takes half a second; it rises while any unfrozen
        // heat remains.
        audioSourceBuzz.volume = Mathf.Clamp01(audioSourceBuzz.volume + 2 * Time.deltaTime * (heat - frozenHeat > 0 ? 1 : -1));

        // rebuild heat bars when the heat changes
        if(heat != lastHeat || frozenHeat != lastFrozenHeat){
            lastFrozenHeat = frozenHeat;
            lastHeat = heat;

            for (int i = 0; i < heat; i++)
            {
                // The bar pool only grows; bars past the current heat are disabled below.
                if(i >= heatBars.Count)
                {
                    var bar = GameObject.Instantiate(heatBarPrefab);
                    bar.transform.parent = heatBarSpot;
                    bar.transform.localEulerAngles = Vector3.zero;
                    var rend = bar.GetComponent<Renderer>();
                    heatBars.Add(rend);
                }
                // distribute horizontally
                var xo = (i / 2 - ((heat + 1) / 2 - 1) * 0.5f) * 0.125f;
                // and vertically in two rows
                var yo = (i % 2 == 0 ? 1 : -1) * 0.05f;
                    
                // For heat 5, (heat + 1) / 2 - 1 is 2, so integer i / 2 gives offsets -0.125,
                // -0.125, 0, 0, 0.125: pairs split by yo into columns centred on heatBarSpot.
                heatBars[i].transform.localPosition = -Vector3.right * xo + Vector3.up * yo;
                heatBars[i].transform.localScale = new Vector3(.075f, .075f, .1f);
                // The first heat - frozenHeat bars use the normal material and the rest the frozen
                // one: heat 5 with 2 frozen gives three normal and two frozen.
                heatBars[i].sharedMaterial = i < (heat - frozenHeat) ? heatBarsMat : heatBarsMatFrozen;
                heatBars[i].enabled = true;
            }
            for (int i = heat; i < heatBars.Count; i++)
            {
                heatBars[i].enabled = false;
            }
        }
    }

    void AboutToInteractWithCell(int index, ContainerManager.InvAction action){
        // Counts as a place when items move into this container, or when this container is the
        // source and the destination expects an item; anything else is a take.
        latestActionWasPlace = false;
        // determines whether a "place" interaction is performed.
        // "take" is default case
        if(action.sourceContainerId == container.containerId.Value && action.destExpectedItem?.id > 0){
            latestActionWasPlace = true;
        }
        if(action.destContainerId == container.containerId.Value && action.sourceItem?.id > 0){
            latestActionWasPlace = true;
        }
        audioSourceActions.PlayOneShot(clipInteract);
        // The same flag is kept for AfterInteractWithCell to relay.
        audioSourceActions.PlayOneShot(latestActionWasPlace ? clipPlace : clipTake);
    }

    void AfterInteractWithCell(int index, ContainerManager.InvAction action){
        // this only clientside execution, with serverRPC, so server finds out!
        PlaySoundServer(index, latestActionWasPlace);
    }

    [ServerRpc (RequireOwnership = false)]
    void PlaySoundServer(int index, bool isPlace, NetworkConnection caller=null){
        // relay the RPC to every client except the one who fired the ServerRpc
        foreach (var info in SessionInfo.instance.playerInfos)
        {
            // The caller is skipped because it already played the sounds in
            // AboutToInteractWithCell.
            if(info.conn != caller)
                PlaySoundOther(info.conn, index, isPlace);
        }
    }

    [TargetRpc]
    void PlaySoundOther(NetworkConnection conn, int index, bool isPlace){
        audioSourceActions.PlayOneShot(clipInteract);
        audioSourceActions.PlayOneShot(isPlace ? clipPlace : clipTake);
    }
}

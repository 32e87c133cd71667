using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

/// <summary>
/// The printer console's picker. In item mode the left column lists the categories (an item's first
/// tag) of the printable items, those with a print cost as the recipe screen counts them, and the
/// right column the items of the chosen category with their cost; an item whose print cost the
/// player carries (hands, hotbar, equipment) and whose printer is idle is paid for, asks the nearest
/// ItemPrintBehavior to print it and closes the console; otherwise the status line says why it is
/// refused. In body mode the one row asks the SpawnPlayerAction whose tank view is showing to print a
/// body; that closes the console when the print starts.
/// </summary>
public class PrintUICatItemSelection : MonoBehaviour
{
    public bool bodyMode;
    public Clickable2 rowPrefab;
    public RectTransform categoryArea;
    public RectTransform itemArea;
    public float rowSpacing = 10f;
    public TMP_Text status;

    readonly List<GameObject> rows = new List<GameObject>();
    bool? shownBodyMode;
    string category;

    void OnEnable() => shownBodyMode = null;

    static string Category(ItemDefinition def) => def.tags?.Length > 0 ? def.tags[0] : "other";

    static string Name(int id) => ItemDefinition.TryGet(id, out var def) ? def.DisplayName : $"#{id}";

    static string Cost(ItemDefinition def) => string.Join(", ", def.Get<ItemDataPrintCost>().costs.Select(c => $"{c.count} {Name(c.id)}"));

    /// <summary>The carried stacks of an item: container id, slot and item.</summary>
    static IEnumerable<(int containerId, int index, Item item)> Carried(int id)
    {
        var inv = P_PlayerInvController.me;
        if (inv == null) yield break;
        foreach (var spawner in new[] { inv.hands, inv.hotbar, inv.equipment })
        {
            var c = spawner.container;
            for (int i = 0; c != null && i < c.Count; i++)
                if (c[i]?.id == id) yield return (spawner.containerId.Value, i, c[i]);
        }
    }

    void Update()
    {
        // The opener sets bodyMode after showing the console, so a change is picked up here.
        if (shownBodyMode == bodyMode) return;
        shownBodyMode = bodyMode;
        foreach (var row in rows) Destroy(row);
        rows.Clear();
        status.text = "";
        if (bodyMode)
        {
            AddRow(itemArea, 0, "Print Body", null, BodyClicked);
            return;
        }
        var printable = ItemDefinition.definitions.Values.Where(d => d.Get<ItemDataPrintCost>()?.costs?.Count > 0).OrderBy(d => d.id).ToList();
        var categories = printable.Select(Category).Distinct().OrderBy(c => c).ToList();
        if (!categories.Contains(category)) category = categories.FirstOrDefault();
        for (int i = 0; i < categories.Count; i++) AddRow(categoryArea, i, categories[i], categories[i], CategoryClicked);
        var items = printable.Where(d => Category(d) == category).ToList();
        for (int i = 0; i < items.Count; i++) AddRow(itemArea, i, $"{items[i].DisplayName} ({Cost(items[i])})", items[i].id, ItemClicked);
    }

    void AddRow(RectTransform area, int index, string label, object data, Clickable2.OnSelect onSelect)
    {
        var row = Instantiate(rowPrefab, area);
        var t = (RectTransform)row.transform;
        t.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, (t.sizeDelta.y + rowSpacing) * index, t.sizeDelta.y);
        row.GetComponentInChildren<TMP_Text>(true).text = label;
        row.data = data;
        row.onSelect = onSelect;
        row.gameObject.SetActive(true);
        rows.Add(row.gameObject);
    }

    void CategoryClicked(object data)
    {
        category = (string)data;
        shownBodyMode = null;
    }

    void ItemClicked(object data)
    {
        var from = Camera.main != null ? Camera.main.transform.position : transform.position;
        var printer = FindObjectsByType<ItemPrintBehavior>(FindObjectsSortMode.None).OrderBy(p => (p.transform.position - from).sqrMagnitude).FirstOrDefault();
        if (printer == null) { Debug.LogWarning("No item printer to print on"); return; }
        var costs = ItemDefinition.definitions[(int)data].Get<ItemDataPrintCost>().costs;
        var missing = costs.FirstOrDefault(c => Carried(c.id).Sum(s => s.item.count) < c.count);
        if (missing != null) { status.text = $"Needs {missing.count} {Name(missing.id)}"; return; }
        var company = printer.GetComponentInParent<RenderedSubTile>().GetComponentInChildren<CompanyPrinterBehavior>();
        if (company.printRunning.Value || !company.Ready) { status.text = "The printer is busy"; return; }
        foreach (var c in costs)
        {
            int left = c.count;
            foreach (var (cid, ix, item) in Carried(c.id).ToList())
            {
                int take = Mathf.Min(left, item.count);
                ContainerManager.instance.TryPerformAction(new ContainerManager.InvAction
                {
                    sourceContainerId = cid,
                    sourceIndex = ix,
                    sourceItem = item,
                    sourceAmt = take,
                    destContainerId = ContainerManager.SPECIALDEST_DESTROY
                });
                if ((left -= take) == 0) break;
            }
        }
        printer.TryPrintObject((int)data);
        PrinterUIRoot.instance.content.SetActive(false);
    }

    void BodyClicked(object data)
    {
        FindObjectsByType<SpawnPlayerAction>(FindObjectsSortMode.None).FirstOrDefault(s => s.GetComponent<CameraPoint>()?.IsCameraHere == true)?.BodyPrintButtonClicked();
    }
}

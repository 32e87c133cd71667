using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Record of id → asset GUID + asset name, plus convenience lookups.
/// </summary>
public class ItemIdLedger : ScriptableObject
{
    [System.Serializable]
    public struct Entry
    {
        public int id;
        public string assetGuid;   // The asset's GUID (Unity asset GUID)
        public string assetName;   // The asset's file name
    }

    /// <summary>
    /// Linear search; with duplicate ids the first entry wins, and null means no entry.
    /// </summary>
    [SerializeField] List<Entry> _entries = new();

    /// <summary>All ledger entries.</summary>
    public IReadOnlyList<Entry> Entries => _entries;

    /// <summary>Find a ledger entry by ItemDefinition id.</summary>
    public Entry? FindById(int id)
    {
        foreach (var e in _entries)
            if (e.id == id) return e;
        return null;
    }
}

using UnityEngine;

/// <summary>
/// Marks a collider the death camera looks through: its backward ray skips colliders carrying this.
/// </summary>
public class PController_TerrainExclHandler : MonoBehaviour { }

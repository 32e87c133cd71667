using UnityEngine;

/// <summary>
/// A box-volume light: its transform's scale is the box and color its light; the ceiling light
/// dims it and switches its object on and off.
/// </summary>
public class BoxLight : MonoBehaviour
{
    public Color color = Color.white;
}

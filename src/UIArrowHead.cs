/*
 * Draws one filled triangle pointing along local +x, with its tip at height/2 and a base of the
 * given width at -height/2, so a z rotation aims it. SetSize marks the mesh for rebuild.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasRenderer))]
public class UIArrowHead : Graphic
{
    [SerializeField] private float width = 10f;
    [SerializeField] private float height = 15f;

    public void SetSize(float newWidth, float newHeight)
    {
        width = newWidth;
        height = newHeight;
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();

        Vector2 tip = new Vector2(height * 0.5f, 0);
        Vector2 left = new Vector2(-height * 0.5f, width * 0.5f);
        Vector2 right = new Vector2(-height * 0.5f, -width * 0.5f);

        vh.AddVert(tip, color, Vector2.zero);
        vh.AddVert(left, color, Vector2.zero);
        vh.AddVert(right, color, Vector2.zero);

        vh.AddTriangle(0, 1, 2);
    }
}

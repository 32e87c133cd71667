/*
 * Draws a UI circle mesh, either a filled fan or a ring of the given thickness, with a radius of
 * half the rect width and smoothness set by segments. The setters mark vertices dirty so the mesh
 * is rebuilt.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasRenderer))]
public class UICircle : Graphic
{
    [SerializeField] private float thickness = 2f;
    [SerializeField] private int segments = 64;
    [SerializeField] private bool filled = false;

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();

        // Fewer than 3 segments cannot enclose an area, so the mesh stays empty.
        if (segments < 3)
        {
            return;
        }

        // Only the width is used, so a non-square rect still yields a round circle.
        float radius = rectTransform.rect.width * 0.5f;

        if (filled)
        {
            vh.AddVert(Vector2.zero, color, Vector2.zero);

            // segments + 1 rim vertices are added because the last one repeats angle 0 at 2π,
            // which closes the fan. With 4 segments the centre is vertex 0, the rim is 1 to 5, and
            // the triangles run from (0,1,2) to (0,4,5).
            for (int i = 0; i <= segments; i++)
            {
                float angle = (i / (float)segments) * Mathf.PI * 2f;
                Vector2 pos = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                vh.AddVert(pos, color, Vector2.zero);
            }

            for (int i = 0; i < segments; i++)
            {
                vh.AddTriangle(0, i + 1, i + 2);
            }
        }
        else
        {
            float innerRadius = radius - thickness;

            for (int i = 0; i < segments; i++)
            {
                float angle1 = (i / (float)segments) * Mathf.PI * 2f;
                float angle2 = ((i + 1) / (float)segments) * Mathf.PI * 2f;

                Vector2 outer1 = new Vector2(Mathf.Cos(angle1), Mathf.Sin(angle1)) * radius;
                Vector2 outer2 = new Vector2(Mathf.Cos(angle2), Mathf.Sin(angle2)) * radius;
                Vector2 inner1 = new Vector2(Mathf.Cos(angle1), Mathf.Sin(angle1)) * innerRadius;
                Vector2 inner2 = new Vector2(Mathf.Cos(angle2), Mathf.Sin(angle2)) * innerRadius;

                // Each segment adds four fresh vertices (outer1, outer2, inner2, inner1), so the
                // first vertex of its quad sits at i * 4.
                int baseIndex = i * 4;

                vh.AddVert(outer1, color, Vector2.zero);
                vh.AddVert(outer2, color, Vector2.zero);
                vh.AddVert(inner2, color, Vector2.zero);
                vh.AddVert(inner1, color, Vector2.zero);

                vh.AddTriangle(baseIndex, baseIndex + 1, baseIndex + 2);
                vh.AddTriangle(baseIndex, baseIndex + 2, baseIndex + 3);
            }
        }
    }

    public void SetThickness(float newThickness)
    {
        thickness = newThickness;
        SetVerticesDirty();
    }

    public void SetFilled(bool isFilled)
    {
        filled = isFilled;
        SetVerticesDirty();
    }
}

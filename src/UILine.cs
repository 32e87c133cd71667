/*
 * Draws a straight line from start to end as a quad of the given thickness in the rect's local
 * space; SetPoints and SetThickness mark the mesh for rebuild.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasRenderer))]
public class UILine : Graphic
{
    [SerializeField] private float thickness = 3f;
    [SerializeField] private Vector2 start = Vector2.zero;
    [SerializeField] private Vector2 end = new Vector2(100f, 0f);

    public void SetPoints(Vector2 startPos, Vector2 endPos)
    {
        start = startPos;
        end = endPos;
        SetVerticesDirty();
    }

    public void SetThickness(float newThickness)
    {
        thickness = newThickness;
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();

        // Points closer than about 0.03 units would give an undefined direction, so nothing is
        // drawn.
        if ((end - start).sqrMagnitude < 0.001f)
        {
            return;
        }

        Vector2 direction = (end - start).normalized;
        // Half the thickness goes on each side; start (0,0), end (10,0) and thickness 3 give
        // corners (0,-1.5), (0,1.5), (10,1.5) and (10,-1.5).
        Vector2 perpendicular = new Vector2(-direction.y, direction.x) * thickness * 0.5f;

        vh.AddVert(start - perpendicular, color, Vector2.zero);
        vh.AddVert(start + perpendicular, color, Vector2.zero);
        vh.AddVert(end + perpendicular, color, Vector2.zero);
        vh.AddVert(end - perpendicular, color, Vector2.zero);

        vh.AddTriangle(0, 1, 2);
        vh.AddTriangle(0, 2, 3);
    }
}

/*
 * Extension helpers for Unity objects: layer changes over a hierarchy, vector, colour and
 * transform component swaps, easing and unclamped interpolation, per-object material cloning, and
 * signed distances from the pointer to UI rects. The UI distance overloads feed into one another:
 * the world-space version falls back to the screen-space one when there is no world-space canvas.
 * The material helper reuses static lists, so its result is only valid until the next call.
 */
using System.Collections.Generic;
using UnityEngine;

public static class Extensions
{
    #region GameObject
    /// <summary>
    /// Passes onlyIfDefault as true, so only subtrees that start on layer 0 are changed.
    /// </summary>
    public static void RecursivelySetNoRadar(this GameObject go)
    {
        go.RecursivelySetLayer(7, true);
    }

    public static void RecursivelySetLayer(this GameObject go, int layer, bool onlyIfDefault = false)
    {
        // With onlyIfDefault, an object not on layer 0 stops the recursion, so its whole subtree
        // keeps its layers.
        if (onlyIfDefault && go.layer != 0) return;
        // Objects on layer 17 are never changed, and neither are their descendants, because the
        // recursion stops here too.
        if (go.layer == 17) return;

        go.layer = layer;
        for (int i = 0; i < go.transform.childCount; i++)
        {
            GameObject child = go.transform.GetChild(i).gameObject;
            if (child != null)
            {
                child.RecursivelySetLayer(layer, onlyIfDefault);
            }
        }
    }
    #endregion

    #region Vectors
    public static Vector2 XY(this Vector3 vec)
    {
        return new Vector2(vec.x, vec.y);
    }

    public static Vector2 XZ(this Vector3 vec)
    {
        return new Vector2(vec.x, vec.z);
    }

    public static Vector3 WithX(this Vector3 vec, float x)
    {
        return new Vector3(x, vec.y, vec.z);
    }

    public static Vector3 WithY(this Vector3 vec, float y)
    {
        return new Vector3(vec.x, y, vec.z);
    }

    public static Vector3 WithZ(this Vector3 vec, float z)
    {
        return new Vector3(vec.x, vec.y, z);
    }

    public static Vector4 WithW(this Vector3 vec, float w)
    {
        return new Vector4(vec.x, vec.y, vec.z, w);
    }

    public static Vector2 WithX(this Vector2 vec, float x)
    {
        return new Vector2(x, vec.y);
    }

    public static Vector2 WithY(this Vector2 vec, float y)
    {
        return new Vector2(vec.x, y);
    }

    public static Vector3 WithZ(this Vector2 vec, float z)
    {
        return new Vector3(vec.x, vec.y, z);
    }
    #endregion

    #region Transforms
    public static void WithUX(this Transform t, float x)
    {
        // Dividing by lossyScale turns the given amount into local units, e.g. x = 4 under a lossy
        // scale of 2 sets localPosition.x to 2.
        t.localPosition = t.localPosition.WithX(x / t.lossyScale.x);
    }

    public static void WithUY(this Transform t, float y)
    {
        t.localPosition = t.localPosition.WithY(y / t.lossyScale.y);
    }

    public static void WithUZ(this Transform t, float z)
    {
        t.localPosition = t.localPosition.WithZ(z / t.lossyScale.z);
    }
    #endregion

    #region Colors
    public static Vector3 RGB(this Color c)
    {
        return new Vector3(c.r, c.g, c.b);
    }
    #endregion

    #region Mathematics
    /// <summary>
    /// Unclamped, so t outside 0..1 extrapolates, e.g. a = 0, b = 10, t = 2 gives 20.
    /// </summary>
    public static float Lerp(float a, float b, float t)
    {
        return a + ((b - a) * t);
    }
    #endregion

    /// <summary>
    /// Shared scratch lists avoid allocating on each call; tmpChildMats is the list handed back to
    /// callers.
    /// </summary>
    static List<Renderer> tmpChildRenderers = new();
    static List<Material> tmpChildMats = new();
    static List<Material> tmpChildRendererMats = new();

    /// <summary>
    /// Each renderer gets its own material instances. Unity's Instantiate appends "(Clone)" to the
    /// name, so materials that are already copies are kept and repeated calls don't clone again.
    /// The returned list is cleared and refilled by the next call, so callers must copy it if they
    /// keep it.
    /// </summary>
    public static List<Material> GetClonedChildMaterials(this GameObject go)
    {
        tmpChildRenderers.Clear();
        tmpChildMats.Clear();

        go.GetComponentsInChildren(tmpChildRenderers);
        foreach (var r in tmpChildRenderers)
        {
            if (r == null) continue;

            r.GetSharedMaterials(tmpChildRendererMats);
            bool setMats = false;
            for (int i = 0; i < tmpChildRendererMats.Count; i++)
            {
                var mat = tmpChildRendererMats[i];
                if (!mat.name.Contains("(Clone)"))
                {
                    tmpChildRendererMats[i] = mat = Object.Instantiate(tmpChildRendererMats[i]);
                    setMats = true;
                }
                tmpChildMats.Add(mat);
            }
            // Renderers are only written back when at least one material was replaced.
            if (setMats) r.SetSharedMaterials(tmpChildRendererMats);
            tmpChildRendererMats.Clear();
        }
        return tmpChildMats;
    }

    public static Color WithA(this Color c, float a)
    {
        return new Color(c.r, c.g, c.b, a);
    }

    public static float EaseInOut(this float x)
    {
        // Quadratic ease that meets 0.5 at x = 0.5, e.g. 0.25 gives 0.125 and 0.75 gives 0.875.
        return (x < 0.5) ? 2 * x * x : 1 - Mathf.Pow(-2 * x + 2, 2) / 2;
    }

    public static float MouseDist(this Transform t)
    {
        return MouseDist(t as RectTransform);
    }
    /// <summary>
    /// Signed distance from the MouseFix.pos point to the rect's world-space bounds, taken as the
    /// largest overshoot past any edge. It is negative inside, e.g. rect 0..10 square: (15,5) gives
    /// 5 and (5,5) gives -5.
    /// </summary>
    public static float MouseDist(this RectTransform rt)
    {
        var mousePos = MouseFix.pos;
        var scaledSize = Vector2.Scale(rt.rect.size, rt.lossyScale);
        var wRect = new Rect(rt.position.XY() - scaledSize * rt.pivot, scaledSize);
        return Mathf.Max(wRect.xMin - mousePos.x, Mathf.Max(wRect.yMin - mousePos.y, Mathf.Max(mousePos.x - wRect.xMax, mousePos.y - wRect.yMax)));
    }

    public static float MouseDist(this RectTransform rt, Canvas canvas, Camera cam)
    {
        return MouseDist(rt, canvas, cam, out _);
    }
    public static float MouseDist(this RectTransform rt, Canvas canvas, Camera cam, out Vector3 planeWp)
    {
        planeWp = Vector3.zero;

        // Without a world-space canvas, the screen-space calculation above is used and planeWp
        // stays zero.
        if (canvas == null || canvas.renderMode != RenderMode.WorldSpace) return MouseDist(rt);

        var plane = new Plane();
        plane.SetNormalAndPosition(canvas.transform.forward, canvas.transform.position);

        var mouseRay = cam.ScreenPointToRay(MouseFix.pos);

        // 9999 is returned when the pointer ray misses the canvas plane.
        if (!plane.Raycast(mouseRay, out float enter)) return 9999;

        var worldPoint = mouseRay.GetPoint(enter);
        planeWp = worldPoint;
        var mouseRayPoint = canvas.transform.worldToLocalMatrix.MultiplyPoint(worldPoint);
        // The mouse hit and the rect position are both put in canvas-local space, so the edges
        // compare in sizeDelta units.
        var rectPoint = canvas.transform.worldToLocalMatrix.MultiplyPoint(rt.position);

        var localRect = new Rect(rectPoint.XY() - rt.pivot * rt.sizeDelta, rt.sizeDelta);

        var xDist = Mathf.Max(localRect.xMin - mouseRayPoint.x, mouseRayPoint.x - localRect.xMax);
        var yDist = Mathf.Max(localRect.yMin - mouseRayPoint.y, mouseRayPoint.y - localRect.yMax);
        return Mathf.Max(xDist, yDist);
    }

    public static float DistTo(this Transform t, Transform other)
    {
        return (t.position - other.position).magnitude;
    }

    public static float DistTo(this Transform t, MonoBehaviour other)
    {
        return t.DistTo(other.transform);
    }

    /// <summary>
    /// Looks on the component's own object, then only on its direct parent; higher ancestors are
    /// not searched.
    /// </summary>
    public static bool TryGetOrParent<T>(this Component c, out T component)
    {
        if (c.TryGetComponent(out component)) return true;
        if (c.transform.parent == null) return false;
        if (c.transform.parent.TryGetComponent(out component)) return true;
        return false;
    }
}

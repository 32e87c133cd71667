/*
 * Draws a gizmo box between two corners as hatch lines along each axis, plus edge lines when
 * density is above 4.
 */
using UnityEngine;

public class DebugHelpers {
	public static void GizmoDrawSquare(Vector3 a, Vector3 b, int density, Color c) {
		var min = new Vector3(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Min(a.z, b.z));
		var max = new Vector3(Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y), Mathf.Max(a.z, b.z));
		Gizmos.color = c;
		for (int i = 0; i < density; i++) {
			// Dividing by max(1, density-1) spreads i over fractions 0 to 1; density 3 gives 0,
			// 0.5 and 1. Each line runs from min+p to max-p, so it sweeps from the main diagonal
			// to the opposite one.
			var p = new Vector3((max - min).x, 0, 0) * i / Mathf.Max(1, density-1);
			Gizmos.DrawLine(min + p, max - p);
			p = new Vector3(0, 0, (max - min).z) * i / Mathf.Max(1, density-1);
			Gizmos.DrawLine(min + p, max - p);
			p = new Vector3(0, (max - min).y, 0) * i / Mathf.Max(1, density-1);
			Gizmos.DrawLine(min + p, max - p);
		}
		// An axis with no extent gets no edge lines, and neither does a density of 4 or less.
		if (min.x != max.x && density > 4) {
			Gizmos.DrawLine(min, new Vector3(max.x, min.y, min.z));
			Gizmos.DrawLine(max, new Vector3(min.x, max.y, max.z));
		}
		if (min.y != max.y && density > 4) {
			Gizmos.DrawLine(min, new Vector3(min.x, max.y, min.z));
			Gizmos.DrawLine(max, new Vector3(max.x, min.y, max.z));
		}
		if (min.z != max.z && density > 4) {
			Gizmos.DrawLine(min, new Vector3(min.x, min.y, max.z));
			Gizmos.DrawLine(max, new Vector3(max.x, max.y, min.z));
		}
	}
}

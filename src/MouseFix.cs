/*
 * Reads the mouse position, wrapping negative coordinates by adding screen size: x -10 at width
 * 1920 becomes 1910.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public static class MouseFix {
	public static Vector2 pos {
		get {
			var mousePos = Mouse.current.position.ReadValue();
			return new Vector2(
				(mousePos.x < 0 ? Screen.width : 0) + mousePos.x,
				(mousePos.y < 0 ? Screen.height : 0) + mousePos.y
			);
		}
	}
}

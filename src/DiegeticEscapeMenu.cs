/*
 * Runs an in-world escape menu. Escape toggles it. On opening, it is placed at menuOffset in front
 * of the main camera and anchored in local space to the sub under the camera, or to the player's
 * sub, so it moves with that sub. While it is shown, a mouse ray from menuCamera finds the nearest
 * button or slider to hover, click or drag. The menu closes when the camera moves away or turns
 * from it.
 */
using System.Configuration.Assemblies;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

public class DiegeticEscapeMenu : MonoBehaviour
{
	public static bool showing;
	public static DiegeticEscapeMenu instance;
	public GameObject contentShared;
	public GameObject contentMain;
	public GameObject contentSettings;

	public Vector3 lp;
	public Quaternion lr;
	public int subId;

	public int menu;
	public int lastMenu = -1;
	bool lastShowing;

	void OnEnable() {
		instance = this;
		actionEscape = InputSystem.actions.FindAction("Escape");
		actionClick = InputSystem.actions.FindAction("Select");
	}
	public Camera menuCamera;
	public Vector3 menuOffset = new Vector3(0, 0, 1.5f);
	EscapeMenuDraggable clickedDraggable;
	void Update() {
		var cam = Camera.main.transform;
		if (actionEscape.triggered) showing = !showing;

		// Opening or closing resets to the main page, and setting lastMenu to -1 forces the
		// content toggle below to run.
		if (showing != lastShowing) {
			lastShowing = showing;
			menu = 0;
			lastMenu = -1;
			menuCamera.gameObject.SetActive(showing);
			if (showing) {
				subId = SubBehaviour.SubAt(cam.position);
				var wp = cam.position + cam.rotation * menuOffset;
				var wr = cam.rotation;
				if (subId == 0) {
					// An id of 0 means no sub at the camera, so the player's sub id is used, or 0
					// if there is none.
					subId = PControllerManager.me?.sub?.id?.Value ?? 0;
				}
				if (SubBehaviour.idToSub.TryGetValue(subId, out var sub)) {
					lp = sub.transform.worldToLocalMatrix.MultiplyPoint(wp);
					lr = Quaternion.Inverse(sub.transform.rotation) * wr;
				} else {
					transform.position = lp = wp;
					transform.rotation = lr = wr;
				}
			}
		}

		// This also runs when buttons change menu, which switches between the main page (0) and
		// the settings page (1).
		if (menu != lastMenu) {
			lastMenu = menu;
			contentShared.SetActive(showing);
			contentMain.SetActive(showing && menu == 0);
			contentSettings.SetActive(showing && menu == 1);
		}

		if (showing) {
			if (subId != 0 && SubBehaviour.idToSub.TryGetValue(subId, out var sub)) {
				transform.position = sub.transform.localToWorldMatrix.MultiplyPoint(lp);
				transform.rotation = sub.transform.rotation * lr;
			}
			var mouseRay = menuCamera.ScreenPointToRay(MouseFix.pos);

			RaycastHit? hit = null;
			// The ray covers all layers, includes triggers, and reaches 8 units into a 100-entry
			// buffer. Hits are not sorted, so the loop keeps the closest collider that has a
			// button or slider.
			int count = Physics.RaycastNonAlloc(mouseRay.origin, mouseRay.direction, results, 8f, ~0, QueryTriggerInteraction.Collide);
			for (int i = 0; i < count; i++) {
				var r = results[i];
				var c = r.collider;
				if (!c.TryGetComponent<EscapeMenuButtonBehavior>(out _) && !c.TryGetComponent<EscapeMenuDraggable>(out _)) continue;
				if (hit != null) {
					if (hit.Value.distance <= r.distance) continue;
				}
				hit = r;
			}
			if (hit != null) {
				if (hit.Value.collider.TryGetComponent<EscapeMenuButtonBehavior>(out var button)) {
					button.hovered = true;
					if (actionClick.WasPressedThisFrame()) button.Click();
				}
				if (hit.Value.collider.TryGetComponent<EscapeMenuDraggable>(out var draggable)) {
					draggable.hovered = true;
					// A drag continues only on the slider that was under the mouse when the press
					// began, and the release below clears it.
					if (actionClick.WasPressedThisFrame()) clickedDraggable = draggable;
					if (actionClick.IsPressed() && clickedDraggable == draggable) draggable.Click(hit.Value.point);
				}
			}

			if (!actionClick.IsPressed()) clickedDraggable = null;

			var v = cam.position - transform.position;
			var mag = v.magnitude;
			// Here v points from the menu to the camera, so facing the menu gives a dot near -1.
			// The menu closes beyond 8 units, or beyond 4 units when the view is more than about
			// 37° off the menu.
			if (mag > 8f || (mag > 4f && Vector3.Dot(v.normalized, cam.forward) > -0.8f)) showing = false;
		}
	}
	InputAction actionEscape;
	InputAction actionClick;
	RaycastHit[] results = new RaycastHit[100];
}

/*
 * Turns this object's yaw and the child Gun1's pitch from look input, scaled by frame time so the
 * turn rate does not depend on frame rate.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public class PrototypeShipWeaponController : MonoBehaviour
{
	private float lookSensitivity = 45.0f;
	private float currentElevation = 180f;

	private InputAction lookAction;

	private void OnEnable()
	{
		lookAction = InputSystem.actions.FindAction("Look");
	}

	void Update()
	{
		var gun1 = transform.Find("Gun1");
		var mouseRawDelta = lookAction.ReadValue<Vector2>();
		float currentAzimuth = transform.localEulerAngles.y + mouseRawDelta.x * lookSensitivity * Time.deltaTime;
		transform.localEulerAngles = new Vector3(0, currentAzimuth, 0);
		// Elevation starts at 180 and stays within 90..225 degrees. The gun's world rotation
		// combines it with this object's local yaw.
		currentElevation = Mathf.Clamp(currentElevation - mouseRawDelta.y * Time.deltaTime * lookSensitivity, 90, 225);
		gun1.transform.rotation = Quaternion.Euler(currentElevation, transform.localEulerAngles.y, 0);
	}
}

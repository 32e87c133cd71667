/*
 * Handles one escape-menu button. It fades its own material copy toward hoverColor while hovered
 * and runs an action chosen by type, then onClick.
 */
using UnityEngine;

public class EscapeMenuButtonBehavior : MonoBehaviour {
	public int type;
	Material mat;
	float hoverT;
	public bool hovered;
	public Color hoverColor = Color.green;
	Color idleColor;
	bool initialized;

	void OnEnable() {
		var ren = GetComponent<Renderer>();
		// The flag ensures the material is cloned and idleColor read only once, even across
		// repeated enables.
		if (!initialized) {
			initialized = true;
			ren.sharedMaterial = mat = Instantiate(ren.sharedMaterial);
			idleColor = mat.color;
		}
	}

	[HideInInspector] public UnityEngine.Events.UnityAction onClick;
	/// <summary>
	/// The type actions run first and then onClick, which EscapeMenuMouseSense uses to attach its
	/// handlers.
	/// </summary>
	public void Click() {
		if (type == 1) Click_Type1();
		if (type == 2) Click_Type2();
		if (type == 3) Click_Type3();
		if (type == 4) Click_Type4();
		if (type == 5) Click_Type5();
		if (type == 6) Click_Type6();
		if (onClick != null) onClick();
	}


	void Update() {
		// Hovering changes hoverT by 15 per second, so a full fade takes about 0.07 s. The menu
		// must set hovered every frame, because Update clears it.
		hoverT = Mathf.Clamp01(hoverT + Time.deltaTime * 15 * (hovered ? 1 : -1));
		mat.color = Color.Lerp(idleColor, hoverColor, hoverT);
		hovered = false;
	}



	// DIEGETIC ESCAPE MENU BUTTONS
	void Click_Type1() => DiegeticEscapeMenu.showing = false;
	/// <summary>
	/// Switches the menu to the settings page; DiegeticEscapeMenu swaps the content on its next
	/// update.
	/// </summary>
	void Click_Type2() => DiegeticEscapeMenu.instance.menu = 1;
	void Click_Type3() {  }
	void Click_Type4() {
		// Records the time on ConnectionManager before stopping the client, and also stops the
		// server when one is running in this process.
		ConnectionManager.instance.timeDisconnectExpected = Time.time;
		FishNet.InstanceFinder.ClientManager.StopConnection();
		if (FishNet.InstanceFinder.ServerManager.IsAnyServerStarted()) FishNet.InstanceFinder.ServerManager.StopConnection(true);
	}
	void Click_Type5() {
		ConnectionManager.instance.timeDisconnectExpected = Time.time;
		FishNet.InstanceFinder.ClientManager.StopConnection();
		if (FishNet.InstanceFinder.ServerManager.IsAnyServerStarted()) FishNet.InstanceFinder.ServerManager.StopConnection(true);
		// Quits after the same disconnect steps as type 4.
		Application.Quit();
	}
	void Click_Type6() => DiegeticEscapeMenu.instance.menu = 0;
	void Click_Type7() {}
	void Click_Type8() {}
}

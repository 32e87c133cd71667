/*
 * Drives a ceiling light fixture. It dims the light surface, Lights and BoxLights by the tile's
 * power level and the sub's disabled light channels. It also swings the fixture like a pendulum
 * from the sub's acceleration. FixedUpdate keeps a ring buffer of recent rigidbody positions, and
 * Update estimates acceleration from three samples of it. That acceleration becomes a push in the
 * sub's local frame, which is integrated into momentum and then into the fixture's local x/z tilt.
 * Full intensities and colours are captured once on enable, and each power change scales from
 * those originals.
 */
using System.Collections.Generic;
using UnityEngine;

public class CeilingLightBehavior : MonoBehaviour
{
	public Renderer lightRenderer;

	private Material lightSurfaceMaterial;

	private RenderedSubTile rst;

	public float dampening = 0.1f;

	public float maxAngle = 60f;

	public float accel = 1000f;

	/// <summary>
	/// Ring buffer of 21 fixed-step positions; Update reads the newest sample and those 10 and 20
	/// steps back.
	/// </summary>
	private Vector3[] recentPos = new Vector3[21];

	private int posI;

	private Vector2 momentum;

	/// <summary>
	/// Starts at 2 (full power), so the first Update rewrites the lights only if power differs from
	/// that.
	/// </summary>
	private int prevPower = 2;

	private List<Light> lights = new List<Light>();

	private List<float> lightIntensities = new List<float>();

	private List<BoxLight> boxlights = new List<BoxLight>();

	private List<Color> boxLightColors = new List<Color>();

	private bool initialized;

	private PoweredTileBehavior poweredTileBehavior;

	private void OnEnable()
	{
		// The first enable takes the lights' full intensities and colours and copies the surface material; a later
		// one would take the dimmed values as full and copy the material again.
		if (lightSurfaceMaterial != null)
		{
			return;
		}
		rst = GetComponentInParent<RenderedSubTile>();
		rst.GetComponentsInChildren(lights);
		lightIntensities.Clear();
		foreach (Light light in lights)
		{
			lightIntensities.Add(light.intensity);
		}
		rst.GetComponentsInChildren(boxlights);
		boxLightColors.Clear();
		foreach (BoxLight boxlight in boxlights)
		{
			boxLightColors.Add(boxlight.color);
		}
		poweredTileBehavior = GetComponentInParent<PoweredTileBehavior>();
		List<Material> materials = new List<Material>();
		lightRenderer.GetSharedMaterials(materials);
		// Material slot 1 is replaced by a private copy so brightness changes affect only this
		// fixture; OnDestroy destroys that copy.
		lightSurfaceMaterial = materials[1] = Object.Instantiate(materials[1]);
		lightRenderer.SetSharedMaterials(materials);
	}

	private void OnDestroy()
	{
		Object.Destroy(lightSurfaceMaterial);
	}

	private void FixedUpdate()
	{
		Rigidbody rigidbody = rst?.Sub?.physics?.rb;
		if (rigidbody != null)
		{
			posI = (posI + 1) % recentPos.Length;
			recentPos[posI] = rigidbody.transform.position;
		}
	}

	private void Update()
	{
		if (rst?.Sub == null)
		{
			return;
		}
		Rigidbody rigidbody = rst.Sub.physics?.rb;
		SubTileLightData subTileLightData = rst.Get<SubTileLightData>();
		int channel = subTileLightData != null ? subTileLightData.channel : -1;
		// Done on the first Update, once the sub exists. Only the controller seeds startDisabled
		// channels into the shared set. Filling the ring buffer with the current position makes
		// the first acceleration zero.
		if (!initialized)
		{
			initialized = true;
			if (rst.Sub.IsController && channel >= 0 && subTileLightData != null && subTileLightData.startDisabled)
			{
				rst.Sub.disabledLightChannels.Add(channel);
			}
			if (rigidbody != null)
			{
				for (int i = 0; i < recentPos.Length; i++)
				{
					recentPos[i] = rigidbody.transform.position;
				}
			}
			foreach (BoxLight boxlight in boxlights)
			{
				boxlight.transform.localScale = subTileLightData != null ? subTileLightData.boxLightVolume : boxlight.transform.localScale;
			}
		}
		// A tile without light data gets channel -1, which is never treated as disabled.
		bool lightsOn = channel < 0 || !rst.Sub.disabledLightChannels.Contains(channel);
		int power = poweredTileBehavior.Power;
		if (!lightsOn)
		{
			power = 0;
		}
		if (power != prevPower)
		{
			prevPower = power;
			// Power 2 is full brightness, 1 is a quarter, and anything else is off; a disabled
			// channel forces 0.
			float brightness = power == 2 ? 1f : power == 1 ? 0.25f : 0f;
			lightSurfaceMaterial.SetColor("_Emission", Color.white * 2f * brightness);
			lightSurfaceMaterial.SetColor("_BaseColor", new Color(brightness, brightness, brightness, 1f));
			for (int j = 0; j < lights.Count; j++)
			{
				Light light = lights[j];
				light.enabled = lightsOn;
				light.intensity = lightIntensities[j] * brightness;
			}
			for (int k = 0; k < boxlights.Count; k++)
			{
				BoxLight boxLight = boxlights[k];
				boxLight.gameObject.SetActive(lightsOn);
				boxLight.color = boxLightColors[k] * brightness;
			}
		}
		if (rigidbody == null)
		{
			return;
		}
		int oldIndex = (posI + recentPos.Length - 20) % recentPos.Length;
		int midIndex = (posI + recentPos.Length - 10) % recentPos.Length;
		int newIndex = posI;
		// Velocities are taken over 10-step windows; e.g. with fixedDeltaTime 0.02 each window
		// spans 0.2 s, and acceleration is the change between the two velocities over another 0.2
		// s.
		Vector3 oldVelocity = (recentPos[midIndex] - recentPos[oldIndex]) / (Time.fixedDeltaTime * 10f);
		Vector3 acceleration = ((recentPos[newIndex] - recentPos[midIndex]) / (Time.fixedDeltaTime * 10f) - oldVelocity) / (Time.fixedDeltaTime * 10f);
		Vector2 push = new Vector2(Vector3.Dot(acceleration, rigidbody.transform.forward), -Vector3.Dot(acceleration, rigidbody.transform.right));
		// Euler angles come back in 0..360, so values above 180 are shifted by -360 to get signed
		// tilts.
		Vector2 angles = new Vector2(transform.localEulerAngles.x - (transform.localEulerAngles.x > 180f ? 360f : 0f), transform.localEulerAngles.z - (transform.localEulerAngles.z > 180f ? 360f : 0f));
		momentum -= angles * Time.deltaTime * 3f;
		momentum += push * Time.deltaTime * accel;
		// Near rest with no push, momentum heading away from centre is bled off at up to 40 per
		// second so the swing settles.
		if (Mathf.Abs(push.x) < 0.1f && Mathf.Abs(angles.x) < dampening && Mathf.Sign(angles.x) == Mathf.Sign(momentum.x))
		{
			momentum -= new Vector2(1f, 0f) * Mathf.Sign(momentum.x) * Mathf.Min(Mathf.Abs(momentum.x), Time.deltaTime * 40f);
		}
		if (Mathf.Abs(push.y) < 0.1f && Mathf.Abs(angles.y) < dampening && Mathf.Sign(angles.y) == Mathf.Sign(momentum.y))
		{
			momentum -= new Vector2(0f, 1f) * Mathf.Sign(momentum.y) * Mathf.Min(Mathf.Abs(momentum.y), Time.deltaTime * 40f);
		}
		// Past maxAngle, momentum pushing further out is zeroed so the tilt stops growing.
		if ((angles.x > maxAngle || angles.x < -maxAngle) && Mathf.Sign(momentum.x) == Mathf.Sign(angles.x))
		{
			momentum.x = 0f;
		}
		if ((angles.y > maxAngle || angles.y < -maxAngle) && Mathf.Sign(momentum.y) == Mathf.Sign(angles.y))
		{
			momentum.y = 0f;
		}
		transform.localEulerAngles = new Vector3(angles.x + momentum.x * Time.deltaTime, 0f, angles.y + momentum.y * Time.deltaTime);
	}
}

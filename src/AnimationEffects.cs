/*
 * Fires timed one-shot effects while the Animator's base layer is in a named state. Each Update
 * finds the first AnimEffects entry whose stateName matches the current state. When the matched
 * entry changes, it restarts that entry's timers. It then triggers, once each, every Effect whose
 * time offset has passed since that change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class AnimationEffects : MonoBehaviour
{
	[Serializable]
	public class Effect
	{
		public float time;

		public float clipVolume;

		public AudioClip clip;

		public CarbonBlobEmitter emitter;

		public int sparkCount;

		public Light light;

		public Color setColor;

		public float setStrength;

		public Renderer renderer;

		public Color setRendererColor;

		[HideInInspector]
		public bool triggered;
	}

	[Serializable]
	public class AnimEffects
	{
		public string stateName;

		public List<Effect> effects;
	}

	public List<AnimEffects> animEffects;

	private Animator animator;

	private AudioSource audioSource;

	private int lastActiveAnimIndex = -1;

	private float animIndexChangeTime;

	private void OnEnable()
	{
		animator = GetComponent<Animator>();
		audioSource = GetComponent<AudioSource>();
	}

	private void Update()
	{
		AnimatorStateInfo currentAnimatorStateInfo = animator.GetCurrentAnimatorStateInfo(0);
		int activeIndex = -1;
		for (int i = 0; i < animEffects.Count; i++)
		{
			if (currentAnimatorStateInfo.IsName(animEffects[i].stateName))
			{
				activeIndex = i;
				break;
			}
		}
		// Entering a state re-arms its effects. Leaving to no match (-1) only records the time, so
		// entering the same state again later still resets them.
		if (activeIndex != lastActiveAnimIndex)
		{
			if (activeIndex >= 0)
			{
				foreach (Effect effect in animEffects[activeIndex].effects)
				{
					effect.triggered = false;
				}
			}
			animIndexChangeTime = Time.time;
			lastActiveAnimIndex = activeIndex;
		}
		if (activeIndex < 0)
		{
			return;
		}
		foreach (Effect effect in animEffects[activeIndex].effects)
		{
			// Fires once elapsed time reaches effect.time; e.g. time 0.5 fires on the first frame
			// at least half a second after the state was entered.
			if (!effect.triggered && !(Time.time - animIndexChangeTime < effect.time))
			{
				effect.triggered = true;
				if (effect.emitter != null)
				{
					effect.emitter.Emit(effect.sparkCount);
				}
				if (effect.clip != null)
				{
					audioSource.PlayOneShot(effect.clip, effect.clipVolume);
				}
				if (effect.light != null)
				{
					effect.light.color = effect.setColor;
					effect.light.intensity = effect.setStrength;
				}
				if (effect.renderer != null)
				{
					effect.renderer.material.color = effect.setRendererColor;
				}
			}
		}
	}
}

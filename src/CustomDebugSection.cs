/*
 * Keeps a static list of enabled sections. Subclasses override DebugOnEnable, which runs right
 * after registering, and OnSection.
 */
using UnityEngine;
using System.Collections.Generic;

public class CustomDebugSection : MonoBehaviour
{
	public static List<CustomDebugSection> allSections = new List<CustomDebugSection>();

	public string sectionName;

	void OnEnable() {
		allSections.Add(this);
		DebugOnEnable();
	}
	public virtual void DebugOnEnable() {}

	void OnDisable() {
		allSections.Remove(this);
	}
	public virtual void OnSection() {
	}
}

/*
 * Runs in both edit mode and play mode, and holds only a nullable float and a string-to-string
 * map.
 */
using System.Collections.Generic;
using UnityEngine;

[ExecuteAlways]
public class AutoApplyPrefabChanges : MonoBehaviour {
	float? changeDetected;
	Dictionary<string, string> strToLastVal = new Dictionary<string, string>();
}

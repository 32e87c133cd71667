/*
 * Holds the background image and the two text fields of one HUD hotkey row.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GunHotkeyHudRow : MonoBehaviour
{
	public Image hotkeyBg;
	public TMP_Text textHotkey;
	public TMP_Text textLabel;
}

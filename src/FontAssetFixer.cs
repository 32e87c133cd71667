/*
 * Holds a fixed string of ASCII letters, digits and punctuation in a serialized field, with no
 * behavior.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.Rendering;

public class FontAssetFixer : MonoBehaviour
{
    public string chars = @"abcdefghijklmnopqrstuvwxyz ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789!@#$%^&*()-=_+{}[]|'"";:,./<>?";
}

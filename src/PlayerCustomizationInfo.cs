/*
 * Serializable set of avatar style indices and colors for hair, beard, glasses, eyes, shirt, pants
 * and skin.
 */
using UnityEngine;

[System.Serializable]
public class PlayerCustomizationInfo
{
    public int hairType;
    public Color hairColor;

    public int beardType;
    public Color beardColor;

    public int glassesType;
    public Color glassesColor;

    public int eyeType;
    public Color eyeColor;

    public int shirtType;
    public Color shirtColor;

    public int pantsType;
    public Color pantsColor;

    public Color skinColor;

    /// <summary>
    /// Prints only hair, beard and shirt color, giving a short form for logs.
    /// </summary>
    public override string ToString()
    {
        return $"{{hair={hairType}, beard={beardType}, shirtColor={shirtColor}}}";
    }

    /// <summary>
    /// Returns a field-by-field copy; every field is an int or a Color struct, so the copy shares
    /// nothing with the source.
    /// </summary>
    public PlayerCustomizationInfo Copy()
    {
        return new PlayerCustomizationInfo()
        {
            hairType = hairType,
            hairColor = hairColor,
            beardType = beardType,
            beardColor = beardColor,
            glassesType = glassesType,
            glassesColor = glassesColor,
            eyeType = eyeType,
            eyeColor = eyeColor,
            shirtType = shirtType,
            shirtColor = shirtColor,
            pantsType = pantsType,
            pantsColor = pantsColor,
            skinColor = skinColor,
        };
    }
}

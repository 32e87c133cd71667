/*
 * Scene-wide holder of shared assets and layer masks, exposed through static properties that read
 * the instance registered in OnEnable. At the same time, named sprites from the inspector list are
 * copied into a static dictionary keyed by name.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;

public class Stuff : MonoBehaviour
{
    public static Stuff instance;
    public TMP_FontAsset litTMProFont;
    public GameObject networkTransformProxyPrefab;
    public GameObject networkTransformProxyPrefabForReal;
    [System.Serializable]
    public class NamedSprite
    {
        public string name;
        public Sprite sprite;
    }
    public List<NamedSprite> namedSprites;
    public static Dictionary<string, Sprite> NamedSprites;
    public GameObject holePrefab;
    public GameObject roundHolePrefab;
    /// <summary>
    /// Getters using ?. return null when no instance has been enabled, while those using instance
    /// directly need an enabled instance and throw otherwise.
    /// </summary>
    public static TMP_FontAsset LitTMProFont => instance?.litTMProFont;
    public static GameObject NetworkTransformProxyPrefab => instance?.networkTransformProxyPrefab;
    public static GameObject NetworkTransformProxyPrefabForReal => instance?.networkTransformProxyPrefabForReal;
    private void OnEnable()
    {
        instance = this;

        // The dictionary is rebuilt on each enable, and a repeated name keeps the sprite listed
        // last.
        NamedSprites = new Dictionary<string, Sprite>();
        foreach (var item in namedSprites)
        {
            NamedSprites[item.name] = item.sprite;
        }
    }

    public static GameObject HolePrefab => instance?.holePrefab;
    public static GameObject RoundHolePrefab => instance?.roundHolePrefab;
    public GameObject droppedObjectPrefab;
    public static GameObject DroppedObjectPrefab => instance?.droppedObjectPrefab;
    public LayerMask handInteractLayerMask;
    public static LayerMask HandInteractLayerMask => instance.handInteractLayerMask;
    public LayerMask enemySightMask;
    public static LayerMask EnemySightMask => instance.enemySightMask;
    public LayerMask enemySightMaskNoTerrain;
    public static LayerMask EnemySightMaskNoTerrain => instance.enemySightMaskNoTerrain;
    public GameObject mineablePrefab;
    public static GameObject MineablePrefab => instance.mineablePrefab;
    public GameObject humanPrefab;
    public static GameObject HumanPrefab => instance.humanPrefab;

    public AudioClip clipSwitchOn;
    public static AudioClip ClipSwitchOn => instance.clipSwitchOn;
    public AudioClip clipSwitchOff;
    public static AudioClip ClipSwitchOff => instance.clipSwitchOff;

    public AudioClip clipHit;
    public static AudioClip ClipHit => instance.clipHit;

    public Material tlpMatFG;
    public static Material TLPMatFG => instance.tlpMatFG;
    public Material tlpMatBG;
    public static Material TLPMatBG => instance.tlpMatBG;
}

/*
 * Registers itself as the shared instance when enabled and starts its image as fully transparent
 * red.
 */
using UnityEngine;
using UnityEngine.UI;

public class LaserBlinder : MonoBehaviour
{
    [HideInInspector]
    public RawImage img;
    public static LaserBlinder instance;
    private void OnEnable()
    {
        instance = this;
        img = GetComponent<RawImage>();
        img.color = new Color(1,0,0,0);
    }

}

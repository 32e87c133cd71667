using UnityEngine;

/// <summary>
/// On the camera rig: gives the shaders the fog range each frame; CameraMgr scales it with zoom.
/// </summary>
public class BoxLightReciever : MonoBehaviour
{
    public float fogRange = 30;

    void LateUpdate() => Shader.SetGlobalFloat("_FogRange", fogRange);
}

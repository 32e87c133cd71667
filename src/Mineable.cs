using UnityEngine;

/// <summary>
/// One mineable rock, numbered by its MineableManager. Hidden until revealed: while the local
/// drill's reveal is on (PController_PneumaticDrill.showMineablesStartTime within the last 0.1 s)
/// it fades in at 3 a second, otherwise out at 1 a second. Its colliders stay, so the drill can
/// mine it unseen.
/// </summary>
public class Mineable : MonoBehaviour
{
    public int id;
    public MineableManager mineableManager;
    Renderer rend;
    float lastShowAlpha;

    void OnEnable()
    {
        rend = GetComponentInChildren<Renderer>();
        // Its own material copy, so fading one rock does not fade the others.
        if (rend != null) rend.sharedMaterial = Instantiate(rend.sharedMaterial);
        // -1 makes the first Update apply the alpha and the renderer state.
        lastShowAlpha = -1f;
    }

    void Update()
    {
        if (rend == null) return;
        float delta = PController_PneumaticDrill.me?.showMineablesStartTime > Time.time - 0.1f ? 3f : -1f;
        float a = Mathf.Clamp01(lastShowAlpha + delta * Time.deltaTime);
        if (a == lastShowAlpha) return;
        lastShowAlpha = a;
        rend.enabled = a > 0f;
        rend.sharedMaterial.color = rend.sharedMaterial.color.WithA(a);
    }
}

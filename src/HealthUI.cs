/*
 * Tints a health indicator from colorDead to colorMax by the local player's hp/maxHp fraction and
 * keeps the image's starting alpha. The image is hidden when the active camera point hides the
 * hotbar or there is no local player.
 */
using UnityEngine;
using UnityEngine.UI;

public class HealthUI : MonoBehaviour
{
    public RawImage img;
    public Color colorDead = Color.red, colorMax = Color.green;
    float baseAlpha;
    bool lastShow = true;

    private void OnEnable()
    {
        baseAlpha = img.color.a;
    }
    private void Update()
    {
        var show = CameraMgr.instance.lastActivePoint?.hideHotbar != true && PController_HealthMgr.me != null;
        if (show != lastShow)
        {
            lastShow = show;
            img.enabled = show;
        }

        if (show == true)
        {
            var mgr = PControllerManager.me.health;
            var perc = (float)mgr.hp.Value / mgr.maxHp.Value;
            img.color = Color.Lerp(colorDead, colorMax, perc).WithA(baseAlpha);
        }

    }
}

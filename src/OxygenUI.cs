/*
 * Draws the local owner's tank durability and lung capacity bars. A black overlay fades in while
 * they are out of breath and fades back out otherwise.
 */
using UnityEngine;
using UnityEngine.UI;

public class OxygenUI : MonoBehaviour
{
    public Image tankbg, tankfg, lungsbg, lungsfg, outofoxygen;
    public RawImage o2black;
    float o2BlackT;

    private void Update()
    {
        var me = PController_Oxygen.me;
        var intensity = -0.5f;

        if (me == null || !me.IsOwner) { tankbg.enabled = false; tankfg.enabled = false; lungsbg.enabled = false; lungsfg.enabled = false; outofoxygen.enabled = false; }
        else
        {
            var tank = me.lastTank;
            tankbg.enabled = tank != null && tank.id > 0 && tank.durability < 1f;
            tankfg.enabled = tank != null && tank.id > 0 && tank.durability < 1f;
            tankfg.fillAmount = tank != null ? tank.durability : 0;            
            
            // Lungs empty linearly over 10 seconds from drowningStartTime, and 0 means not
            // drowning; for example, 4 seconds in gives 0.6.
            var lungCapacity = me.drowningStartTime == 0 ? 1 : 1 - Mathf.Clamp01((Time.time - me.drowningStartTime) / 10f);
            lungsbg.enabled = lungCapacity < 1;
            lungsfg.enabled = lungCapacity < 1;
            lungsfg.fillAmount = lungCapacity;

            outofoxygen.enabled = lungCapacity < 0.01f;
            if (lungCapacity < 0.01)
            {
                intensity = 0.1f;
            }
        }

        // o2BlackT rises 0.1 per second once lungs fall below 0.01 and drops 0.5 per second
        // otherwise. The alpha is o2BlackT to the power 1.44, so 0.5 shows about 0.37.
        o2BlackT = Mathf.Clamp01(o2BlackT + Time.deltaTime * intensity);
        var o2BlackAlpha = o2BlackT == 0 ? 0 : Mathf.Pow(o2BlackT, 1.44f);
        o2black.color = new Color(0,0,0,o2BlackAlpha);
    }
}

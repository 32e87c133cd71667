/*
 * Keeps a glow worm facing the main camera and brightens its child light when the music passes
 * each trigger time. It uses the same strongest-flash and short-attack shaping as the fish, but
 * with a configurable fade length and a squared curve. The light's own color, intensity and range,
 * recorded on enable, are its resting state. The wiggle phase speeds up while the worm glows.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class GlowWormBehavior : MonoBehaviour
{
    public float glowDuration = 5;
    public Color glowColor = Color.green;
    public float glowStrength = 2;
    public float glowRange = 6;
    public float attackTime = 0.05f;
    public List<float> triggerTimes;
    
    private float wiggleT;
    private Light sublight;
    private Material mat;
    public float debug_glowT;
    public float debug_wiggleT;
    private bool everActivated;
    private Color ogColor;
    private float ogStrength;
    private float ogRange;

    private void OnEnable()
    {
        var rend = GetComponentInChildren<Renderer>();
        // Each worm gets its own material copy, so _WiggleT is set per worm.
        rend.material = mat = Instantiate(rend.material);
        // A child Light is required, and its values at enable become the blend baselines.
        sublight = GetComponentInChildren<Light>();
        ogColor = sublight.color;
        ogStrength = sublight.intensity;
        ogRange = sublight.range;
        wiggleT = UnityEngine.Random.Range(0, 100);
    }

    void Update()
    {
        float t = 0f;
        foreach (var triggerTime in triggerTimes)
        {
            var flash = MainMenuSceneStuff.instance.music.time < triggerTime
                ? 0
                : Mathf.Clamp01(1f - ((MainMenuSceneStuff.instance.music.time - triggerTime) / glowDuration));
            t = Mathf.Max(t, flash);
        }
        if (t > 0)
        {
            if (t > 1 - attackTime)
            {
                t = (1 - t) / attackTime;
            }
            else
            {
                t /= 1 - attackTime;
            }
            everActivated = true;
        }
        // Squaring makes the glow fall off faster; a shaped t of 0.5 becomes 0.25.
        t = Mathf.Pow(t, 2);
        debug_glowT = t;
        // At full glow the wiggle phase advances eleven times faster than at rest.
        wiggleT += Time.deltaTime * (1 + t * 10);
        debug_wiggleT = wiggleT;
        mat.SetFloat("_WiggleT", wiggleT);

        if (!everActivated)
        {
            // Zero range keeps the light dark until the first trigger has been reached.
            sublight.range = 0;
        }
        else
        {
            sublight.color = Color.Lerp(ogColor, glowColor, t);
            sublight.intensity = ogStrength + (glowStrength - ogStrength) * t;
            sublight.range = ogRange + (glowRange - ogRange) * t;
        }
        
        transform.LookAt(Camera.main.transform);
    }
}

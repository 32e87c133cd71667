/*
 * Swims the fish back and forth along X between two edges at xOffset plus or minus swimDist, with
 * a two-second U-turn at each edge, and feeds a wiggle phase to its shader every frame. Each entry
 * in triggerTimes is checked against the main-menu music's playback time. Once the music passes an
 * entry, the fish's added light flashes: it rises over a short attack and then fades out over four
 * seconds. OnEnable has to run before Update, because Update relies on the material it caches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class FishBehavior : MonoBehaviour
{
    public List<float> triggerTimes;
    public Color lightColor;
    public Color lightTriggerColor;
    public float lightTriggerRange;
    public float lightRange;
    public bool goingRight;
    public float xOffset;
    public float swimDist = 25f;
    private float turnAroundStartTime;
    public float baseSpeed = 5f;
    public float boostTime;
    public float wiggleT;

    private Material mat;
    private Light sublight;
    private bool everActivated;
    
    private void OnEnable()
    {
        var rend = GetComponentInChildren<Renderer>();
        // The first enable varies the speed and size once and adds the light once.
        bool first = mat == null;
        // The renderer's own material copy, so each fish's _WiggleT stays separate.
        mat = rend.material;
        goingRight = UnityEngine.Random.Range(0, 2) == 0;
        wiggleT = UnityEngine.Random.Range(0f, 100f);
        if (first)
        {
            baseSpeed += UnityEngine.Random.Range(-0.2f, 0.2f);
            transform.localScale *= UnityEngine.Random.Range(0.5f, 1.5f);
        }
        if (first && triggerTimes.Count > 0)
        {
            sublight = gameObject.AddComponent<Light>();
        }
    }

    void OnDestroy()
    {
        Destroy(mat);
    }

    void Update()
    {
        wiggleT += Time.deltaTime;
        // For example, with swimDist 25 and xOffset 3, the edge is 28 when going right and -22
        // when going left.
        var edgeX = (goingRight ? 1 : -1) * swimDist + xOffset;
        if (turnAroundStartTime > 0)
        {
            // turnT runs from 0 to 1 over the two seconds after the turn began.
            var turnT = Mathf.Clamp01((Time.time - turnAroundStartTime) / 2);
            // The extra wiggle peaks halfway through the turn: the factor is 1 at turnT 0.5 and 0
            // at turnT 0 or 1, so the tail beats up to twice as fast mid-turn.
            wiggleT += (1 - Mathf.Pow(Mathf.Abs(2 * (turnT - .5f)), 2)) * Time.deltaTime;

            // goingRight has already been flipped when the turn starts, so the yaw sweeps 180
            // degrees; if the new heading is right, it goes from -90 to 90.
            transform.localEulerAngles = Vector3.up * (goingRight ? (-90 + 180 * turnT) : (90 + 180 * turnT));
            // The X velocity runs from full speed in the old direction (turnT 0 gives a factor of
            // -1 times the new direction), through zero, to full speed in the new direction, and
            // the fish also drifts along its facing's z.
            transform.position += Vector3.right * Time.deltaTime * baseSpeed * (turnT * 2 - 1) * (goingRight ? 1 : -1) +
                                  new Vector3(0, 0, transform.forward.z) * Time.deltaTime * baseSpeed;
            // The exact comparison works because Clamp01 returns exactly 1 once two seconds have
            // passed.
            if (turnT == 1)
            {
                turnAroundStartTime = 0;
            }
        }
        else
        {
            transform.position += Vector3.right * Time.deltaTime * baseSpeed * (goingRight ? 1 : -1);
            transform.localEulerAngles = Vector3.up * (goingRight ? 90 : -90);
            // Crossing the edge only flips the heading and stamps the start time; the turning
            // branch handles movement from the next frame on.
            if ((goingRight && transform.localPosition.x > edgeX) || (!goingRight && transform.localPosition.x < edgeX))
            {
                turnAroundStartTime = Time.time;
                goingRight = !goingRight; 
            }
        }
        
        mat.SetFloat("_WiggleT", wiggleT);

        float t = 0f;
        foreach (var triggerTime in triggerTimes)
        {
            // A flash is 1 at its trigger time and falls to 0 four seconds later; for example, 1 s
            // after the trigger it is 0.75. Before the trigger it is 0, and the strongest flash
            // wins.
            var flash = MainMenuSceneStuff.instance.music.time < triggerTime
                ? 0
                : Mathf.Clamp01(1f - ((MainMenuSceneStuff.instance.music.time - triggerTime) / 4));
            t = Mathf.Max(t, flash);
        }

        float attackTime = 0.05f;
        if (t > 0)
        {
            // In the first 5 percent of the flash, t ramps up from 0 to 1; at 0.99 it becomes 0.01
            // / 0.05 = 0.2. After that, t is rescaled so it decays from 1; 0.5 becomes about
            // 0.526.
            if (t > 1 - attackTime)
            {
                t = (1 - t) / attackTime;
            }
            else
            {
                t /= 1 - attackTime;
            }
            // Until the first flash, the light keeps zero range; afterwards it blends between its
            // resting and triggered values.
            everActivated = true;
        }

        if (sublight != null)
        {
            if (!everActivated)
            {
                sublight.range = 0;
            }
            else
            {
                sublight.color = Color.Lerp(lightColor, lightTriggerColor, t);
                sublight.range = lightRange + (lightTriggerRange - lightRange) * t;
                // Intensity runs from 0.2 at rest to 0.7 at the peak.
                sublight.intensity = 0.2f + 0.5f * t;
            }
        }
    }
}

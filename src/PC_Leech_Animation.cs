/*
 * Animates the leech as a chain of segments trailing behind the head, and spins its teeth with a
 * looping grind sound while it is latched or chasing. OnEnable records the starting segment
 * positions. Each UpdateAnimator call first moves every segment relative to its predecessor,
 * keeping the spacing between 0.125 and 0.5, and then turns each segment to face along its offset.
 * A spin factor, ramped from latchTime on the attack component and chasingPlayer on the brain,
 * drives the tooth angle and the sound volume.
 */
using UnityEngine.InputSystem;
using Steamworks;
using FishNet.Connection;
using FishNet.Object.Synchronizing;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Transporting;
using System.Collections.Generic;
using UnityEngine;
using FishNet.Utility.Performance;
using FishNet.Managing.Timing;
using UnityEngine.SceneManagement;

public class PC_Leech_Animation : PC_Animation
{
    public Transform head;
    public Transform teeth;
    public List<Transform> segments;
    public AudioSource grindSource;
    public float gloopA;
    public float gloopB;

    private PC_Leech_Brain pcLeechBrain;
    private PC_Leech_Attack pcLeechAttack;
    /// <summary>
    /// One stored position per segment, filled in OnEnable; UpdateAnimator indexes it in step with
    /// segments.
    /// </summary>
    List<Vector3> prevPos = new List<Vector3>();
    private float spinT = 0.0f;
    private float spinAngle = 0.0f;

    void OnEnable()
    {
        prevPos.Clear();
        for (int i = 0; i < segments.Count; i++)
        {
            prevPos.Add(segments[i].position);
        }
        pcLeechAttack = GetComponent<PC_Leech_Attack>();
        pcLeechBrain = GetComponent<PC_Leech_Brain>();
    }

    public override void UpdateAnimator()
    {
        //Kinematics

        for (int i = 0; i < segments.Count; i++)
        {
            Vector3 prev = i == 0 ? head.position : segments[i - 1].position;
            Vector3 prevUp = i == 0 ? -head.up : segments[i - 1].up;

            Vector3 originalOfs = prevPos[i] - prev;
            float distance = originalOfs.magnitude;

            // The pull toward prevUp is full while the dot product is at or below 0.85 and fades
            // to zero at 0.975, so segments that are already nearly aligned stop bending.
            float fac = Mathf.Clamp01(1.0f - 8.0f * (Vector3.Dot(originalOfs.normalized, prevUp) - 0.85f));
            prevPos[i] = segments[i].position = prev + (originalOfs + prevUp * Time.deltaTime * fac).
                normalized * Mathf.Clamp(distance, 0.125f, 0.5f);
        }
        for (int i = 0; i < segments.Count; i++)
        {
            // The second pass measures the first segment from half a unit along the head's up,
            // rather than from the head position used above.
            Vector3 prev = i == 0 ? head.position + 0.5f * head.up : segments[i - 1].position;
            Vector3 ofs = prevPos[i] - prev;
            Vector3 dirThisFrame = ofs.normalized;
            // Rotating 90 degrees about x maps local up onto forward, so each segment's up axis
            // points along its offset.
            segments[i].rotation = Quaternion.LookRotation(dirThisFrame) * Quaternion.AngleAxis(90f, Vector3.right);
            segments[i].position = prevPos[i];
        }

        var grinding = pcLeechAttack.latchTime.Value != 0 || pcLeechBrain.chasingPlayer.Value;
        int spinDir = grinding ? 1 : -1;
        spinT = Mathf.Clamp01(spinT + spinDir * Time.deltaTime);
        // spinAngle counts turns. The factor reaches 1 just past spinT 0.2, so the teeth spin at
        // one turn per second once spinT exceeds that.
        spinAngle += Mathf.Clamp01((spinT - 0.2f) * 360 ) * Time.deltaTime;
        teeth.localEulerAngles = Vector3.up * spinAngle * 360;

        if (grinding)
        {
            if (!grindSource.isPlaying)
            {
                grindSource.Play();
            }
        }

        if (grinding)
        {
            // While grinding, playback jumps back from gloopB to gloopA, so that section loops.
            if (grindSource.time > gloopB)
            {
                grindSource.time = gloopA;
            }
        }

        // The volume is full at spinT 0.2 or above. Without grinding, spinT falls 1 per second, so
        // the sound fades out over the last 0.2 s.
        grindSource.volume = Mathf.Clamp01(spinT * 5f);
    }
}

/*
 * Drives the human avatar's animator parameters and plays footstep and swim-stroke sounds from the
 * current animation state's progress. The controlling side, or a non-networked one, writes the
 * velocity and swimming values. Every side then reads layer 0's state and plays a clip when the
 * step count derived from normalizedTime rises between frames.
 */
using System.Collections.Generic;
using UnityEngine;

public class PC_Human_Animation : PC_Animation // specialized (overridden) animation for human player avatar.
{
    public List<AudioClip> clipsWalking;
    public List<AudioClip> clipsSwimming;

    [HideInInspector]
    public PController_WaterPhysics waterPhysics;
    public AudioSource audioSource; // Just uses this class as a handler becaues it plays local mono sounds based on animator
    private void OnEnable()
    {
        waterPhysics = GetComponent<PController_WaterPhysics>();
    }


    int hashWalk = Animator.StringToHash("Walk");
    int hashRun = Animator.StringToHash("Run");
    int hashSwim = Animator.StringToHash("Swim");
    int lastState = -1;

    /// <summary>
    /// Maps normalized time to two steps per loop, counted at the 0.1 and 0.6 marks; for example,
    /// 1.3 gives 2 + 1 = 3, and 1.7 gives 4.
    /// </summary>
    int StepCount(float t)
    {
        var result = Mathf.FloorToInt(t) * 2;
        var frac = t % 1;
        if (frac > 0.1f)
            result++;
        if (frac > 0.6f)
            result++;
        return result;
    }
    /// <summary>
    /// Counts one per whole loop plus the 0.1 and 0.6 marks; for example, 2.7 gives 2 + 2 = 4.
    /// </summary>
    int WaterSteps(float t)
    {
        var result = Mathf.FloorToInt(t);
        var frac = t % 1;
        if (frac > 0.1f)
            result++;
        if (frac > 0.6f)
            result++;
        return result;
    }

    float lastStepSound, lastNormalizedTime;
    public override void UpdateAnimator()
    {
        if (mgr.NotNetOrIsController)
        {
            mgr.animator?.SetFloat("Velocity", mgr.lastUpdateLocalMovementSpeed);
            mgr.animator?.SetFloat("VelClamp01", Mathf.Clamp01(mgr.lastUpdateLocalMovementSpeed));
            mgr.animator?.SetBool("Swimming", waterPhysics?.inWater ?? false);
        }

        var stateInfo = mgr.animator.GetCurrentAnimatorStateInfo(0);

        var type = 0; //0 none, 1 walk, 2 run, 3 swim
        if (stateInfo.shortNameHash == hashWalk)
            type = 1;
        if (stateInfo.shortNameHash == hashRun)
            type = 2;
        if (stateInfo.shortNameHash == hashSwim)
            type = 3;

        // A sound needs the same kind of state on the previous frame, so entering a walk, run or
        // swim state never plays a clip on its first frame. The 0.1-second gap stops doubled
        // clips.
        if (lastState == 1 || lastState == 2)
        {
            if (type == 1 || type == 2)
            {
                int stepNow = StepCount(stateInfo.normalizedTime);
                int stepLast = StepCount(lastNormalizedTime);
                if (stepNow > stepLast && Time.time - lastStepSound > 0.1f)
                {
                    lastStepSound = Time.time;
                    audioSource.PlayOneShot(clipsWalking[0], 0.15f);
                }
            }
        }
        if (lastState == 3 && type == 3)
        {
            int stepNow = WaterSteps(stateInfo.normalizedTime);
            int stepLast = WaterSteps(lastNormalizedTime);
            if (stepNow > stepLast && Time.time - lastStepSound > 0.1f)
            {
                lastStepSound = Time.time;
                audioSource.PlayOneShot(clipsSwimming[0], 0.15f);
            }

        }

        lastNormalizedTime = stateInfo.normalizedTime;
        lastState = type;
    }
}

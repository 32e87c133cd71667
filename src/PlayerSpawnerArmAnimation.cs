/*
 * Plays the spawner arm's print animation as consecutive frame segments out of MAX_FRAMES, with
 * PlayerSpawner.PrintT as the playhead. The segments are declared in playback order: move into
 * place, lower, close the fingers, a long hold-and-spin while printing, stop, open the fingers,
 * rise, and withdraw. During printing, the hand height is published as lastPrintY, and
 * PlayerSpawner uses it to cut off the printed body.
 */
using UnityEngine;

public class PlayerSpawnerArmAnimation : MonoBehaviour
{
    public static int MAX_FRAMES = 240;
    public Transform arm;
    public Transform hand;
    public PlayerSpawner playerSpawner;
    public CarbonBlobEmitter emitter;
    public AudioSource printSfx;

    public float lastPrintY;
    
    private Vector3 initialArmLP;
    private AnimMgr animMgr;
    
    private void OnEnable()
    {
        initialArmLP = arm.transform.localPosition;
        animMgr = new AnimMgr();
    }

    private void LateUpdate()
    {
        // PrintT from 0 to 1 maps onto the 240 frames.
        animMgr.FrameBegin(playerSpawner.PrintT, MAX_FRAMES);
        
        // get in position
        if (animMgr.IsInFrame(12, out bool isFirstFrame))
        {
            if (isFirstFrame)
            {
                // The arm is snapped back to its initial position at the start of every print.
                arm.transform.localPosition = initialArmLP;
            }
            arm.transform.WithUX(Extensions.Lerp(0f, 1f, animMgr.subT));
            // Before printing begins, the cutoff height is set far below the hand.
            lastPrintY = hand.transform.position.y - 99999;
        }

        // go down
        if (animMgr.IsInFrame(36))
        {
            arm.transform.WithUY(Extensions.Lerp(3f, 0.8f, animMgr.subT));
        }

        // close fingers
        if (animMgr.IsInFrame(12))
        {
            arm.transform.WithUX(Extensions.Lerp(1f, 2f / 3f, animMgr.subT));
        }

        if (animMgr.IsInFrame(12))
        {
            hand.transform.localEulerAngles = Vector3.forward * (-45) * animMgr.subT;
        }

        // hold & rotate
        if (animMgr.IsInFrame(MAX_FRAMES - animMgr.frames - 48))
        {
            if (!printSfx.isPlaying)
            {
                printSfx.Play();
            }

            emitter.emitting = true;
            
            arm.transform.WithUY(Extensions.Lerp(0.8f, 2.0f, animMgr.subT));
            // 1800 degrees is five full turns over the hold.
            transform.localEulerAngles = transform.localEulerAngles.WithY(
                1800f * animMgr.subT
            );

            // The cutoff follows the hand as it rises from 0.8 to 2.0.
            lastPrintY = hand.transform.position.y;
        }

        // stop printing
        if (animMgr.IsInFrame(12))
        {
            // The sound skips to its last second, so it ends with its tail rather than stopping
            // abruptly.
            if (printSfx.time < printSfx.clip.length - 1) printSfx.time = printSfx.clip.length - 1;
            emitter.emitting = false;
        }

        // open fingers
        if (animMgr.IsInFrame(12))
        {
            hand.transform.localEulerAngles = Vector3.forward * (-45) * (1 - animMgr.subT);
        }
        
        // go up
        if (animMgr.IsInFrame(12))
        {
            arm.transform.WithUY(Extensions.Lerp(2f, 3f, animMgr.subT));
        }
        
        if (animMgr.IsInFrame(12))
        {
            arm.transform.WithUX(Extensions.Lerp(2f / 3f, 0f, animMgr.subT));
        }
    }
}

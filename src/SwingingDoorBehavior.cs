/*
 * Swings the door between 0 and 90 degrees of yaw over half a second, eased, each time isOpen
 * changes.
 */
using UnityEngine;

public class SwingingDoorBehavior : MonoBehaviour
{
    public bool isOpen;

    private bool lastIsOpen;
    /// <summary>
    /// Starting far in the past makes the door begin fully settled in its initial state.
    /// </summary>
    private float timeIsOpenChanged = -999f;

    private void Update()
    {
        if (isOpen != lastIsOpen)
        {
            lastIsOpen = isOpen;
            timeIsOpenChanged = Time.time;
        }

        var openness = Mathf.Clamp01((Time.time - timeIsOpenChanged) / 0.5f);
        // The closing direction runs the same eased curve backward, from 90 down to 0.
        if (!isOpen) openness = 1 - openness;
        transform.localEulerAngles =
            Vector3.up * 90 * Extensions.EaseInOut(openness);
    }
}

/*
 * OnTriggerStay raises a pending flag on ladder contact, and FixedUpdate publishes it to onLadder
 * and clears it, so losing contact reads false afterward.
 */
using UnityEngine;

public class Prototype_LadderDetector : MonoBehaviour
{
    public bool onLadder { get; private set; }
    public bool debugOnLadder;
    bool nextOnLadder;

    private void OnTriggerStay(Collider other)
    {
        if (!other.TryGetComponent<Prototype_Ladder>(out _))
        {
            return;
        }
        nextOnLadder = true;
    }
    private void FixedUpdate()
    {
        onLadder = nextOnLadder;
        nextOnLadder = false;
        debugOnLadder = onLadder;
    }
}

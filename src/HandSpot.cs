/*
 * Marks a transform as a hand spot, with a flag for rotating with the hand.
 */
using UnityEngine;

public class HandSpot : MonoBehaviour
{
    public bool rotateWithHand;
}

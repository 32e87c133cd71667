/*
 * Empty marker component; Prototype_LadderDetector checks trigger colliders for it.
 */
using UnityEngine;

public class Prototype_Ladder : MonoBehaviour
{
}

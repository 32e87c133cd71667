/*
 * Empty MonoBehaviour that adds no behaviour beyond being attachable.
 */
using UnityEngine;

public class TransparentToPing : MonoBehaviour
{

}

/*
 * Marks a collider's parent as damaging; subclasses can override damage, which defaults to 1.
 */
using UnityEngine;

public class HitBox : MonoBehaviour
{
    public virtual int damage => 1;
}

using UnityEngine;

/// <summary>
/// On the sub's rigidbody proxy: remembers the latest contact for SubPhysics' crash check.
/// </summary>
public class SubCollisionDetector : MonoBehaviour
{
    public float lastCollideTime = -100f;
    public Collision lastCollision;

    void OnCollisionEnter(Collision c) => Collided(c);
    void OnCollisionStay(Collision c) => Collided(c);

    void Collided(Collision c)
    {
        lastCollideTime = Time.time;
        lastCollision = c;
    }
}

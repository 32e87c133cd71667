/*
 * Moves a projectile each frame along its forward axis plus a carried momentum, and destroys it
 * past maxDistance. On a trigger hit it reports the position to onHit (in a sub's local space when
 * inside one), hides its content, and is destroyed three seconds later.
 */
using UnityEngine;

public class BulletBehavior : MonoBehaviour
{
    public delegate void OnHit(Vector3 pos, int subId);

    public Vector3 momentum;
    public float speed;
    public GameObject content;
    public float maxDistance = 500f;
    private float travelTime;
    private float killTime;
    public OnHit onHit;

    private void Update()
    {
        // A positive killTime means the bullet has already hit, so it stops moving and only waits
        // to be destroyed.
        if (killTime > 0f)
        {
            if (Time.time >= killTime)
            {
                Destroy(gameObject);
            }
        }
        else
        {
            Move(Time.deltaTime);
        }
    }

    public void Move(float t)
    {
        transform.position += (transform.forward * speed + momentum) * t;
        travelTime += t;
        // Only forward speed counts toward range and momentum is ignored, e.g. speed 100 reaches
        // 500 after 5 seconds.
        if (travelTime * speed >= maxDistance)
        {
            Destroy(gameObject);
        }
    }

    private void OnTriggerEnter(Collider collider)
    {
        // Ignores repeat hits after impact, and trigger colliders that carry no Health.
        if (killTime > 0f || (collider.isTrigger && collider.GetComponent<Health>() == null))
        {
            return;
        }
        if (onHit != null)
        {
            Vector3 pos = transform.position;
            int subId = SubBehaviour.SubAt(pos);
            if (subId > 0 && SubBehaviour.idToSub.TryGetValue(subId, out var sub))
            {
                pos = sub.transform.worldToLocalMatrix.MultiplyPoint(pos);
            }
            else
            {
                // Zero marks the position as world space when no registered sub was found.
                subId = 0;
            }
            onHit.Invoke(pos, subId);
        }
        content.SetActive(false);
        killTime = Time.time + 3f;
    }
}

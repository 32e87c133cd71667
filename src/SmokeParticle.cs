/*
 * A pooled billboard smoke puff: it jumps off a surface, drifts and rises, shrinks, then returns
 * itself to the manager's pool.
 */
using UnityEngine;
public class SmokeParticle : MonoBehaviour
{
    Transform lookAt;
    float startTime;
    Vector3 dir;
    bool jumped;
    float sizeModifier;
    public Vector3 normal;
    private void OnEnable()
    {
        lookAt = Camera.main.transform;
        startTime = Time.time;
        // Squaring the random length makes short directions more likely.
        dir = Random.onUnitSphere * Mathf.Pow(Random.Range(0, 1f), 2);
        jumped = false;
        sizeModifier = Random.Range(0.2f, 0.4f);
    }

    private void Update()
    {
        // Mirrors the part of dir that points into the surface across normal; a dir pointing away
        // from the surface is unchanged.
        Vector3 reflectedDir = dir - 2 * Mathf.Clamp(Vector3.Dot(dir, normal), -1, 0) * normal;
        if(!jumped)
        {
            jumped = true;
        transform.position += reflectedDir *0.5f;
        }

        transform.LookAt(transform.position + (transform.position - lookAt.position));
        float slowDownDur = 2.5f;
        float timeSinceStart = Time.time - startTime;
        transform.position += Time.deltaTime * reflectedDir * (1-(timeSinceStart/slowDownDur)) * 0.5f;
        transform.position += Vector3.up * Time.deltaTime * (0.3f + sizeModifier);
        // The puff shrinks between 1.5 s and 2.5 s; at 2 s, t = 0.5 and the scale is halved. At
        // 2.5 s it deactivates and rejoins the pool.
        float t = Mathf.Clamp01(timeSinceStart - slowDownDur+1);
        transform.localScale = Vector3.one * (1-t)  *(0.1f + sizeModifier);
        if(t == 1)
        {
            gameObject.SetActive(false);
            SmokeParticleManager.pool.Add(this);
        }
    }
}

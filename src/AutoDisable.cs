/*
 * Deactivates its GameObject after limit seconds, resetting the timer so each re-enable counts
 * afresh.
 */
using UnityEngine;

public class AutoDisable : MonoBehaviour
{
    public float limit = 0.1f;
    private float elapsed = 0f;

    public void Update()
    {
        elapsed += Time.deltaTime;
        if (elapsed > limit)
        {
            elapsed = 0f;
            gameObject.SetActive(false);
        }
    }
}

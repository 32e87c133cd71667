/*
 * Spins its transform about local X at spinSpeed degrees per second, offset from the angles
 * captured on enable.
 */
using UnityEngine;

public class GrinderWheelSet : MonoBehaviour
{
    public float spinSpeed = 60f;
    private Vector3 originalAngles;

    private void OnEnable()
    {
        originalAngles = transform.localEulerAngles;
    }

    private void Update()
    {
        transform.localEulerAngles = originalAngles + Vector3.right * Time.time * spinSpeed;
    }
}

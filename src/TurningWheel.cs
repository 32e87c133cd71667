/*
 * Spins a wheel about its local z axis, easing toward the parent sub's steering input w and
 * flagging when it turns noticeably.
 */
using UnityEngine;

public class TurningWheel : MonoBehaviour
{
    public float speed = 1;
    RenderedSubTile rst;
    Vector3 localStart;
    float smoothedW;
    public bool turning;
    public Transform handSpot;

    private void OnEnable()
    {
        rst = GetComponentInParent<RenderedSubTile>();
        localStart = transform.localPosition;
    }
    private void OnDisable()
    {
        transform.localPosition = localStart;
    }
    void Update()
    {
        if (rst.Sub == null) return;
        float err = rst.Sub.physics.Inputs.w - smoothedW;
        // Moves at most one unit per second toward the input, so with err 0.5 and deltaTime 0.02
        // it steps by 0.02.
        smoothedW = Mathf.Clamp(smoothedW + Mathf.Sign(err) * Mathf.Min(Time.deltaTime, Mathf.Abs(err)), -1, 1);
        turning = Mathf.Abs(smoothedW) > 0.1f;
        transform.localEulerAngles += new Vector3(0, 0, 1) * Time.deltaTime * -smoothedW * speed;
    }
}

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Particle spray drawn in two layers (Stuff.TLPMatFG over Stuff.TLPMatBG). While emitting it sends
/// rate particles a second along its forward axis within spread degrees. With sub set, particles
/// live in that sub's local space, so they travel with the vessel.
/// </summary>
public class TwoLayerParticleSystem : MonoBehaviour
{
    public bool emitting;
    public SubBehaviour sub;
    public float rate = 30f;
    public float lifetime = 0.5f;
    public float speed = 2f;
    public float spread = 15f;
    public float gravity;

    readonly List<(Transform space, Vector3 pos, Vector3 vel, float birth)> particles = new List<(Transform, Vector3, Vector3, float)>();
    float toEmit;

    void Update()
    {
        var space = sub != null ? sub.transform : null;
        // Emission carries its fraction over, so 30 a second at 60 frames gives one every other frame.
        toEmit = emitting ? toEmit + rate * Time.deltaTime : 0f;
        for (; toEmit >= 1f; toEmit--)
        {
            var dir = Quaternion.Slerp(Quaternion.identity, Random.rotationUniform, spread / 180f) * transform.forward;
            var pos = transform.position;
            var vel = dir * speed;
            if (space != null) { pos = space.InverseTransformPoint(pos); vel = space.InverseTransformDirection(vel); }
            particles.Add((space, pos, vel, Time.time));
        }
        for (int i = particles.Count - 1; i >= 0; i--)
        {
            var p = particles[i];
            // A particle whose sub is gone, or older than lifetime, ends.
            if (Time.time - p.birth >= lifetime || (p.space is not null && p.space == null)) { particles.RemoveAt(i); continue; }
            var down = p.space != null ? p.space.InverseTransformDirection(Vector3.down) : Vector3.down;
            p.vel += down * gravity * Time.deltaTime;
            p.pos += p.vel * Time.deltaTime;
            particles[i] = p;
        }
    }
}

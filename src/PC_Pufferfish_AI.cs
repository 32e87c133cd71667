/*
 * Drives a fish that swims forward and turns back toward its spawn point once it strays more than
 * 8 units horizontally. ServerInit picks a random heading and records home, and Perform advances a
 * two-state machine kept in state and stateTime. Perform also feeds movement speed into shader
 * wiggle values, and when health reaches zero the controller spawns a drop and despawns the fish.
 */
using FishNet.Connection;
using FishNet.Object;
using UnityEngine.VFX;
using UnityEngine;

public class PC_Pufferfish_AI : PController
{
    public override bool ShouldRun()
    {
        return IsController;
    }

    public override void ServerInit()
    {
        transform.localEulerAngles = Vector3.up * Random.Range(0, 360);
        home = transform.position;
    }

    float swimSpeed = 4;

    public int state = 0;

    public Renderer fishRenderer;
    public CharacterController characterController;

    Health health;

    Vector3 home;

    Material mat;

    float stateTime;

    float wiggle;
    float smoothedStr;
    float smoothedWiggle;

    public override void Perform()
    {
        if (mat == null)
        {
            // Cloning gives each fish its own material, so the wiggle values set below don't
            // affect other fish.
            mat = fishRenderer.sharedMaterial = Instantiate(fishRenderer.sharedMaterial);
            health = GetComponent<Health>();
        }

        if (health.hp.Value <= 0 && IsController)
        {
            ContainerManager.instance.TryPerformAction(new ContainerManager.InvAction()
            {
                sourceContainerId = ContainerManager.SPECIALSOURCEID_SPAWN,
                sourceItem = new Item() { id = 16, count = 5, durability = 1 },
                dropWp = transform.position
            });
            Despawn(gameObject);
        }

        // Speed 0 gives -0.4 and any speed of 0.5 or more gives 1.6, so the wiggle fades slowly at
        // rest and builds quickly while moving.
        float directedWiggleMoveness =
                    (Mathf.Clamp01(mgr.lastUpdateLocalMovementSpeed * 2) - 0.2f) * 2;

        smoothedWiggle = Mathf.Clamp01(smoothedWiggle + Time.deltaTime * directedWiggleMoveness);
        wiggle += (smoothedWiggle * 0.9f + 0.1f) * Time.deltaTime * 0.6f;
        mat.SetFloat("_WiggleT", wiggle);

        // Strength rises above speed 0.55 and falls below it, at up to 5 per second.
        smoothedStr = Mathf.Clamp01(smoothedStr + (Mathf.Clamp01((mgr.lastUpdateLocalMovementSpeed - 0.5f) * 10) - 0.5f) * Time.deltaTime * 10);
        mat.SetFloat("_WiggleStr", smoothedStr * 0.8f + 0.2f);

        var dif = (home - transform.position).WithY(0);

        if (state == 0)
        {
            // State 0 waits 3 seconds before swimming and can only switch to turning after 8.
            if (Time.time - stateTime > 3)
            {
                characterController.Move(transform.forward * Time.deltaTime * swimSpeed);
            }

            if (Time.time - stateTime > 8 && dif.magnitude > 8)
            {
                state = 1;
                stateTime = Time.time;
            }
        }

        if (state == 1)
        {
            // Turns at 120 degrees per second until facing within about 26 degrees of home.
            if (Vector3.Dot(transform.forward, dif.normalized) < 0.9f)
            {
                transform.localEulerAngles += Vector3.up * 120 * Time.deltaTime;
                characterController.Move(transform.forward * Time.deltaTime * swimSpeed);
            }
            else
            {
                state = 0;
                stateTime = Time.time;
            }
        }
    }
}

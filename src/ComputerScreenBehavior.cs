/*
 * Base for computer screens, with default hooks that do nothing and keep the stack on this
 * screen's id.
 */
using FishNet.Object;
using UnityEngine;

public class ComputerScreenBehavior : NetworkBehaviour
{
    [HideInInspector] public ComputerBehavior cptr;
    public int id;

    public virtual void ScreenEnabled()
    {
    }

    public virtual void ScreenDisabled()
    {
    }
    
    public virtual int RenderAndGoTo(Vector2Int movement)
    {
        return id;
    }
}

/*
 * Reports both movement input and look input as active only while the escape menu is showing, and
 * adds no other behaviour.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Prediction;
using FishNet.CodeGenerating;
using FishNet.Component.Prediction;
using Unity.Collections;

public class PController_Menu : PController
{
    public override bool ShouldMovementInputBeActive() {
        return EscapeMenu2.showing;
    }
    public override bool ShouldLookInputBeActive() {
        return EscapeMenu2.showing;
    }
}

/*
 * An interactable whose prompt is message; it is usable only while message is non-empty, and
 * interacting invokes onClick if assigned.
 */
using UnityEngine;
using FishNet.Object;

public class MicrowaveButton : Interactable
{
	public UnityEngine.Events.UnityAction onClick;

	public string message;

	public override string ActionDisplayText(PController_Interactor.Mod modifier)
	{ return message; }

	public override bool CanInteract()
	{ return message?.Length > 0; }

	public override void Interact(PController_Interactor.Mod modifier)
	{
		if (onClick is not null) onClick.Invoke();
	}
}

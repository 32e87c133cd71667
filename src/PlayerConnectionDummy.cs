/*
 * Empty network behaviour with no members of its own.
 */
using UnityEngine;
using FishNet.Object;

public class PlayerConnectionDummy : NetworkBehaviour
{

}

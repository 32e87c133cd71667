/*
 * Registers itself as the static instance on enable. It holds references to menu objects and to
 * Clickable buttons and templates, plus lists that pair buttons with a player index or a friend
 * id.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

public class GameEscapeMenu : MonoBehaviour
{
    public static GameEscapeMenu instance;

    public GameObject content;
    public GameObject contentInvite;
    public Clickable clickableExit;
    public Clickable clickableInvite;
    public Clickable clickablePlayersTemplate;
    public Clickable clickableInviteBack;
    public Clickable clickableInviteFriendTemplate;

    public bool showing;

    // in game or invite
    public int menu;

    List<(Clickable c, int index)> playerButtons = new List<(Clickable, int)>();
    List<(Clickable c, ulong steamId)> friendButtons = new List<(Clickable, ulong)>();

    private void OnEnable()
    {
        instance = this;
    }
}

using UnityEngine;

/// <summary>
/// Log of connection events for the player; each line goes to the console.
/// </summary>
public static class HUDLog
{
    public static void Log(string message)
    {
        Debug.Log("[HUD] " + message);
    }
}

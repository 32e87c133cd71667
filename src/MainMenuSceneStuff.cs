/*
 * Publishes the last enabled instance so that fish and glow worms can read the music's playback
 * time.
 */
using UnityEngine;

public class MainMenuSceneStuff : MonoBehaviour
{
    public static MainMenuSceneStuff instance;
    
    public AudioSource music;

    private void OnEnable()
    {
        instance = this;
    }
}

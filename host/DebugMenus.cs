using UnityEngine;
using static Host.Scenes;

namespace Host
{
    /// <summary>The debug menu's other sections (F1 shows them): the catfish music, with the catfish whose music layers
    /// it lists, out in the sea on the way to the outpost; the enemy cinematics, with the orbit camera's highlight. Art
    /// and music are blank.</summary>
    public static class DebugMenus
    {
        public static void BuildGame()
        {
            var catfish = Go("Catfish", null).AddComponent<CatfishBehavior>();
            catfish.transform.position = new Vector3(0, 0, 45);
            for (int i = 0; i < 3; i++)
            {
                var layer = Go("Music Layer " + i, catfish.transform, typeof(AudioSource)).GetComponent<AudioSource>();
                (layer.clip, layer.loop, layer.playOnAwake) = (Prefabs.Clip("Catfish Music " + i, 30), true, false);
                catfish.musicLayers.Add(layer);
            }
            var music = Go("Catfish Music Debug").AddComponent<CatfishMusicDebugMenu>();
            music.sectionName = "Catfish Music";
            music.allAudioObjs.Add(catfish.gameObject);

            var cinematics = Go("Enemy Cinematics Debug").AddComponent<EnemyCinematicsDebugMenu>();
            cinematics.sectionName = "Enemy Cinematics";
            cinematics.highlight = Go("Highlight", Object.FindObjectOfType<CinematicOrbitCamera>().transform, typeof(Light));
            cinematics.highlight.SetActive(false);
        }
    }
}

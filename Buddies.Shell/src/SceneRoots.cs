using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Buddies.Shell
{
    /// <summary>
    /// The scene files are not part of the scripts: this hook does what each scene's root object
    /// did, creating the scene's root component on a new GameObject when the scene loads.
    /// </summary>
    public static class SceneRoots
    {
        static readonly Dictionary<string, Type> Roots = new Dictionary<string, Type>
        {
            {"Boot", typeof(BootPill)},
            {"Archive", typeof(HomeShell)},
            {"Scan", typeof(Buddies.Scan.ScanScreen)},
            {"Card", typeof(Buddies.Cards.CardScreen)},
            {"Habitat", typeof(Buddies.Habitat.HabitatScreen)},
            {"Arena", typeof(Buddies.Arena.ArenaScreen)},
            {"StyleLab", typeof(Buddies.Lab.StyleLabApp)},
        };

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Install()
        {
            SceneManager.sceneLoaded -= OnLoaded;
            SceneManager.sceneLoaded += OnLoaded;
        }

        static void OnLoaded(Scene scene, LoadSceneMode mode)
        {
            if (!Roots.TryGetValue(scene.name, out var root))
            {
                Debug.LogWarning("scene " + scene.name + " has no root in this build");
                return;
            }
            new GameObject(root.Name).AddComponent(root);
        }
    }
}

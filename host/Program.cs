using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Host
{
    /// <summary>The start: it does the engine host's part. It registers the scene builders, loads "MainMenu", and runs
    /// the frame loop headless while it reads the device's commands from standard input.</summary>
    public static class Program
    {
        public static int Main()
        {
            Game.Start();
            string line;
            while (!Application.QuitRequested && (line = Console.ReadLine()) != null)
            {
                try { Device.Execute(line); }
                catch (ArgumentException e) { Console.WriteLine("? " + e.Message); }
            }
            return 0;
        }
    }

    public static class Game
    {
        /// <summary>Clears the engine, sets the project's input actions and physics layers, registers the scene builders and loads the main menu.</summary>
        public static void Start() => Engine.OnMainThread(() =>
        {
            Engine.Reset();
            InputSystem.actions = InputActionAsset.FromJson(System.IO.File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "InputSystem_Actions.inputactions")));
            Physics.IgnoreLayerCollision(Body.PlayerLayer, 2); // a body walks inside its sub's rigidbody hull (Ignore Raycast)
            Scenes.Register();
            Prefabs.BuildAll();
            UnityEngine.SceneManagement.SceneManager.LoadNow("MainMenu");
        });
    }
}

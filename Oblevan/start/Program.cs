using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Oblevan
{
    /// <summary>
    /// The start of Oblevan.exe: registers the scenes, loads the launcher and runs the player until the
    /// program quits. The player's console reads its commands from standard input (see the README).
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            RegisterScenes(Launcher.CustomerProduct());
            SceneManager.LoadScene(Launcher.SceneName);
            Player.Run(Console.In, Console.Out);
            Environment.Exit(0);
        }

        /// <summary>
        /// The scenes by name (the launcher and the program scenes), each with the product the build is made for.
        /// </summary>
        public static void RegisterScenes(ProductInformation product)
        {
            Player.RegisterScene(Launcher.SceneName, () => Launcher.Build(product));
            Player.RegisterScene(ProgramScene.Ankle, () => ProgramScene.BuildAnkle(product));
            Player.RegisterScene(ProgramScene.Wrist, () => ProgramScene.BuildWrist(product));
        }
    }
}

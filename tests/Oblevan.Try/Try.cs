using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Oblevan.Try
{
    /// <summary>
    /// The way tries and tests begin behind the licence check: a scene loaded by name with the licences
    /// granted by this program's own call, as ProductController.Initialize receives them after a
    /// successful check, and with the build flavour flags that the try names; then standard input goes
    /// to the player's console.
    /// Usage: Oblevan.Try.exe [scene] [licence …] [customer e-mail] [--internal] [--demo] [--limited] [--release-candidate] [--local] [program arguments]
    /// (scene: Launcher by default; licences: OrthoAnkle, OrthoWrist, Osteotomy …; --local: not the cloud build; the program's
    /// own arguments, +in &lt;path&gt; +out &lt;path&gt; … and a case file, are left to the scene, which reads Environment.GetCommandLineArgs()).
    /// </summary>
    public static class Try
    {
        public static void Main(string[] args)
        {
            ProductInformation product = Launcher.CustomerProduct();
            string scene = Launcher.SceneName;
            var licences = new List<ProductName>();
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                switch (arg)
                {
                    case "--internal": product.internalBuild = true; break;
                    case "--demo": product.demoBuild = true; break;
                    case "--limited": product.limitedFeatures = true; break;
                    case "--release-candidate": product.releaseCandidate = true; break;
                    case "--local": product.cloudBuild = false; break;
                    default:
                        // The program's own arguments (+in <path> …, a case file) are the scene's: it reads them from the command line.
                        if (arg.StartsWith("+")) i++;
                        else if (Enum.TryParse(arg, out ProductName licence)) licences.Add(licence);
                        // The customer whose login the try stands for: the remote paths name its hashed user name, as AppController.TryLogin sets it.
                        else if (arg.Contains("@")) LoginController.hashedUsername = LicenseCheck.CreateHashedUsername(LoginController.username = arg);
                        else if (Path.GetExtension(arg) == string.Empty) scene = arg;
                        break;
                }
            }
            Open(scene, product, licences.ToArray());
            Player.Run(Console.In, Console.Out);
            Environment.Exit(0);
        }

        /// <summary>
        /// Registers the program's scenes for the product, loads the scene and runs its first frame, then
        /// grants the licences: in the launcher through the licence check's own success path.
        /// </summary>
        public static void Open(string scene, ProductInformation product, ProductName[] licences)
        {
            Program.RegisterScenes(product);
            ProductManager.availableLicenses = licences;
            SceneManager.LoadScene(scene);
            Player.Run(new StringReader(string.Empty), Console.Out);
            AppController launcher = UnityEngine.Object.FindObjectOfType<AppController>();
            if (launcher != null)
                launcher.OnLicenseCheckReady(true, "Licences granted by the try program", licences, false, string.Empty, false);
        }
    }
}

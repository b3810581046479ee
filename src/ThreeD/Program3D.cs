/*
 * Joins the local application data folder with a fixed folder name, then runs a WPF application
 * showing a Game3D built from that profile and a new Random.
 */
using System;
using System.IO;
using System.Windows;

namespace MosaicRoll.ThreeD
{
    internal static class Program3D
    {
        /// <summary>
        /// WPF requires its UI thread to be a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            string profileRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MosaicRoll3D");
            Application app = new Application();
            app.Run(new Game3D(new WorkshopProfile(profileRoot), new Random()));
        }
    }
}

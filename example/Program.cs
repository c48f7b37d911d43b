/*
 * Connects to a camera through a view model built over the Camera.xml settings beside the
 * executable, with messages printed to the console, then waits for the connection, pushes the
 * folder named by the second argument and disconnects.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using SymeBex.Extras.Communicators;
using SymeBex.Extras.Messaging.Interfaces;
using SymeBex.Extras.Updaters;
using SymeBex.Extras.ViewModels;
using SymeBex.Settings;

namespace SymeBex.Example
{
    /// <summary>
    /// Connects to a camera and pushes a folder onto it: SymeBex.Example.exe ADDRESS FOLDER
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Shows the library's messages on the console.
        /// </summary>
        private class ConsoleDialog : IDialogService
        {
            public void Show(string message, string caption, MessageBoxButton buttons) => Console.WriteLine($"{caption}: {message}");
        }

        public static void Main(string[] args)
        {
            var settings = new SoldeNiaXDoc(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Camera.xml"));
            var camera = new TCPClientVM(new SoldeNiaObservableTCPClient(), settings, new ConsoleDialog(), null);

            // The first argument must also be text that IPAddress.Parse accepts, since the update
            // below parses it again.
            camera.IPAddress = args[0];
            camera.ConnectCmd.Execute(null);
            // SpinUntil gives up after 30 seconds and its result is not checked, so the steps
            // below run whether or not the camera connected.
            SpinWait.SpinUntil(() => camera.IsConnected != null, TimeSpan.FromSeconds(30));
            Console.WriteLine(camera.IsConnected == true ? $"Connected to {camera.IPAddress}" : "Not connected");

            RayfinUpdater.UpdateRayfinDir("Rayfin", IPAddress.Parse(camera.IPAddress), new DirectoryInfo(args[1]));
            camera.DisconnectCmd.Execute(null);
        }
    }
}

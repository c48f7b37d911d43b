/*
 * Drives TCPClientVM against the camera process of the shared Camera fixture, connecting by a
 * typed address, by a saved setting and by an endpoint object. The VM does its work in the
 * background, so each test polls with WaitFor instead of expecting results as soon as a command
 * returns. Dialog turns every message the VM would show into a queue entry, so error text can be
 * asserted on. xUnit creates a new class instance per test, so each test gets its own random
 * settings path.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using SymeBex.Extras.Communicators;
using SymeBex.Extras.Messaging.Interfaces;
using SymeBex.Extras.ViewModels;
using SymeBex.Settings;
using Xunit;

namespace SymeBex.Tests
{
    [Collection("Camera")]
    public class TCPClientVMTests
    {
        /// <summary>
        /// A concurrent queue, because WaitFor reads it while the VM's background work may still be
        /// adding to it.
        /// </summary>
        private readonly ConcurrentQueue<string> messages = new ConcurrentQueue<string>();
        private readonly string settingsPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        private class Dialog : IDialogService
        {
            private readonly ConcurrentQueue<string> messages;
            public Dialog(ConcurrentQueue<string> messages) => this.messages = messages;
            public void Show(string message, string caption, MessageBoxButton buttons) => messages.Enqueue(message);
        }

        private TCPClientVM NewVM() =>
            new TCPClientVM(new SoldeNiaObservableTCPClient(), new SoldeNiaXDoc(settingsPath), new Dialog(messages), null);

        /// <summary>
        /// Fails the test if the condition is not met within 30 seconds.
        /// </summary>
        private static void WaitFor(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(30)));

        [Fact]
        public void ConnectsByAddress_AndDisconnects()
        {
            var vm = NewVM();
            var changes = new ConcurrentQueue<bool>();
            vm.IsConnectedChanged += (s, e) => changes.Enqueue(e);
            vm.IPAddress = Camera.Address.ToString();

            vm.ConnectCmd.Execute(null);
            // Raised once the state is written to the settings, which the disconnect writes too.
            WaitFor(() => changes.Contains(true));
            // While connected, the connect command must not be executable.
            Assert.False(vm.ConnectCmd.CanExecute(null));

            vm.DisconnectCmd.Execute(null);
            WaitFor(() => vm.IsConnected == false);
            // A false is expected before the connect's true, and another false after the
            // disconnect.
            Assert.Equal(new[] { false, true, false }, changes);
            Assert.Empty(messages);
        }

        [Fact]
        public void LoadSettings_ReconnectsWhereAnEarlierConnectionWasSaved()
        {
            var earlier = NewVM();
            var saved = new ManualResetEventSlim();
            earlier.IsConnectedChanged += (s, e) => { if (e) saved.Set(); };
            earlier.IPAddress = Camera.Address.ToString();
            earlier.ConnectCmd.Execute(null);
            // Raised once the state is written to the settings.
            Assert.True(saved.Wait(TimeSpan.FromSeconds(30)));

            // The new VM shares the settings path, so LoadSettings finds the saved connected state
            // and address and reconnects on its own.
            var vm = NewVM();
            vm.LoadSettings();
            WaitFor(() => vm.IsConnected == true);
            Assert.Equal(Camera.Address.ToString(), vm.IPAddress);
        }

        [Fact]
        public void UnreachableCamera_ShowsWhyAndStaysDisconnected()
        {
            var vm = NewVM();
            // The expected message is built as "Could not connect to {address} @ {port}".
            vm.ConnectToCameraCmd.Execute(new Communicators.DataTypes.EthernetAddress(System.Net.IPAddress.Parse("127.0.0.2"), 8888));
            WaitFor(() => messages.Contains("Could not connect to 127.0.0.2 @ 8888"));
            Assert.False(vm.IsConnected);

            // Text that is not an address gives an "is invalid" message instead of a connection
            // attempt.
            vm.IPAddress = "SoldeNiaRayfinNoSuchCamera";
            vm.ConnectCmd.Execute(null);
            WaitFor(() => messages.Contains("SoldeNiaRayfinNoSuchCamera is invalid"));
            WaitFor(() => vm.IsConnected == false);
        }
    }
}

/*
 * Checks that, once a SerialSettingsVM exists on a settings file, ports added to
 * SerialLibrary.Instance.AvailableSerial take the values stored under their port name, and that a
 * later property change is written back to that file.
 */
using System;
using System.IO;
using SymeBex.Communicators.DataTypes;
using SymeBex.Extras.Communicators;
using SymeBex.Extras.ViewModels;
using SymeBex.Settings;
using Xunit;

namespace SymeBex.Tests
{
    public class SerialSettingsVMTests
    {
        [Fact]
        public void AddedPort_TakesItsStoredSettings_AndChangesAreStored()
        {
            var path = Path.GetTempFileName();
            // COM41 holds one value for every setting: MasterTimeout as plain milliseconds (1500
            // gives 1.5 s) and DataTimeout as time text; COM42 holds an unreadable MasterTimeout.
            File.WriteAllText(path, @"<Settings>
  <COM41><BaudRate>19200</BaudRate><RTSEnable>True</RTSEnable><DTREnable>True</DTREnable>
    <MasterTimeout>1500</MasterTimeout><DataTimeout>00:00:02</DataTimeout><Terminator>#</Terminator></COM41>
  <COM42><MasterTimeout>soon</MasterTimeout></COM42>
</Settings>");
            var vm = new SerialSettingsVM(new SoldeNiaXDoc(path), string.Empty, null, null);
            // Its name carries COM41 only inside parentheses, yet it is expected to receive
            // COM41's settings.
            var first = new SoldeNiaObservableSerial(new SerialAddress("USB Serial Port (COM41)", 9600));
            var second = new SoldeNiaObservableSerial(new SerialAddress("COM42", 9600)) { MasterTimeout = TimeSpan.FromSeconds(7) };
            SerialLibrary.Instance.AvailableSerial.Add(first);
            SerialLibrary.Instance.AvailableSerial.Add(second);
            try
            {
                Assert.Equal(19200, first.BaudRate);
                Assert.True(first.RTSEnable && first.DTREnable);
                Assert.Equal(TimeSpan.FromMilliseconds(1500), first.MasterTimeout);
                Assert.Equal(TimeSpan.FromSeconds(2), first.DataTimeout);
                Assert.Equal("#", first.Terminator);
                // "soon" cannot be read as a time, so the port keeps the 7 seconds it was created
                // with.
                Assert.Equal(TimeSpan.FromSeconds(7), second.MasterTimeout);

                first.DTREnable = false;
                // A fresh SoldeNiaXDoc re-reads the file, proving the change reached disk, under
                // the path COM41\DTREnable.
                Assert.True(new SoldeNiaXDoc(path).TryLoad(@"COM41\DTREnable", out bool stored));
                Assert.False(stored);

                Assert.Throws<XDocDocumentDoesntExistException>(() => vm.LoadSettings(path + ".missing"));
            }
            finally
            {
                // SerialLibrary.Instance is static and shared, so both ports are removed even when
                // an assert fails.
                SerialLibrary.Instance.AvailableSerial.Remove(first);
                SerialLibrary.Instance.AvailableSerial.Remove(second);
            }
        }
    }
}

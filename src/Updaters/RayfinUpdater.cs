/*
 * Pushes software to a camera over ADB: a full OTA ROM package, an app from an APK, a folder of
 * app files, or a microcontroller hex firmware image. Each public entry point first checks its
 * local file, then calls ADB.EstablishConnection. A false result makes it return quietly, and any
 * other connection exception becomes InvalidOperationException. The ROM path then runs its private
 * steps in a fixed order: storage format check, package push, certificate comparison, recovery
 * command caching and checksum, app removal, then reboot into recovery. The firmware methods
 * report success as a bool, judged from the text printed by an on-device Python script.
 */
using System;
using System.Linq;
using SymeBex.Extras.Communicators;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using SymeBex.Enums;
using SymeBex.Helpers;

namespace SymeBex.Extras.Updaters
{
    public static class RayfinUpdater
    {
        /// <summary>
        /// MD5 hex digest compared with the md5sum of /cache/recovery/command, which RecoveryPrep
        /// writes with two fixed echo lines. Editing either line changes the file's digest, so this
        /// constant must be changed to match the new text.
        /// </summary>
        private const string CorrectCommandChecksum = @"2bea08ed9932d195b28d307ea56306bc";

        /// <summary>
        /// Throws InvalidDataException before contacting the camera if the package file is absent.
        /// Returns without error when the connection check fails. Any later step failure propagates
        /// as an exception and stops the sequence at that step.
        /// </summary>
        public static void UpdateRayfinRom(string model, IPAddress address, Action formatRequiredWarning, FileInfo otaUpdatePackage)
        {

            if (!otaUpdatePackage.Exists)
            {
                Console.WriteLine("Update package missing -> " + otaUpdatePackage.FullName);
                throw new InvalidDataException("Update package can't be found at -> " + otaUpdatePackage.FullName);
            }

            try
            {
                // this will throw an exception if we can't connect
                // and will silently exit the method if we are offline, thats a failure for our purposes
                if (!ADB.EstablishConnection(address))
                {
                    Console.WriteLine("Could not connect, could be offline?");
                    throw new WebException($@"Can't connect to the {model} at the following address -> {address}");
                }
            }
            catch (Exception e)
            {
                // The WebException thrown just above lands here too, so an unreachable camera ends
                // the update with only a console message. Every other exception is replaced by
                // InvalidOperationException, which drops its original message.
                if (e is WebException)
                {
                    return;
                }

                Console.WriteLine("Could not connect to camera, is " + model + " Control Software installed?");
                throw new InvalidOperationException("Could not connect to camera, is " + model + " Control Software installed?");
            }

            // Formatting must come first, since formatting the external storage would erase a
            // package that had already been pushed to it.
            FormatCheck(ref address, formatRequiredWarning);
            OTATransfer(ref address, ref otaUpdatePackage);
            // Runs after the transfer because it reads the signing certificate out of the pushed
            // update.zip. A mismatch throws here, before any recovery command is written or any
            // app is removed.
            CertCheck(ref address);
            RecoveryPrep(ref address);
            // The installed priv-app folders are deleted only after the package is verified and
            // the recovery commands have passed their checksum.
            RemoveApps(address);

            Console.WriteLine(
                "\nThe camera is rebooting now and should begin updating itself when it turns back on.  This process typically takes around 3-5 minutes, if the process takes longer than 15 minutes please contact support@camera-maker.example for assistance.  Do not unplug or remove power during the update process as this can render the camera inoperable.");
            // Booting into recovery makes Android recovery read the cached command file, install
            // /sdcard/update.zip, then reboot.
            ADB.Shell(@"reboot recovery", address);
        }

        /// <summary>
        /// Updates an app on the Rayfin from an APK file.
        /// </summary>
        public static async Task UpdateRayfinApp(string model, IPAddress address, FileInfo apk, bool restart = true)
        {
            if (!apk.Exists)
            {
                Console.WriteLine("APK missing -> " + apk.FullName);
                throw new InvalidDataException("APK can't be found at -> " + apk.FullName);
            }

            var folder  = "Rayfin";
            var apkName = "SoldeNia.Rayfin.apk";

            try
            {
                // this will throw an exception if we can't connect
                // and will silently exit the method if we are offline, thats a failure for our purposes
                if (!ADB.EstablishConnection(address))
                {
                    Console.WriteLine("Could not connect, could be offline?");
                    throw new WebException($@"Can't connect to the {model} at the following address -> {address}");
                }
            }
            catch (Exception e)
            {
                if (e is WebException)
                    return;

                Console.WriteLine("Could not connect to camera, is " + model + " Control Software installed?");
                throw new InvalidOperationException("Could not connect to camera, is " + model + " Control Software installed?");
            }

            // The APK is a zip archive. It is unpacked into an ApkExtract folder beside the APK so
            // its native libraries can be pushed as loose files next to it.
            var extractFolder = new DirectoryInfo(Path.Combine(apk.DirectoryName, "ApkExtract"));
            Zip.UnzipFile(apk, extractFolder, true);
            
            // Only the arm64-v8a ABI folder is used. An APK without it is rejected before anything
            // on the camera is touched, and in that case the extract folder stays on disk.
            var libsFolder = new DirectoryInfo(Path.Combine(extractFolder.FullName, @"lib\arm64-v8a"));
            if (!Directory.Exists(libsFolder.FullName))
            {
                Console.WriteLine("Could not find libraries in APK");
                throw new InvalidOperationException("Could not find libraries folder in the APK");
            }

            // The installed apps are removed only once the connection and the APK have been checked,
            // just before the transfer.
            RemoveApps(address);

            Console.WriteLine("Transferring APK to the camera...");
            
            // The APK is always installed as Rayfin/SoldeNia.Rayfin.apk, whatever the source file
            // is called.
            var destination = @"/system/priv-app/" + folder + @"/" + apkName;
            // On the camera the ABI folder is named lib/arm64, not arm64-v8a.
            var libsDestination = @"/system/priv-app/" + folder + @"/lib/arm64";

            try
            {
                ADB.SecurePush(apk, destination, address);
                ADB.SecurePush(libsFolder, libsDestination, address, 0, true);
            }
            catch (Exception e)
            {
                Console.WriteLine("File transfer failed -> " + e.Message);
                throw e;
            }

            if (restart)
            {
                Console.WriteLine("The update has been installed.  The camera is restarting.");
                ADB.Reboot(address);
                // Waits 5 s after the reboot call before the task completes, so an awaiting caller
                // does not resume immediately.
                await Task.Delay(5000);
            }

            // Cleanup runs only after a successful transfer; an exception from either push skips
            // it.
            Directory.Delete(extractFolder.FullName, true);
        }

        /// <summary>
        /// Updates an app on the Rayfin from a directory (and its sub-structure).
        /// </summary>
        public static void UpdateRayfinDir(string model, IPAddress address, DirectoryInfo dir, bool restart = true)
        {
            if (!dir.Exists)
            {
                Console.WriteLine("Directory does not exist -> " + dir.FullName);
                throw new InvalidDataException("Directory does not exist -> " + dir.FullName);
            }

            try
            {
                // this will throw an exception if we can't connect
                // and will silently exit the method if we are offline, thats a failure for our purposes
                if (!ADB.EstablishConnection(address))
                {
                    Console.WriteLine("Could not connect, could be offline?");
                    throw new WebException($@"Can't connect to the {model} at the following address -> {address}");
                }
            }
            catch (Exception e)
            {
                if (e is WebException)
                    return;

                Console.WriteLine("Could not connect to camera, is " + model + " Control Software installed?");
                throw new InvalidOperationException("Could not connect to camera, is " + model + " Control Software installed?");
            }

            Console.WriteLine("Transferring files to the camera...");

            // The local folder's own name becomes the priv-app folder name; for example, a local
            // folder named Rayfin goes to /system/priv-app/Rayfin. Unlike UpdateRayfinApp, this
            // method removes no existing app folders first.
            var destination = @"/system/priv-app/" + dir.Name;

            try
            {
                ADB.SecurePush(dir, destination, address, 0, true);
            }
            catch (Exception e)
            {
                Console.WriteLine("File transfer failed -> " + e.Message);
                throw e;
            }

            if (restart)
            {
                // Reboots without the delay used by UpdateRayfinApp. With restart set to false,
                // the camera is left running after the push.
                ADB.Reboot(address);
                Console.WriteLine("The update has been installed.  The camera is restarting.");
            }

        }

        /// <summary>
        /// Updates the firmware on the Teensy by uploading a embedded hex file.
        /// </summary>
        public static bool UpdateRayfinFirmware(string model, IPAddress address, FileInfo firmware)
        {
            // Returns false for an unreachable camera, or when the script reports that the
            // microcontroller is not in bootloader mode, and true otherwise. A missing file or a
            // failed push throws.
            if (!firmware.Exists)
            {
                Console.WriteLine("Firmware missing -> " + firmware.FullName);
                throw new InvalidDataException("Firmware can't be found at -> " + firmware.FullName);
            }

            try
            {
                // this will throw an exception if we can't connect
                // and will silently exit the method if we are offline, thats a failure for our purposes
                if (!ADB.EstablishConnection(address))
                {
                    Console.WriteLine("Could not connect, could be offline?");
                    throw new WebException($@"Can't connect to the {model} at the following address -> {address}");
                }
            }
            catch (Exception e)
            {
                if (e is WebException)
                    return false;

                Console.WriteLine("Could not connect to camera, is " + model + " Control Software installed?");
                throw new InvalidOperationException("Could not connect to camera, is " + model + " Control Software installed?");
            }

            Console.WriteLine("Transferring firmware to the camera...");
            // The hex file goes to a temporary data folder, and its path is the only argument
            // given to the update script.
            var destination = @"/data/local/tmp/firmware.hex";

            try
            {
                ADB.SecurePush(firmware, destination, address, 0, true);
            }
            catch (Exception e)
            {
                Console.WriteLine("File transfer failed -> " + e.Message);
                throw e;
            }

            // The trailing & starts the script in the background of the device shell. The check
            // below works only on whatever output ADB.Shell returns for that command.
            var response = ADB.Shell(@"python3 /system/privatra/python/update_firmware.py " + destination + @" &", address);

            // Only this one error string counts as failure; any other output, including none,
            // counts as success.
            if (response.Any(r => r.Contains("could not detect teensy in bootloader mode")))
            {
                Console.WriteLine("Teensy failed to start in bootloader mode. Update aborted.");
                return false;
            }

            Console.WriteLine(
                @"Your camera is updating its firmware now and " +
                @"will reboot when finished.  The entire process should take less than a couple of "+
                @"minutes, if it takes longer than 5 minutes feel free to contact support@camera-maker.example " +
                @"for assistance."
            );
            return true;
        }

        /// <summary>
        /// Ships its own update script instead of using one already on the camera. It also checks
        /// the script's output for an expected success line rather than only for the bootloader
        /// error. Returns false for an unreachable camera, a bootloader error or unexpected output.
        /// </summary>
        public static bool UpdateRayfinFirmwareInternal(string model, IPAddress address, FileInfo firmware)
        {
            if (!firmware.Exists)
            {
                Console.WriteLine("Firmware missing -> " + firmware.FullName);
                throw new InvalidDataException("Firmware can't be found at -> " + firmware.FullName);
            }

            // Check connection
            try
            {
                // this will throw an exception if we can't connect
                // and will silently exit the method if we are offline, thats a failure for our purposes
                if (!ADB.EstablishConnection(address))
                {
                    Console.WriteLine("Could not connect, could be offline?");
                    throw new WebException($@"Can't connect to the {model} at the following address -> {address}");
                }
            }
            catch (Exception e)
            {
                if (e is WebException)
                    return false;

                Console.WriteLine("Could not connect to camera, is " + model + " Control Software installed?");
                throw new InvalidOperationException("Could not connect to camera, is " + model + " Control Software installed?");
            }

            // Copy update_firmware_internal.py.
            var execDir = AppDomain.CurrentDomain.BaseDirectory ?? "";
            var updateFirmwareScript = execDir + @"\update_firmware_internal.py";
            var updateFirmwareDestination = @"/system/privatra/python/update_firmware_internal.py";
            // The script must sit in the application's base directory. Without it an
            // ApplicationException is thrown after connecting, but before anything is written to
            // the camera.
            if (!File.Exists(updateFirmwareScript))
                throw new ApplicationException("Firmware update script not found");
            ADB.SecurePush(new FileInfo(updateFirmwareScript), updateFirmwareDestination, address);

            // The script doesn't have exec permission.
            ADB.Shell(@"chmod 777 " + updateFirmwareDestination, address);

            // Copy firmware.
            var firmwareDestination = @"/system/privatra/files/firmware.hex";
            try
            {
                ADB.SecurePush(firmware, firmwareDestination, address, 0, true);
            }
            catch (Exception e)
            {
                Console.WriteLine(@"File transfer failed -> " + e.Message);
                throw;
            }

            // Execute update_firmware_internal.py.
            var response = ADB.Shell(@"python3 " + updateFirmwareDestination + @" &", address);

            if (response.Any(r => r.Contains("could not detect teensy in bootloader mode")))
            {
                Console.WriteLine("Teensy failed to enter bootloader mode. Update aborted.");
                return false;
            }

            // Success needs at least one output line containing "Updating firmware to
            // /system/privatra/files/firmware.hex". An empty response also fails this test, and
            // the whole output is printed for diagnosis.
            if (response.All(r => !r.Contains($@"Updating firmware to {firmwareDestination}")))
            {
                Console.WriteLine(@"UNEXPECTED OUTPUT DURING FIRMWARE UPDATE");
                Console.WriteLine(@"------");
                Console.WriteLine(string.Join("\n", response));
                Console.WriteLine(@"------");
                Console.WriteLine(@"FIRMWARE UPDATE FAILED");
                return false;
            }

            Console.WriteLine(@"Your camera is updating its firmware now.");
            // Blocks the calling thread for 15 s before reporting success.
            System.Threading.Thread.Sleep(15000);
            return true;
        }

        /// <summary>
        /// Deletes three app folders under /system/priv-app. The ROM update calls it just before
        /// recovery, and the APK update calls it just before pushing the new Rayfin folder, so the
        /// APK update also removes the other two apps.
        /// </summary>
        private static void RemoveApps(IPAddress address)
        {
            Communicators.ADB.Shell(@"rm -r /system/priv-app/Rayfin", address, 2000);
            Communicators.ADB.Shell(@"rm -r /system/priv-app/Rayfin.Micro", address, 2000);
            Communicators.ADB.Shell(@"rm -r /system/priv-app/Viperfish", address, 2000);
        }

        private static void CertCheck(ref IPAddress address)
        {
            Console.WriteLine("Checking update signature...");
            // The certificate zip is copied to a scratch folder and made readable and writable by
            // all users before busybox unzip reads the key from it.
            ADB.Shell(@"mkdir -p /data/local/tmp/certs", address);
            ADB.Shell(@"cp /system/etc/security/otacerts.zip /data/local/tmp/certs/certs.zip", address);
            ADB.Shell(@"chmod 666 /data/local/tmp/certs/certs.zip", address);

            // unzip -p writes the archive member to standard output, so camCert holds the contents
            // of testkey.x509.pem as returned by ShellRaw.
            var camCert = ADB.ShellRaw(address, @"/system/privatra/bin/busybox unzip -p /data/local/tmp/certs/certs.zip testkey.x509.pem");
            // The scratch folder is removed before the comparison, so it is gone whether or not
            // verification passes.
            ADB.Shell(@"rm -r /data/local/tmp/certs", address);
            // $(ls /mnt/media_rw) expands to the names in that folder. With exactly one mounted
            // volume, this gives the path of the update.zip pushed by OTATransfer.
            var OTACert = ADB.ShellRaw(address, @"/system/privatra/bin/busybox unzip -p /mnt/media_rw/$(ls /mnt/media_rw)/update.zip META-INF/com/android/otacert");

            // SequenceEqual compares element by element, so the two outputs must match exactly.
            if (camCert.SequenceEqual(OTACert))
                Console.WriteLine("Certificate validated");
            else
            {
                Console.WriteLine("Update package failed signature verification.");
                throw new InvalidDataException("Could not install, the update package is corrupt");
            }

        }

        private static void OTATransfer(ref IPAddress address, ref FileInfo otaUpdatePackage)
        {
            Console.WriteLine("Transferring update to the camera...\n");
            try
            {
                // default(RayfinExternalStorageType) passes the enum's zero value to
                // GetMountPoint. CertCheck later reads update.zip from under /mnt/media_rw, and
                // the recovery command names /sdcard/update.zip, so the mount point returned here
                // must be reachable by both paths.
                var destination = ADB.GetMountPoint(address, default(RayfinExternalStorageType)) + @"/update.zip";
                ADB.SecurePush(otaUpdatePackage, destination, address, 0, true);
            }
            catch (Exception e)
            {
                Console.WriteLine("File transfer failed -> " + e.Message);
                throw e;
            }
        }

        private static void FormatCheck(ref IPAddress address, Action formatRequiredWarning)
            {
                Console.WriteLine("Checking storage");

                // Any storage type other than Ext4 triggers a format. The caller's warning runs
                // first and can stop the update by throwing, since its exception is rethrown
                // before formatting starts.
                if (ADB.GetStorageType(address) != RayfinExternalStorageType.Ext4)
                {
                    // Inject a notification to user stating that the device will be formatted
                    try
                    {
                        formatRequiredWarning();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Could not continue -> " + e.Message);
                        throw e;
                    }

                    // format drive
                    try
                    {
                        Console.WriteLine("Formatting media, this can take up to 3 minutes to complete.");
                        ADB.FormatMedia(address, RayfinExternalStorageType.Ext4);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Formating failed ->  " + e.Message);
                        throw e;
                    }
                }

                else
                    Console.WriteLine("Correct filesystem type detected, no format is required.");
        }
        
        private static void RecoveryPrep(ref IPAddress address)
        {
            // Write commands
            Console.WriteLine("Caching update commands");
            // The first echo uses > to truncate any older command file and the second uses >> to
            // append. The file therefore holds exactly these two lines in this order, which the
            // checksum depends on.
            ADB.Shell(@"echo '--update_package=/sdcard/update.zip' > /cache/recovery/command", address);
            ADB.Shell(@"echo 'reboot' >> /cache/recovery/command", address); 

            // Verify commands, throws exception if command checksum is incorrect
            try
            {
                // md5sum prints the digest, a space and the file name, so the first
                // space-separated token of the first line is the digest. An empty response makes
                // FirstOrDefault return null and Split throw, and the catch below reports and
                // rethrows that exception.
                var commandSum = ADB.Shell(@"md5sum /cache/recovery/command", address)
                    .FirstOrDefault()
                    .Split(new char[] {' '})
                    .First();

                // Equals is case-sensitive, so the digest must be in the same lowercase hex form
                // as the constant.
                if (!commandSum.Equals(CorrectCommandChecksum))
                {
                    Console.WriteLine("Command cache has incorrect checksum.");
                    throw new InvalidDataException("Command cache has incorrect checksum.");
                }
                else
                    Console.WriteLine("Commands sent successfully");
            }
            catch (Exception e)
            {
                Console.WriteLine("Update commands failed -> " + e.Message);
                throw e;
            }
        }
    }
}

/*
 * Runs each RayfinUpdater operation against the camera process that the shared Camera fixture
 * starts, then checks the camera's folder: files it received, the last line of its reboot log, and
 * hw/ state such as the card type and the teensy folder. Inputs are built under host/ in the same
 * folder by Zip and Hex. All tests in the "Camera" collection share one fixture and one folder, so
 * anything a test leaves there, such as a reformatted card or extra files under /system/priv-app,
 * is still present for the tests that run after it.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading.Tasks;
using SymeBex.Extras.Updaters;
using Xunit;

namespace SymeBex.Tests
{
    /// <summary>
    /// xUnit hands every class in this collection, TCPClientVMTests included, the same Camera
    /// instance and does not run their tests in parallel with each other.
    /// </summary>
    [Collection("Camera")]
    public class RayfinUpdaterTests
    {
        /// <summary>
        /// The ROM tests expect the package at this card path in the camera folder, while the
        /// recovery command they expect names /sdcard/update.zip.
        /// </summary>
        private const string Card = "/mnt/media_rw/0123-4567";
        private readonly Camera camera;

        /// <summary>
        /// xUnit supplies the collection's shared Camera through this constructor.
        /// </summary>
        public RayfinUpdaterTests(Camera camera) => this.camera = camera;

        /// <summary>
        /// Writes a zip of the test's own into the camera folder's host/.
        /// </summary>
        private FileInfo Zip(string name, string entry, byte[] content)
        {
            // ZipArchiveMode.Create opens the file as a new file and fails if it already exists,
            // so every test passes a name no other test uses.
            var path = camera.Path("host/" + name);
            // The entry stream is disposed before the archive, so its bytes are written before the
            // archive writes its directory on disposal.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var stream = zip.CreateEntry(entry).Open())
                stream.Write(content, 0, content.Length);
            return new FileInfo(path);
        }

        /// <summary>
        /// Reads the key certificate the camera already holds so a package can carry a matching
        /// otacert; any other content is refused, as the refusal test shows with a single byte.
        /// </summary>
        private byte[] CameraCert()
        {
            using (var certs = ZipFile.OpenRead(camera.Path("/system/etc/security/otacerts.zip")))
            using (var cert = new MemoryStream())
            {
                // A missing entry makes GetEntry return null and this line throw.
                certs.GetEntry("testkey.x509.pem").Open().CopyTo(cert);
                return cert.ToArray();
            }
        }

        private FileInfo Hex()
        {
            // WriteAllText overwrites, so unlike Zip this can be called by several tests on the
            // same shared path.
            File.WriteAllText(camera.Path("host/firmware.hex"), ":00000001FF\n");
            return new FileInfo(camera.Path("host/firmware.hex"));
        }

        [Fact]
        public void UpdateRayfinDir_PushesTheFolderAndReboots()
        {
            Directory.CreateDirectory(camera.Path("host/Viewer/assets"));
            File.WriteAllText(camera.Path("host/Viewer/assets/a.txt"), "a");

            // The destination is named after the pushed folder, so host/Viewer ends up as
            // /system/priv-app/Viewer.
            RayfinUpdater.UpdateRayfinDir("Rayfin", Camera.Address, new DirectoryInfo(camera.Path("host/Viewer")));

            Assert.Equal("a", File.ReadAllText(camera.Path("/system/priv-app/Viewer/assets/a.txt")));
            // A plain reboot is expected here, as opposed to the "reboot recovery" of the ROM
            // update.
            Assert.Equal("reboot", camera.LastReboot);
        }

        [Fact]
        public async Task UpdateRayfinApp_InstallsTheApkWithItsLibraries()
        {
            // Rayfin.Micro and old.apk exist only so the asserts can show that the install removes
            // them.
            Directory.CreateDirectory(camera.Path("/system/priv-app/Rayfin.Micro"));
            Directory.CreateDirectory(camera.Path("/system/priv-app/Rayfin"));
            File.WriteAllText(camera.Path("/system/priv-app/Rayfin/old.apk"), "old");
            // The library sits under arm64-v8a in the apk but is expected under lib/arm64 on the
            // camera, so the ABI folder name is mapped during install.
            var apk = Zip("app.apk", "lib/arm64-v8a/libcam.so", new byte[] { 1, 2 });

            await RayfinUpdater.UpdateRayfinApp("Rayfin", Camera.Address, apk);

            Assert.Equal(File.ReadAllBytes(apk.FullName), File.ReadAllBytes(camera.Path("/system/priv-app/Rayfin/SoldeNia.Rayfin.apk")));
            Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(camera.Path("/system/priv-app/Rayfin/lib/arm64/libcam.so")));
            Assert.False(File.Exists(camera.Path("/system/priv-app/Rayfin/old.apk")));
            Assert.False(Directory.Exists(camera.Path("/system/priv-app/Rayfin.Micro")));
            Assert.Equal("reboot", camera.LastReboot);
        }

        [Fact]
        public async Task UpdateRayfinApp_GivesItsCallerTheRejectionOfAnApkWithoutLibraries()
        {
            // kept.apk staying in place shows that the apk is rejected before the app folder is
            // cleared.
            Directory.CreateDirectory(camera.Path("/system/priv-app/Rayfin"));
            File.WriteAllText(camera.Path("/system/priv-app/Rayfin/kept.apk"), "kept");
            var apk = Zip("nolibs.apk", "classes.dex", new byte[] { 1 });

            await Assert.ThrowsAsync<System.InvalidOperationException>(() => RayfinUpdater.UpdateRayfinApp("Rayfin", Camera.Address, apk));
            Assert.True(File.Exists(camera.Path("/system/priv-app/Rayfin/kept.apk")));
        }

        [Fact]
        public void UpdateRayfinRom_PutsThePackageOnTheCardAndRebootsIntoRecovery()
        {
            // The callback is the warning hook, and it is expected to fire only when the card must
            // be formatted.
            var warned = false;
            var package = Zip("rom.zip", "META-INF/com/android/otacert", CameraCert());

            RayfinUpdater.UpdateRayfinRom("Rayfin", Camera.Address, () => warned = true, package);

            Assert.False(warned);
            Assert.Equal(File.ReadAllBytes(package.FullName), File.ReadAllBytes(camera.Path(Card + "/update.zip")));
            // The recovery command is expected to end with a newline after each line.
            Assert.Equal("--update_package=/sdcard/update.zip\nreboot\n", File.ReadAllText(camera.Path("/cache/recovery/command")));
            Assert.Equal("reboot recovery", camera.LastReboot);
        }

        [Fact]
        public void UpdateRayfinRom_FormatsAFatCardAfterTheWarning()
        {
            // Marking the card as vfat is what triggers the warning and the format, which also
            // erases photo.jpg; afterwards hw/card stays ext4 for later tests.
            File.WriteAllText(camera.Path("hw/card"), "vfat\n");
            File.WriteAllText(camera.Path(Card + "/photo.jpg"), "photo");
            var warned = false;

            RayfinUpdater.UpdateRayfinRom("Rayfin", Camera.Address, () => warned = true, Zip("fat.zip", "META-INF/com/android/otacert", CameraCert()));

            Assert.True(warned);
            Assert.Equal("ext4", File.ReadAllText(camera.Path("hw/card")).Trim());
            Assert.False(File.Exists(camera.Path(Card + "/photo.jpg")));
            Assert.True(File.Exists(camera.Path(Card + "/update.zip")));
        }

        [Fact]
        public void UpdateRayfinRom_RefusesAPackageSignedWithAnotherKey()
        {
            var package = Zip("other.zip", "META-INF/com/android/otacert", new byte[] { 42 });

            Assert.Throws<InvalidDataException>(() => RayfinUpdater.UpdateRayfinRom("Rayfin", Camera.Address, () => { }, package));
        }

        [Fact]
        public void UpdateRayfinFirmware_FlashesTheTeensy()
        {
            var hex = Hex();

            Assert.True(RayfinUpdater.UpdateRayfinFirmware("Rayfin", Camera.Address, hex));
            Assert.Equal(File.ReadAllText(hex.FullName), File.ReadAllText(camera.Path("hw/teensy/firmware.hex")));
        }

        [Fact]
        public void UpdateRayfinFirmwareInternal_FlashesTheTeensyWithTheShippedScript()
        {
            // The file left by the previous flash is deleted so that its presence afterwards can
            // only come from this call.
            File.Delete(camera.Path("hw/teensy/firmware.hex"));

            Assert.True(RayfinUpdater.UpdateRayfinFirmwareInternal("Rayfin", Camera.Address, Hex()));
            Assert.True(File.Exists(camera.Path("hw/teensy/firmware.hex")));
            // This variant also leaves the hex in the camera's own files folder, which the public
            // variant is not checked for.
            Assert.True(File.Exists(camera.Path("/system/privatra/files/firmware.hex")));
        }

        [Fact]
        public void FirmwareUpdates_FailWithoutATeensyOrACamera()
        {
            var hex = Hex();
            // Without hw/teensy both variants report failure by returning false instead of
            // throwing; finally recreates the folder so later tests sharing the fixture can flash
            // again.
            Directory.Delete(camera.Path("hw/teensy"), true);
            try
            {
                Assert.False(RayfinUpdater.UpdateRayfinFirmware("Rayfin", Camera.Address, hex));
                Assert.False(RayfinUpdater.UpdateRayfinFirmwareInternal("Rayfin", Camera.Address, hex));
            }
            finally
            {
                Directory.CreateDirectory(camera.Path("hw/teensy"));
            }
            // An address where the test expects no camera also gives false rather than an
            // exception.
            Assert.False(RayfinUpdater.UpdateRayfinFirmware("Rayfin", IPAddress.Parse("127.0.0.2"), hex));
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace SymeBex.Tests
{
    /// <summary>
    /// Starts the stand-in camera of stubs/camera on a temporary folder, and stops it.
    /// </summary>
    public sealed class Camera : IDisposable
    {
        public static readonly IPAddress Address = IPAddress.Loopback;

        private readonly Process process;

        public Camera()
        {
            process = Process.Start(new ProcessStartInfo("python3", $"camera.py \"{Folder}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
            if (process.StandardOutput.ReadLine() != "camera ready")
                throw new InvalidOperationException("The stand-in camera did not start");
            Directory.CreateDirectory(Path("host"));
        }

        public string Folder { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());

        /// <summary>
        /// Where a path of the camera, or of hw/ or host/ (the test's own files), lies in the folder.
        /// </summary>
        public string Path(string path) => System.IO.Path.Combine(Folder, path.TrimStart('/'));

        public string LastReboot => File.ReadAllLines(Path("hw/reboots")).Last();

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }

    [CollectionDefinition("Camera")]
    public class CameraCollection : ICollectionFixture<Camera>
    {
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using SymeBex.Enums;

namespace SymeBex.Extras.Communicators
{
    /// <summary>
    /// Runs the adb program against a camera's adbd at &lt;address&gt;:5555.
    /// </summary>
    public static class ADB
    {
        private const int Port = 5555;

        /// <summary>
        /// Milliseconds that a command may take; formatting a card can take 3 minutes.
        /// </summary>
        private const int DefaultTimeout = 300000;

        /// <summary>
        /// How often a push is tried before it counts as failed.
        /// </summary>
        private const int PushAttempts = 3;

        /// <summary>
        /// Connects adb to the camera anew, since a connection made before the camera last rebooted
        /// stays offline for a while.
        /// </summary>
        /// <returns>True if connected, false if the camera doesn't answer.</returns>
        /// <exception cref="System.ComponentModel.Win32Exception">Is thrown if adb can't be run.</exception>
        public static bool EstablishConnection(IPAddress address)
        {
            Run($"disconnect {address}:{Port}", DefaultTimeout, out _);
            return Run($"connect {address}:{Port}", DefaultTimeout, out _).Any(l => l.Contains("connected to"));
        }

        /// <summary>
        /// Runs a shell command on the camera.
        /// </summary>
        /// <param name="timeout">Milliseconds after which the command is stopped.</param>
        /// <returns>The lines of the command's output.</returns>
        public static List<string> Shell(string command, IPAddress address, int timeout = DefaultTimeout)
        {
            return Run($"{Device(address)} shell \"{command}\"", timeout, out _);
        }

        /// <summary>
        /// Runs a command on the camera and gives back its output unchanged.
        /// </summary>
        public static byte[] ShellRaw(IPAddress address, string command)
        {
            using (var process = Start($"{Device(address)} exec-out \"{command}\""))
            using (var output = new MemoryStream())
            {
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
                return output.ToArray();
            }
        }

        /// <summary>
        /// Pushes a file, or a folder with all that it holds, to the camera; a file counts as pushed
        /// only when its md5sum on the camera matches.
        /// </summary>
        /// <param name="attempt">Number of the attempt; a failed push is tried again.</param>
        /// <param name="replace">True to remove what stands at the destination first, since a folder
        /// pushed onto an existing one lands inside it.</param>
        /// <exception cref="IOException">Is thrown when the last attempt fails.</exception>
        public static void SecurePush(FileSystemInfo source, string destination, IPAddress address, int attempt = 0, bool replace = false)
        {
            if (replace)
                Shell($"rm -rf {destination}", address);

            Run($"{Device(address)} push \"{source.FullName}\" \"{destination}\"", DefaultTimeout, out int exitCode);

            if (exitCode == 0 && (!(source is FileInfo file) || Md5(file) == Shell($"md5sum {destination}", address).FirstOrDefault()?.Split(' ').First()))
                return;

            if (attempt + 1 >= PushAttempts)
                throw new IOException($"Could not push {source.FullName} to {destination}");

            SecurePush(source, destination, address, attempt + 1, replace);
        }

        /// <summary>
        /// Reboots the camera.
        /// </summary>
        public static void Reboot(IPAddress address)
        {
            Run($"{Device(address)} reboot", DefaultTimeout, out _);
        }

        /// <summary>
        /// Gets the file system of the camera's SD card.
        /// </summary>
        public static RayfinExternalStorageType GetStorageType(IPAddress address)
        {
            return (RayfinExternalStorageType)Enum.Parse(typeof(RayfinExternalStorageType), CardMount(address)[4], true);
        }

        /// <summary>
        /// Gets the folder where the camera's SD card is mounted, if it has the given file system.
        /// </summary>
        /// <exception cref="IOException">Is thrown if no card of that type is mounted.</exception>
        public static string GetMountPoint(IPAddress address, RayfinExternalStorageType type)
        {
            var mount = CardMount(address);
            if (mount == null || mount[4] != type.ToString().ToLower())
                throw new IOException($"No {type} card is mounted");

            return mount[2];
        }

        /// <summary>
        /// Formats the camera's SD card, erasing it.
        /// </summary>
        /// <exception cref="IOException">Is thrown if the card doesn't have the file system afterwards.</exception>
        public static void FormatMedia(IPAddress address, RayfinExternalStorageType type)
        {
            Shell($"mkfs -t {type.ToString().ToLower()} {CardMount(address)[0]}", address);

            if (GetStorageType(address) != type)
                throw new IOException($"The card could not be formatted as {type}");
        }

        /// <summary>
        /// Gets the fields of the SD card's line in the camera's mount output, e.g.
        /// "/dev/block/vold/public:179,65 on /mnt/media_rw/0123-4567 type vfat (rw)".
        /// </summary>
        private static string[] CardMount(IPAddress address)
        {
            return Shell("mount", address)
                .Select(l => l.Split(' '))
                .FirstOrDefault(f => f.Length > 4 && f[2].StartsWith("/mnt/media_rw/"));
        }

        private static string Device(IPAddress address) => $"-s {address}:{Port}";

        private static string Md5(FileInfo file)
        {
            using (var md5 = MD5.Create())
            using (var stream = file.OpenRead())
                return string.Concat(md5.ComputeHash(stream).Select(b => b.ToString("x2")));
        }

        private static List<string> Run(string arguments, int timeout, out int exitCode)
        {
            var lines = new List<string>();
            using (var process = Start(arguments))
            {
                process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
                process.BeginOutputReadLine();

                if (!process.WaitForExit(timeout))
                    process.Kill();
                process.WaitForExit();
                exitCode = process.ExitCode;
            }
            return lines;
        }

        private static Process Start(string arguments)
        {
            var process = Process.Start(new ProcessStartInfo("adb", arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            process.StandardInput.Close();
            return process;
        }
    }
}

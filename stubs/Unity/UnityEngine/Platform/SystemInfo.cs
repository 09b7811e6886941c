// Stand-in for Unity's UnityEngine.SystemInfo (engine not rebuilt): describes this desktop machine; the
// unique device id is made once per data folder (Application.persistentDataPath) and kept in a file there.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum DeviceType { Unknown, Handheld, Console, Desktop }

    public enum OperatingSystemFamily { Other, MacOSX, Windows, Linux }

    public static class SystemInfo
    {
        private static readonly object Gate = new object();
        private static string idFolder, id;

        public static string deviceModel => "Desktop stand-in";
        public static DeviceType deviceType => DeviceType.Desktop;
        public static string operatingSystem => RuntimeInformation.OSDescription;

        public static OperatingSystemFamily operatingSystemFamily =>
            OperatingSystem.IsWindows() ? OperatingSystemFamily.Windows :
            OperatingSystem.IsMacOS() ? OperatingSystemFamily.MacOSX :
            OperatingSystem.IsLinux() ? OperatingSystemFamily.Linux : OperatingSystemFamily.Other;

        public static string deviceUniqueIdentifier
        {
            get
            {
                lock (Gate)
                {
                    string folder = Application.persistentDataPath;
                    if (id != null && idFolder == folder) return id;
                    string file = Path.Combine(folder, "device-id.txt");
                    string value = File.Exists(file) ? File.ReadAllText(file).Trim() : "";
                    if (value.Length == 0)
                    {
                        // Unlike Unity on desktop, which derives the id from the hardware, a
                        // random id is made when the file is missing or blank, so each data folder
                        // has its own.
                        value = Guid.NewGuid().ToString("N");
                        Directory.CreateDirectory(folder);
                        File.WriteAllText(file, value);
                    }
                    idFolder = folder;
                    id = value;
                    return id;
                }
            }
        }
    }
}

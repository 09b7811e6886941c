// Stand-in for Unity's UnityEngine.Application (engine not rebuilt): reports a desktop standalone player
// (Linux), keeps its data in a folder a start program or test may set, and records the URLs it is asked to open.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
        WebGLPlayer = 17,
    }

    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaLocalAreaNetwork,
    }

    public static class Application
    {
        private static string dataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorlaVo");

        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static string version => "1.0.0";
        public static string identifier => "com.lorlavo.game";
        public static string unityVersion => "6000.0.0f1";
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;

        /// <summary>Folder for saved data (PlayerPrefs, device id). Settable by a start program or test;
        /// defaults to LorlaVo under the user's local application data.</summary>
        public static string persistentDataPath
        {
            get => dataPath;
            set => dataPath = string.IsNullOrEmpty(value) ? dataPath : Path.GetFullPath(value);
        }

        /// <summary>The last URL the game asked to open (null if none).</summary>
        public static string LastOpenedURL { get; private set; }

        public static void OpenURL(string url)
        {
            LastOpenedURL = url;
            Debug.Log("[Application] OpenURL: " + url);
            // The browser opens in front of the game, which goes to the background until the player comes back.
            EngineLoop.Post(() => EngineLoop.SetPaused(true));
        }

        public static void Quit() => EngineLoop.Quit();
    }
}

/*
 * Writes timestamped log lines to a file and lets clients route their messages to the server's
 * copy of it. Clients call SendLogsToSS, which sends the text over the "UL ServerRewards Log"
 * routed RPC. The Harmony postfix on ZNetScene.Awake registers the handler for that RPC, which
 * passes the text to Log. If no RPC instance exists or sending throws, the message is logged
 * locally instead.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.IO;

namespace WeltaFen
{
    public static class LogsModule
    {
        /// <summary>
        /// Path is cached here, filled from EvtavelPaths.LogPath the first time EnsureLogPath sees
        /// it blank.
        /// </summary>
        static string logFile;

        public static void Init()
        {
            EnsureLogPath();
        }

        // Вызов со стороны клиента
        public static void SendLogsToSS(string message)
        {
            try
            {
                if (ZRoutedRpc.instance != null)
                {
                    // A null message is sent as an empty string; the return skips the local
                    // fallback.
                    ZRoutedRpc.instance.InvokeRoutedRPC(ValheimCompat.GetServerPeerID(), "UL ServerRewards Log", message ?? "");
                    return;
                }
            }
            catch { }

            // Fallback — на случай, если RPC по какой-то причине нельзя отправить
            Log(message);
        }

        // Основной лог на сервере
        public static void Log(string message)
        {
            try
            {
                // If the path has no directory part or creation fails, the message is dropped
                // silently.
                if (!EnsureLogPath()) return;

                // Escaping keeps every entry on one line: a message "a", newline, "b" is written
                // as a\nb.
                message = $"[{DateTime.Now}] {EscapeLineBreaks(message)}";
                File.AppendAllText(logFile, message + Environment.NewLine);
            }
            catch { }
        }

        private static string EscapeLineBreaks(string message)
        {
            if (string.IsNullOrEmpty(message)) return message;
            return message
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\u2028", "\\u2028")
                .Replace("\u2029", "\\u2029");
        }

        static bool EnsureLogPath()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(logFile))
                {
                    // Целевой файл логов ServerRewards
                    logFile = EvtavelPaths.LogPath;
                }

                var dir = Path.GetDirectoryName(logFile);
                if (string.IsNullOrWhiteSpace(dir))
                    return false;

                Directory.CreateDirectory(dir);

                // Creating the file up front lets the method report success before any entry is
                // appended; Dispose releases the handle.
                if (!File.Exists(logFile))
                    File.Create(logFile).Dispose();

                return true;
            }
            catch
            {
                return false;
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake_Patch
        {
            static void Postfix(ZNetScene __instance)
            {
                // The sender argument is ignored, so entries do not record which peer sent them.
                ZRoutedRpc.instance.Register<string>("UL ServerRewards Log", (_, msg) =>
                {
                    LogsModule.Log(msg);
                });
            }
        }
    }
}

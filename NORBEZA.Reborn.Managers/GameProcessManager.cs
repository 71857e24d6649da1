using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NORBEZA.Reborn.Managers
{
    /// <summary>
    /// Keeps the game's own config, game_config.ini in the program folder, in step with the
    /// installed version (Version=) and language (Language=).
    /// </summary>
    internal static class GameProcessManager
    {
        private const string GameConfigFileName = "game_config.ini";
        private static readonly object _configLock = new object();

        /// <summary>
        /// A null language leaves the recorded language as it is; other keys are kept.
        /// </summary>
        public static void UpdateConfigVersionStatic(string version, string language)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GameConfigFileName);
            lock (_configLock)
            {
                var values = new Dictionary<string, string>();
                if (File.Exists(path))
                {
                    foreach (string line in File.ReadAllLines(path).Where(l => l.IndexOf('=') > 0))
                    {
                        values[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
                    }
                }

                values["Version"] = version;
                if (language != null)
                {
                    values["Language"] = language;
                }

                File.WriteAllLines(path, values.Select(kv => kv.Key + "=" + kv.Value));
            }
        }
    }
}

using Microsoft.Win32;

namespace WinNewRRS
{
    internal static class Tools
    {
        private const string ProgramKey = @"Software\WinNewRRS";

        /// <summary>
        /// Reads the named value under the program's own registry key and the path, or gives the
        /// default when there is none.
        /// </summary>
        public static string getValueFromReg(string path, string name, string defaultValue)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path == "" ? ProgramKey : ProgramKey + @"\" + path))
                return key?.GetValue(name)?.ToString() ?? defaultValue;
        }
    }
}

using System;
using System.Configuration;
using System.IO;

namespace Bravilio.ixreRio.Service.ABE
{
    /// <summary>
    /// Folders and registry keys of the ABE installation, read from the program's settings
    /// (appSettings of ServiceAdapter.exe.config); each has a default under the user's home.
    /// </summary>
    public static class ABEEnvironment
    {
        /// <summary>
        /// A setting of the program, %VARIABLES% expanded; fallback when it is missing or empty.
        /// </summary>
        public static string Setting(string name, string fallback)
        {
            string value = ConfigurationManager.AppSettings[name];
            return string.IsNullOrEmpty(value) ? fallback : Environment.ExpandEnvironmentVariables(value);
        }

        private static string HomeFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "ABE");
        }

        /// <summary>
        /// Where the installation's tools (DataSheetCompilerTool.exe, ExportToExcel.exe) are.
        /// </summary>
        public static string GetUserServicesBinFolder()
        {
            return Setting("UserServicesBinFolder", AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>
        /// The Basic Engineering folder that holds WorkspaceLibraries (templates, downloads and
        /// additional files), optionally a sub folder of it.
        /// </summary>
        public static string GetBasicEngineeringFolder(string subFolder)
        {
            string folder = Setting("BasicEngineeringFolder", Path.Combine(HomeFolder(), "BasicEngineering"));
            return string.IsNullOrEmpty(subFolder) ? folder : Path.Combine(folder, subFolder);
        }

        /// <summary>
        /// Registry key (under HKEY_CURRENT_USER) below which each user's datasheet options are
        /// kept; the user name is appended to it.
        /// </summary>
        public static string GetRegistryKeyofUserOptions()
        {
            return Setting("UserOptionsRegistryKey", @"Software\ABE\UserOptions\");
        }
    }
}

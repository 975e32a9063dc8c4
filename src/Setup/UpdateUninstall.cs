/*
 * Maintains the Windows uninstall registry entry for an application identified by its display
 * name. DeleteAllUninstalls removes every uninstall subkey, under both the current user and the
 * local machine, whose DisplayName exactly matches. UpdateVersion creates or refreshes a
 * machine-wide entry named after the display name and records the folder size. It then removes any
 * per-user entries with the same display name, so only the machine-wide entry remains.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Setup
{
    public class UpdateUninstall
    {
        private string _displayName;
        private string _appDir;
        const string UNINSTALL_KEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        const string DISPLAY_NAME = "DisplayName";

        public UpdateUninstall(string displayName, string appDir)
        {
            _displayName = displayName;
            _appDir = appDir;
        }

        public void DeleteAllUninstalls()
        {
            DeleteUninstall(Registry.CurrentUser);
            DeleteUninstall(Registry.LocalMachine);
        }

        private void DeleteUninstall(RegistryKey hRootKey)
        {
            var keys = GetKeysToDelete(hRootKey);

            foreach (var key in keys)
            {
                hRootKey.DeleteSubKeyTree(key);
            }
        }

        /// <summary>
        /// Full subkey paths are collected here and deleted only after enumeration finishes and the
        /// keys are closed. A null root gives an empty list. Matching is an exact, case-sensitive
        /// string comparison, and subkeys without a DisplayName compare as the empty string.
        /// </summary>
        private List<string> GetKeysToDelete(RegistryKey hKey)
        {
            var keysToDelete = new List<string>();

            if (hKey != null)
            {
                using RegistryKey key = hKey.OpenSubKey(UNINSTALL_KEY);
                if (key != null)
                {
                    foreach (string subKeyName in key.GetSubKeyNames())
                    {
                        using RegistryKey subkey = hKey.OpenSubKey(UNINSTALL_KEY + @"\" + subKeyName);
                        if (subkey != null)
                        {
                            var displayNameValue = subkey.GetValue(DISPLAY_NAME, "");
                            if (displayNameValue.ToString() == _displayName)
                            {
                                keysToDelete.Add(UNINSTALL_KEY + @"\" + subKeyName);
                            }
                        }
                    }
                }
            }

            return keysToDelete;
        }

        public void UpdateVersion(string version)
        {
            var dirInfo = new DirectoryInfo(_appDir);
            // The size is stored in kilobytes using integer division, so 5000 bytes becomes 4.
            var folderSize = DirSize(dirInfo) / 1024;

            string registryKey = UNINSTALL_KEY + @"\" + _displayName;
            RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(registryKey,true);
            // A new key receives the full set of values. An existing key only has its version and
            // size refreshed, and its other values are kept.
            if (uninstallKey == null)
            {
                uninstallKey = Registry.LocalMachine.CreateSubKey(registryKey);

                uninstallKey.SetValue("DisplayVersion", version, RegistryValueKind.String);
                uninstallKey.SetValue("DisplayIcon", _appDir + @"\EnterpriseBI.FennotraApp", RegistryValueKind.String);
                uninstallKey.SetValue(DISPLAY_NAME, _displayName, RegistryValueKind.String);
                uninstallKey.SetValue("InstallDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm"), RegistryValueKind.String);
                uninstallKey.SetValue("InstallLocation", _appDir, RegistryValueKind.String);
                uninstallKey.SetValue("ModifyPath", _appDir + @"\Update.exe", RegistryValueKind.String);
                uninstallKey.SetValue("Publisher", "Fennotra Construction Software Inc.", RegistryValueKind.String);
                uninstallKey.SetValue("UninstallString", _appDir + @"\Uninstall.exe", RegistryValueKind.String);
                uninstallKey.SetValue("EstimatedSize", folderSize, RegistryValueKind.DWord);
            }
            else
            {
                uninstallKey.SetValue("DisplayVersion", version, RegistryValueKind.String);
                uninstallKey.SetValue("EstimatedSize", folderSize, RegistryValueKind.DWord);
            }
            uninstallKey.Dispose();

            // Only the per-user hive is cleared, so the machine-wide entry just written survives.
            DeleteUninstall(Registry.CurrentUser);

        }
        /// <summary>
        /// Recursively sums the lengths of all files in the directory and all of its
        /// subdirectories.
        /// </summary>
        private long DirSize(DirectoryInfo df)
        {
            return df.GetFiles().Sum(fi => fi.Length) + df.GetDirectories().Sum(di => DirSize(di));
        }
    }
}

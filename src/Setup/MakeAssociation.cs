/*
 * Registers a file extension by writing a .reg script to a temporary file and importing it into
 * the 64-bit registry view with reg.exe through the caller's runCmd. It then notifies the shell
 * that associations changed and deletes the script afterwards. The open and edit verbs both run
 * the program with --path set to the chosen file.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace Setup
{
    class MakeAssociation
    {
        public void Apply(string extension, string name, string description, string program, Action<string, string, string> runCmd)
        {
            var tempFile = Path.GetTempFileName();

            // Placeholder 0 is the extension, 1 the type name, 2 the description and 3 the program
            // path. Backslashes in the program path are doubled because .reg string values escape
            // them, so "C:\A\b.exe" is written as "C:\\A\\b.exe".
            var text = String.Format(@"Windows Registry Editor Version 5.00

[HKEY_CLASSES_ROOT\{0}]
@=""{1}""

[HKEY_CLASSES_ROOT\{1}]
@= ""{2}""

[HKEY_CLASSES_ROOT\{1}\DefaultIcon]
@= ""%1""

[HKEY_CLASSES_ROOT\{1}\Shell]

[HKEY_CLASSES_ROOT\{1}\Shell\edit]

[HKEY_CLASSES_ROOT\{1}\Shell\edit\command]
@=""\""{3}\"" --path=\""%1\""""

[HKEY_CLASSES_ROOT\{1}\Shell\open]

[HKEY_CLASSES_ROOT\{1}\Shell\open\command]
@= ""\""{3}\"" --path=\""%1\""""
", extension, name, description, program.Replace(@"\", @"\\"));

            File.WriteAllText(tempFile, text);

            string cmd = String.Format(@"import ""{0}"" /reg:64", tempFile);

            // The runCmd arguments are the program, its argument string and the working directory.
            runCmd("reg.exe", cmd, Environment.SystemDirectory);

            // SHCNE_ASSOCCHANGED tells the shell to refresh its association data.
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);

            File.Delete(tempFile);
        }

        [DllImport("Shell32.dll")]
        private static extern int SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

        const int SHCNE_ASSOCCHANGED = 0x08000000;
        const int SHCNF_IDLIST = 0x0000;

    }
}

/*
 * Runs one file-system or registration task chosen by a keyword in the command line, then exits
 * without output. Main joins the arguments, splits them on '@' into a keyword and operand paths,
 * and dispatches to a file copy, a recursive directory copy, silent DLL registration, or an export
 * of per-user MAC sharing entries. The export resolves a per-user data folder through
 * UserApplicationDir, writes an INI file from the registry, then hands it to
 * executeFileRightChange to change ownership and permissions. Every branch swallows its
 * exceptions, so failures leave no trace.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;

using Microsoft.Win32;
using System.Management;

namespace MFUtility64
{
    static class Program
    {
        /// <summary>
        /// Writes key=value into an INI section, creating the file and section if needed; used by
        /// WriteSharingMacAddresses.
        /// </summary>
        [DllImport("kernel32")]
        public static extern bool WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFileName);
                        

        /// <summary>
        /// Arguments are rejoined with single spaces before splitting, so a path that was split
        /// across arguments is rebuilt. Runs of spaces collapse to one, and any '@' inside a path
        /// is taken as a separator.
        /// </summary>
        [STAThread]        
        static void Main(string[] arg)
        {
            String strArgs = "";
            foreach (string s in arg)
                strArgs = strArgs + " " + s;

            if (strArgs != "")
            {
                // For the argument "filecopy@C:\a.txt@C:\b.txt" this yields ["filecopy",
                // "C:\a.txt", "C:\b.txt"]. A missing operand raises an index error that the
                // branch's catch absorbs.
                String[] arrPath = strArgs.Trim().Split('@');

                // The keyword is matched case-insensitively; an unknown keyword does nothing.
                switch(arrPath[0].ToLowerInvariant())
                {
                    case "filecopy" :
                        try
                        {                            
                            if (File.Exists(arrPath[1]))
                            {
                                try
                                {
                                    if (File.Exists(arrPath[2]))
                                    {
                                        // Clearing read-only or hidden attributes first lets the
                                        // following delete succeed on such a target.
                                        File.SetAttributes(arrPath[2], FileAttributes.Normal);
                                    }
                                    File.Delete(arrPath[2]);
                                    // The target was deleted just before, so a copy without
                                    // overwrite is enough; if the delete failed, the copy throws
                                    // and nothing is copied.
                                    File.Copy(arrPath[1], arrPath[2]);
                                }
                                catch (Exception)
                                { }
                            }
                        }
                        catch (Exception)
                        { }
                        break;

                    case "directorycopy" :
                        try
                        {                            
                            // Existing files in the target are overwritten.
                            CopyDirectory(arrPath[1], arrPath[2], true);
                        }
                        catch (Exception)
                        { }
                        break;

                    case "registe" :
                        try
                        {
                            // Only paths ending in .dll, in any letter case, are passed to
                            // regsvr32; /s suppresses its dialogs and the call blocks until
                            // registration ends.
                            if (Path.GetExtension(arrPath[1]).ToLowerInvariant() == ".dll")
                            {
                                Process P = new Process();
                                P.StartInfo.FileName = Environment.SystemDirectory + "\\regsvr32.exe";
                                P.StartInfo.Arguments = "\"" + arrPath[1] + "\" /s";
                                P.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                P.Start();
                                P.WaitForExit();
                            }
                        }
                        catch (Exception)
                        { }
                        break;

                    case "sharinginfo" :
                        try
                        {                            
                            // Reading the property also creates the folder and its Log subfolder.
                            String strUserPath = UserApplicationDir;
                            if (!Directory.Exists(strUserPath))
                            {
                                Make_Directory(strUserPath);
                            }
                            // The old INI is removed so the new file holds only the entries
                            // currently in the registry rather than merging with stale keys.
                            if (File.Exists(strUserPath + "\\SharingInfo.ini"))
                            {
                                File.SetAttributes(strUserPath + "\\SharingInfo.ini", FileAttributes.Normal);
                                File.Delete(strUserPath + "\\SharingInfo.ini");
                            }                            
                            WriteSharingMacAddresses(ShowUserSID(), strUserPath + "\\SharingInfo.ini");
                            // Runs after the INI is written, so ownership and permissions apply to
                            // the finished file.
                            executeFileRightChange(strUserPath + "\\SharingInfo.ini");
                        }
                        catch (Exception)
                        { }
                        break;

                    default :
                                           
                        break;
                }                
            }
        }

        /// <summary>
        /// Builds the path one backslash-separated segment at a time, e.g. "C:\A\B" checks "C:\A"
        /// then "C:\A\B", creating each missing level. Errors are ignored and the path may end up
        /// partly created.
        /// </summary>
        private static void Make_Directory(string sPath)
        {
            try
            {
                if (!Directory.Exists(sPath))
                {
                    string[] DirectoryPath = sPath.Split('\\');

                    String sTempPath = DirectoryPath[0];

                    for (int i = 1; i < DirectoryPath.Length; i++)
                    {
                        sTempPath += "\\" + DirectoryPath[i];
                        if (!Directory.Exists(sTempPath))
                        {
                            Directory.CreateDirectory(sTempPath);
                        }
                    }
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Copies files first, then recurses into each subdirectory. Each call catches its own
        /// exceptions, so a failure abandons the rest of that directory only, and the caller moves
        /// on to its next subdirectory.
        /// </summary>
        private static void CopyDirectory(string sSrcPath, string sTarPath, bool bOverWrite)
        {
            try
            {                
                if (Directory.Exists(sSrcPath))
                {
                    string sCompPath = sTarPath;
                    // The trailing backslash is stripped for Make_Directory, whose segment walk
                    // would otherwise produce an empty final segment.
                    if (sTarPath.Substring(sTarPath.Length - 1) == "\\")
                    {
                        sCompPath = sTarPath.Substring(0, sTarPath.Length - 1);
                    }
                    Make_Directory(sCompPath);

                    // From here sTarPath always ends in a backslash so names can be appended
                    // directly.
                    if (sTarPath.Substring(sTarPath.Length - 1) != "\\")
                    {
                        sTarPath = sTarPath + "\\";
                    }

                    DirectoryInfo dir = new DirectoryInfo(sSrcPath);
                    FileInfo[] files = dir.GetFiles();
                
                    foreach (FileInfo file in files)
                    {
                        file.CopyTo(sTarPath + file.Name, bOverWrite);                        
                    }
                    DirectoryInfo[] directories = dir.GetDirectories();
					foreach(DirectoryInfo directory in directories)
					{
						if (!Directory.Exists(sTarPath + directory.Name))
						{
							Directory.CreateDirectory(sTarPath + directory.Name);
						}
						// The child target is passed with a trailing backslash, matching the form
						// this method normalizes to.
						CopyDirectory(sSrcPath + "\\" + directory.Name, sTarPath + directory.Name + "\\", bOverWrite);
					}
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Queries WMI for every user account and keeps the SID of the last one whose Name equals
        /// the current user name. Returns null when none match or the query fails.
        /// </summary>
        private static string ShowUserSID()
        {
            string strUserSID = null;
            try
            {              
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2",
                        "SELECT * FROM Win32_UserAccount");

                    foreach (ManagementObject mo in searcher.Get())
                    {
                        if (mo["Name"].ToString() == System.Environment.UserName)
                        {
                            strUserSID = mo["SID"].ToString();
                        }                    
                    }                
            }
            catch (Exception) { }

            return strUserSID;
        }

        /// <summary>
        /// Copies each value under the user's SID subkey into the [Sharing] section of the INI,
        /// using the value name as key and its data as text. Returns the last value written, or an
        /// empty string if none was; Main ignores it.
        /// </summary>
        private static string WriteSharingMacAddresses(string sUserSID, string sSetPath)
        {
            Microsoft.Win32.RegistryKey keyLocalMachine = Microsoft.Win32.Registry.LocalMachine;
            Microsoft.Win32.RegistryKey m_regkey;
            string sMac = "";

            string subkeyName = @"SOFTWARE\Microsoft\Windows Media Player NSS\3.0\MAC Access Control";
            try
            {
                keyLocalMachine = keyLocalMachine.OpenSubKey(subkeyName, false);
                // A missing key makes OpenSubKey return null, and the next call throws into the
                // catch, so no INI entries are written.
                m_regkey = keyLocalMachine.OpenSubKey(sUserSID);
                string[] valueName = m_regkey.GetValueNames();
                    
                foreach (string name in valueName)
                {
                    sMac = m_regkey.GetValue(name).ToString();
                    WritePrivateProfileString("Sharing", name, sMac, sSetPath);
                }              
            }
            catch (Exception) { return sMac; }

            return sMac;
        }

        /// <summary>
        /// Takes ownership with takeown, and only if it exits with 0 grants Everyone full control
        /// with icacls. The icacls process is not waited for. Always returns true.
        /// </summary>
        public static bool executeFileRightChange(string strPath)
        {           
            try
            {
                // The reparse-point check runs before takeown and again after it, so a link
                // appearing between the two steps stops the grant.
                if (File.Exists(strPath) && !HasReparsePoint(strPath))
                {
                    Process P = new Process();
                    P.StartInfo.FileName = Environment.SystemDirectory + "\\takeown.exe";
                    P.StartInfo.Arguments = "/f \"" + strPath + "\"";
                    P.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    P.Start();
                    P.WaitForExit();
                    if (P.ExitCode == 0 && !HasReparsePoint(strPath))
                    {
                        Process Q = new Process();
                        Q.StartInfo.FileName = Environment.SystemDirectory + "\\icacls.exe";
                        Q.StartInfo.Arguments = "\"" + strPath + "\" /grant everyone:f";
                        Q.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        Q.Start();
                    }
                }
            }
            catch (Exception) { }
            return true;
        }

        /// <summary>
        /// Walks from the file up through each parent directory to the root. It returns true if any
        /// existing component carries the reparse-point attribute, and skips components that do not
        /// exist.
        /// </summary>
        private static bool HasReparsePoint(string strPath)
        {
            FileSystemInfo info = new FileInfo(Path.GetFullPath(strPath));
            while (info != null)
            {
                // Refresh re-reads attributes from disk rather than using values cached when the
                // object was created.
                info.Refresh();
                if (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                {
                    return true;
                }
                // A file steps to its containing directory and a directory to its parent; the
                // root's parent is null, which ends the loop.
                info = (info is FileInfo) ? (FileSystemInfo)((FileInfo)info).Directory : ((DirectoryInfo)info).Parent;
            }
            return false;
        }

        /// <summary>
        /// Chooses the data folder of the user logged on to this process's session, which may
        /// differ from the account the process runs as. Creates the folder and a Log subfolder if
        /// missing.
        /// </summary>
        private static string UserApplicationDir
        {
            get
            {
                string Rootpath, sCurrentUserName;
                int nSessionId = Process.GetCurrentProcess().SessionId;
                string sLogonUserName = "";

                Microsoft.Win32.RegistryKey LocalMachine = Microsoft.Win32.Registry.LocalMachine;
                sCurrentUserName = Environment.UserName;
 
                try
                {
                    Microsoft.Win32.RegistryKey keySessionData = LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI\SessionData\" + nSessionId.ToString(), false);
                    if (keySessionData != null)
                    {
                        sLogonUserName = keySessionData.GetValue("LoggedOnUsername").ToString();
                        // Drops any domain prefix, e.g. "DOMAIN\bob" becomes "bob".
                        sLogonUserName = sLogonUserName.Substring(sLogonUserName.LastIndexOf('\\') + 1);
                    }
                }
                catch (Exception) { }
 
                // An empty name means the session key or its value could not be read, so the
                // running account's own local application data folder is used.
                if (sLogonUserName == sCurrentUserName || sLogonUserName == "")
                {
                    Rootpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"SELSALIO Software\SELSALIO Media FUNtasia");
                    if (!Directory.Exists(Rootpath))
                    {
                        Directory.CreateDirectory(Rootpath);
                    }
                }
                else
                {
                    // Otherwise the other user's profile path is built under the drive that holds
                    // Program Files.
                    string strDrive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
                    Rootpath = strDrive + @"\Users\" + sLogonUserName + @"\AppData\Local\SELSALIO Software\SELSALIO Media FUNtasia";
                    if (!Directory.Exists(Rootpath))
                    {
                        Directory.CreateDirectory(Rootpath);
                    }
                }
 
                if (!Directory.Exists(Path.Combine(Rootpath, "Log")))
                {
                    Directory.CreateDirectory(Path.Combine(Rootpath, "Log"));
                }
                return Rootpath;
            }
        }
    }
}

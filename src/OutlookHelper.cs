/*
 * Finds, closes and restarts the Outlook desktop process for the current Windows user, and reads
 * that user's email address from the directory or from an Outlook profile registry key.
 * StopOutlook123 first finds Outlook's main window by class and title. It then checks the owner of
 * each "outlook" process through WMI and, for processes the current identity owns, sends WM_CLOSE
 * to that window and polls until the process exits. StartOutlook123 launches the executable path
 * stored under a class registry key, trying the 32-bit view before the 64-bit one.
 * GetEmailFromOutlook reads three named values from a profile key and keeps one that parses as a
 * bare mail address, decoding binary values to text first.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace BulkSignature
{
    public class OutlookHelper
    {
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", SetLastError = true)]
        static extern int SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        private const int WM_CLOSE = 0x10;
        const string OUTLOOK_PROCESS_NAME = "outlook";
        /// <summary>
        /// Key under HKEY_CLASSES_ROOT whose default value is read as the executable path by
        /// GetOutlookExePath.
        /// </summary>
        const string OUTLOOK_EXE_KEY_PATH = @"CLSID\{00020D09-0000-0000-C000-000000000046}\LocalServer32";
        const string SSO_COMPUTER_NAME = "AZUREADSSOACC";
        const string REG_NAME_ACCOUNT_NAME = "Account Name";
        const string REG_NAME_EMAIL = "Email";
        const string REG_NAME_IDENTITY_EID = "Identity Eid";
        /// <summary>
        /// Removed from text decoded out of binary registry values.
        /// </summary>
        const string NULL_CHAR = "\0";
        const string SMTP = "SMTP";

        private string GetProcessOwner(int processId)
        {
            string query = "Select * From Win32_Process Where ProcessID = " + processId;
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
            ManagementObjectCollection processList = searcher.Get();

            if (processList.Count > 0)
            {
                foreach (ManagementObject obj in processList)
                {
                    string[] argList = { string.Empty, string.Empty };
                    // GetOwner writes its out parameters back into argList, user first and domain
                    // second, and returns 0 on success.
                    int returnVal = Convert.ToInt32(obj.InvokeMethod("GetOwner", argList));
                    if (returnVal == 0)
                    {
                        return argList[1] + "\\" + argList[0];
                    }
                }
            }

            return "No owner";
        }

        /// <summary>
        /// Starts at the first top-level window of class rctrl_renwnd32 and steps to the next one
        /// with FindWindowEx until a title contains "- Microsoft Outlook" or "- Outlook"; returns
        /// IntPtr.Zero when no window matches.
        /// </summary>
        private IntPtr GetOutlookMainWindowHandle()
        {
            StringBuilder strTitle = new StringBuilder(1024);
            IntPtr mainWindowHandle = FindWindow("rctrl_renwnd32", null);
            GetWindowText(mainWindowHandle, strTitle, strTitle.Capacity);
            while (!strTitle.ToString().Contains("- Microsoft Outlook") && !strTitle.ToString().Contains("- Outlook"))
            {
                mainWindowHandle = FindWindowEx(IntPtr.Zero, mainWindowHandle, "rctrl_renwnd32", null);
                GetWindowText(mainWindowHandle, strTitle, strTitle.Capacity);
                // A zero handle means the enumeration has run out of windows; StopOutlook123 takes
                // that zero as nothing to close.
                if (mainWindowHandle == IntPtr.Zero)
                {
                    break;
                }
            }
            return mainWindowHandle;
        }

        private string GetOutlookExePath()
        {
            string exePath = string.Empty;
            try
            {
                // Checks the 32-bit registry view first and, on a 64-bit OS, falls back to the
                // 64-bit view. Any exception leaves the result empty, which StartOutlook123 treats
                // as failure.
                RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32);
                RegistryKey rkApp = rk.OpenSubKey(OUTLOOK_EXE_KEY_PATH, RegistryKeyPermissionCheck.Default);
                if (rkApp == null && Environment.Is64BitOperatingSystem)
                {
                    rk = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64);
                    rkApp = rk.OpenSubKey(OUTLOOK_EXE_KEY_PATH, RegistryKeyPermissionCheck.Default);
                }
                if (rkApp != null)
                {
                    // An empty value name reads the key's default value.
                    exePath=rkApp.GetValue(string.Empty).ToString();
                    rkApp.Close();
                }
                rk.Close();
            }
            catch
            {
                // ignore
            }

            return exePath;
        }

        /// <summary>
        /// Decodes the bytes and strips NUL characters. For example, bytes 61 00 62 00 decode to
        /// "a\0b\0" and become "ab".
        /// </summary>
        private string DecodeEntityEidBytesToString(byte[] bytes)
        {
            var str = Encoding.Default.GetString(bytes);
            return !string.IsNullOrEmpty(str) 
                ? str.Replace(NULL_CHAR, string.Empty) 
                : string.Empty;
        }

        private string GetSmtpAddressFromIdentityEidString(string str)
        {
            if (string.IsNullOrWhiteSpace(str)) return string.Empty;
            var index = str.IndexOf(SMTP, StringComparison.Ordinal);
            return index != -1 
                ? str.Substring(index + SMTP.Length) 
                : string.Empty;
        }

        private bool CheckIfStringIsAnEmail(string stringToCheck)
        {
            if (string.IsNullOrWhiteSpace(stringToCheck)) return false;
            try
            {
                MailAddress mail = new MailAddress(stringToCheck);
                return mail.Address == stringToCheck;
            }
            catch
            {
                return false;
            }
        }

        public bool StopOutlook123()
        {
            var   endedSuccessfully = true;
            // A zero handle means no Outlook main window was found, so the method reports success
            // without touching any process.
            var   windowHandle      = GetOutlookMainWindowHandle();

            //if no window handle, don't close
            if (windowHandle == IntPtr.Zero) return endedSuccessfully;

            //Get outlook processes
            var   outlookProcesses = Process.GetProcessesByName(OUTLOOK_PROCESS_NAME);
            // Up to 10 polls of 250 ms each, so each owned process gets about 2.5 seconds to exit
            // after WM_CLOSE.
            const int maxAttempts = 10;
            var processCount = outlookProcesses.Length;

            foreach(var process in outlookProcesses)
            {
                int attempts = 0;
                string user = GetProcessOwner(process.Id);
                // Processes owned by other users, such as those in other sessions, are skipped and
                // left running.
                if (user == WindowsIdentity.GetCurrent().Name)
                {
                    SendMessage(windowHandle, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                    while (!(process.HasExited) && attempts < maxAttempts)
                    {
                        attempts++;
                        Thread.Sleep(250);
                    } 
                    // Overwritten on each owned process, so the result reflects the last owned
                    // process checked.
                    endedSuccessfully = process.HasExited;
                }
            }

            if (!endedSuccessfully)
            {
                //if not successful, maybe it's still killing?
                Thread.Sleep(250);
                outlookProcesses = Process.GetProcessesByName(OUTLOOK_PROCESS_NAME);
                // Succeeds only if exactly one process has disappeared. For example, 2 processes
                // at the start and 1 after the extra wait gives true, while 2 still running gives
                // false.
                endedSuccessfully = outlookProcesses.Length == (processCount - 1);
            }

            return endedSuccessfully;
        }

        /// <summary>
        /// Returns true as soon as the process is launched, without waiting for Outlook to be
        /// ready; returns false when no executable path was found.
        /// </summary>
        public bool StartOutlook123()
        {
            var exePath = GetOutlookExePath();

            if (string.IsNullOrWhiteSpace(exePath)) return false;

            Process.Start(exePath);

            return true;
        }
        
        /// <summary>
        /// Counts "outlook" processes of any owner, not only the current user's.
        /// </summary>
        public bool IsOutlookRunning123()
        {
            var outlookProcesses = Process.GetProcessesByName(OUTLOOK_PROCESS_NAME);
            return outlookProcesses.Length != 0;
        }

        /// <summary>
        /// Falls back to the user principal name when the email attribute is null, and returns
        /// empty when there is no current principal. If the lookup throws, the method returns null,
        /// so callers can tell a failure from an empty result.
        /// </summary>
        public string GetCurrentUserEmail123()
        {
            string email = null;
            try
            {
                UserPrincipal userPrincipal = UserPrincipal.Current;
                email = userPrincipal == null
                    ? string.Empty
                    : userPrincipal.EmailAddress ?? userPrincipal.UserPrincipalName;
            }
            catch
            {

            }
            return email;
        }

        /// <summary>
        /// Searches the current domain for a computer account with the name in SSO_COMPUTER_NAME
        /// and returns true if one exists; any exception, such as having no domain to contact,
        /// yields false.
        /// </summary>
        public bool GetAzureAdSSOAccount123()
        {
            Principal adSearchResult = null;
            try
            {
                using (PrincipalContext domainContext = new PrincipalContext(ContextType.Domain))
                using (var computer = new ComputerPrincipal(domainContext)
                {
                    Name = SSO_COMPUTER_NAME
                })
                using (PrincipalSearcher searcher = new PrincipalSearcher(computer))
                {
                    adSearchResult = searcher.FindOne();
                    // Disposed at once, because only whether the search returned something is used
                    // afterwards.
                    adSearchResult?.Dispose();
                }
            }
            catch
            {

            }
            return adSearchResult != null;
        }


        // Outlook Profile Name, Email Id, Eid
        public string GetEmailFromOutlook(string outlookProfileKeyName)
        {
            //outlook profile registry key
            var rk = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
            // The caller supplies the profile subkey path under HKEY_CURRENT_USER. The 32-bit view
            // is tried first, then the 64-bit view on a 64-bit OS.
            var rkApp = rk.OpenSubKey(outlookProfileKeyName);
            if (rkApp == null && Environment.Is64BitOperatingSystem)
            {
                rk = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                rkApp = rk.OpenSubKey(outlookProfileKeyName);
            }

            // Returns empty when the key exists in neither view.
            if (rkApp == null)
            {
                rk.Close();
                return string.Empty;
            }

            var valueNames = rkApp.GetValueNames();
            var regValues = new Dictionary<string, string>();
            var email = string.Empty;
            foreach (var valueName in valueNames)
            {
                // Only these three value names are examined. When more than one holds a valid
                // address, the one enumerated last wins because email is overwritten.
                if (valueName == REG_NAME_ACCOUNT_NAME || valueName == REG_NAME_EMAIL || valueName == REG_NAME_IDENTITY_EID)
                {
                    //decode and read registry data
                    var value = rkApp.GetValue(valueName);
                    var valueKind = rkApp.GetValueKind(valueName);
                    if (valueKind == RegistryValueKind.Binary)
                    {
                        // For binary data, the whole decoded string is preferred as the address,
                        // and the text after "SMTP" is the fallback.
                        var   identityEid = DecodeEntityEidBytesToString(value as byte[]);
                        var   smtpAddress = GetSmtpAddressFromIdentityEidString(identityEid);

                        if (CheckIfStringIsAnEmail(identityEid))
                        {
                            email = identityEid;
                        }
                        else if (CheckIfStringIsAnEmail(smtpAddress))
                        {
                            email = smtpAddress;
                        }
                    }
                    else
                    {
                        // Non-binary values such as strings are checked through ToString and used
                        // only if the whole text is a bare address.
                        if (CheckIfStringIsAnEmail(value.ToString()))
                        {
                            email = value.ToString();
                        }
                    }
                }
            }

            rkApp.Close();
            rk.Close();

            return email;

        }
    }
}

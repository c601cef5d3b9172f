/*
 * Logs on with the given credentials, impersonates the resulting token on the calling thread, and
 * undoes both in Dispose, so the object is meant for a using block around network access.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Valritra
{
    /// <summary>
    /// Acts as another Windows user until disposed; the credentials are used for network access
    /// only (LOGON32_LOGON_NEW_CREDENTIALS).
    /// </summary>
    class Impersonation : IDisposable
    {
        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        /// <summary>
        /// LOGON32_LOGON_NEW_CREDENTIALS is supported only by this provider.
        /// </summary>
        private const int LOGON32_PROVIDER_WINNT50 = 3;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ImpersonateLoggedOnUser(IntPtr hToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool RevertToSelf();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        private IntPtr _token = IntPtr.Zero;

        /// <summary>
        /// Throws Win32Exception when the logon or the impersonation fails.
        /// </summary>
        public Impersonation(string domain, string username, string password)
        {
            if (!LogonUser(username, domain, password, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, out _token))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            if (!ImpersonateLoggedOnUser(_token))
            {
                // The error code is read before CloseHandle, which could overwrite the thread's
                // last error.
                int error = Marshal.GetLastWin32Error();
                CloseHandle(_token);
                _token = IntPtr.Zero;
                throw new Win32Exception(error);
            }
        }

        public void Dispose()
        {
            // A zero token means nothing is active, so a second Dispose does nothing.
            if (_token == IntPtr.Zero)
                return;

            // Impersonation belongs to a thread, so Dispose must run on the thread that
            // constructed the object; reverting before closing the handle ends the borrowed
            // identity first.
            RevertToSelf();
            CloseHandle(_token);
            _token = IntPtr.Zero;
        }
    }
}

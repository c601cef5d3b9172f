using System;
using System.IO;

namespace Valritra
{
    /// <summary>
    /// A run is aborted by creating a file named "abort" beside the program.
    /// </summary>
    static class AbortManager
    {
        private static readonly string AbortFilePath = Path.Combine(AppContext.BaseDirectory, "abort");

        internal static bool ShouldAbortNow
        {
            get { return File.Exists(AbortFilePath); }
        }

        internal static void ResetAbortFile()
        {
            if (File.Exists(AbortFilePath))
                File.Delete(AbortFilePath);
        }
    }
}

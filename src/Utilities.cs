using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Valritra
{
    static class Utilities
    {
        /// <summary>
        /// Characters Windows forbids in file and folder names
        /// </summary>
        private static readonly char[] InvalidNameChars = { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };

        /// <summary>
        /// The exception's message followed by those of its inner exceptions
        /// </summary>
        internal static string GetExceptionMessage(Exception exc)
        {
            string message = exc.Message;
            for (Exception inner = exc.InnerException; inner != null; inner = inner.InnerException)
                message = message + " " + inner.Message;
            return message;
        }

        /// <summary>
        /// Creates the folder of the file; returns true when it had to be created.
        /// </summary>
        internal static bool MakeSurePathExists(string filePath)
        {
            string folder = Path.GetDirectoryName(filePath);
            if (string.IsNullOrEmpty(folder) || Directory.Exists(folder))
                return false;

            Directory.CreateDirectory(folder);
            return true;
        }

        internal static bool NameIsValid(string name)
        {
            return name.IndexOfAny(InvalidNameChars) == -1;
        }

        /// <summary>
        /// "a:b" becomes "a_b".
        /// </summary>
        internal static string ReplaceFileSystemInvalidChards(string name)
        {
            foreach (char c in InvalidNameChars)
                name = name.Replace(c, '_');
            return name;
        }

        /// <summary>
        /// Lowercase hex MD5 of the UTF-8 bytes
        /// </summary>
        internal static string HashMD5(string text)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLower();
        }
    }
}

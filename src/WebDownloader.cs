/*
 * Downloads one file with WebClient's asynchronous API while the calling thread waits in a polling
 * loop. The loop reprints an ESX_OP_PERC progress line every 3 seconds, keeps the VMware session
 * alive and cancels the download when an abort is requested. The progress and completion handlers
 * reach that loop only through static fields: the pending progress line, the running flag and the
 * last exception. These fields track one download at a time. Each successful destination is
 * appended to DownloadedDestinationFiles, which ClearListOfDownloadedFiles must have created
 * first.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Valritra
{
    static class WebDownloader
    {

        internal static List<string> DownloadedDestinationFiles;

        /// <param name="refError">The detailed error message is returned in this variable</param>
        internal static long DownloadFile(string url, string destinationFile, string username, string password, bool bvmstopped, VimService service, ref string refError)
        {
            try
            {
                // Reset first, so the caller sees an empty error unless this attempt fails.
                refError = "";

                Logging.LogMessage("Starting to download a file from the URL \"" + url + "\" into destination file \"" + destinationFile + "\"", LogMessageType.Normal);
                Logging.LogMessage("Downloading with username \"" + username + "\" and with password of " + password.Length + " characters", LogMessageType.Normal);

                // Find source file
                int lastSlash = url.LastIndexOf("/");
                string sourceFilename = url;
                if (lastSlash > 0)
                    sourceFilename = url.Substring(lastSlash + 1);

                string tempDestinationName = destinationFile + ".ibtemp";

                // Delete temp destination file if already there
                if (File.Exists(tempDestinationName))
                    File.Delete(tempDestinationName);

                // If existing, rename file to temporary
                if (File.Exists(destinationFile))
                {
                    File.Move(destinationFile, tempDestinationName);
                    Console.WriteLine("ESX_OP_CRTF|" + tempDestinationName);
                }

                // Download file
                using WebClient client = new WebClient();
                client.Credentials = new NetworkCredential(username, password);
                client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(client_DownloadProgressChanged);
                client.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(client_DownloadFileCompleted);
                client.Headers.Add("user-agent", "VMware VI Client/4.0.0");

                // Set before the download starts, so a fast completion cannot be overwritten and
                // leave the loop waiting forever.
                CurrentlyDownloading = true;

                _lastPercent = 0;
                string shortenedFilename = sourceFilename.Split(new string[] { "?" }, StringSplitOptions.None)[0];

                // Until this file reports progress, the 3-second line shows it at 0%.
                _sMessage = "ESX_OP_PERC|" + shortenedFilename + "|0%";
                Console.WriteLine(_sMessage);

                // The third argument becomes UserState, which both handlers read as the source
                // name.
                client.DownloadFileAsync(new Uri(url), destinationFile, sourceFilename);
                Logging.LogMessage("Download started.", LogMessageType.Normal);

                int timeCounter = 0;
                int keepaliveCounter = 0;
                bool wasAborted = false;

                // Wait for file download to be complete
                while (CurrentlyDownloading)
                {
                    // The counter is checked before it is incremented, so the first keepalive
                    // comes after 61 half-second sleeps, about 30 seconds, and after that every 60
                    // sleeps.
                    if (keepaliveCounter > 60)
                    {
                        VmwareAccess.KeepAlive(service);
                        keepaliveCounter = 0;
                    }
                    keepaliveCounter++;

                    System.Threading.Thread.Sleep(500);
                    timeCounter++;

                    // On every sixth 500 ms tick, that is every 3 seconds, the latest progress
                    // line is reprinted and the abort flag is read. CancelAsync only requests
                    // cancellation, and the loop ends when the completion handler clears the flag.
                    if (timeCounter % 6 == 0)
                    {
                        // Write to screen the progress every 3 seconds
                        Console.WriteLine(_sMessage);

                        // Abort!
                        if (AbortManager.ShouldAbortNow)
                        {
                            client.CancelAsync();
                            wasAborted = true;
                        }
                    }
                }

                // Complete
                if (LastDownloadException == null && wasAborted == false)
                {
                    DownloadedDestinationFiles.Add(destinationFile);
                    return new FileInfo(destinationFile).Length;
                }
                else
                {
                    if (LastDownloadException != null)
                    {
                        string error = Utilities.GetExceptionMessage(LastDownloadException);
                        Logging.LogMessage("There was an error downloading " + destinationFile + ": " + error, LogMessageType.Normal);
                        refError = error;
                    }
                    return 0;
                }
            }
            catch (Exception exc)
            {
                Logging.LogMessage("Failed to download file " + destinationFile + ": " + exc.Message, LogMessageType.Normal);
                refError = exc.Message;
                return 0;
            }
        }

        /// <summary>
        /// The polling loop in DownloadFile runs while this is true, and only the completion
        /// handler clears it.
        /// </summary>
        internal static bool CurrentlyDownloading = false;

        /// <summary>
        /// Runs when the download ends by success, error or cancellation. It stores e.Error for the
        /// polling loop and, on cancellation, prints ESX_OP_CANC with the source name.
        /// </summary>
        static void client_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            CurrentlyDownloading = false;
            LastDownloadException = e.Error;

            if(e.Cancelled == true)
            {
                string userToken = (string)e.UserState;
                Console.WriteLine("ESX_OP_CANC|" + userToken);
            }
        }

        internal static Exception LastDownloadException = null;
        /// <summary>
        /// _sMessage is the progress line the polling loop reprints, and
        /// lastDownloadedFileTo100Percent holds the user token of the latest progress event.
        /// </summary>
        internal static string _sMessage = "";
        static string lastDownloadedFileTo100Percent = "";
        private static int _lastPercent;


        /// <summary>
        /// A 100% event prints its line at once, and if the previous event came from the same file
        /// it returns without touching _sMessage. Otherwise the token is recorded, and the line
        /// replaces _sMessage when its percentage exceeds _lastPercent, which DownloadFile resets
        /// to 0 for each file.
        /// </summary>
        static void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            string userToken = (string)e.UserState;
            string shortenedFilename = userToken.Split(new string[] { "?" }, StringSplitOptions.None)[0];

            // Avoid sending to screen the same file multiple times
            if (e.ProgressPercentage == 100)
            {
                Console.WriteLine("ESX_OP_PERC|" + shortenedFilename + "|100%");

                if (userToken == lastDownloadedFileTo100Percent)
                    return;
            }
            lastDownloadedFileTo100Percent = userToken;

            string sMessage = "ESX_OP_PERC|" + shortenedFilename + "|" + e.ProgressPercentage + "%";

            if (e.ProgressPercentage > _lastPercent)
                _sMessage = sMessage;
        }

        /// <summary>
        /// Creates the list on first use and empties it on later runs; InitializeRun calls it
        /// before any download.
        /// </summary>
        internal static void ClearListOfDownloadedFiles()
        {
            if (DownloadedDestinationFiles == null)
                DownloadedDestinationFiles = new List<string>();
            else
                DownloadedDestinationFiles.Clear();
        }
    }
}

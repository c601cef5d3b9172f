using System.Collections.Generic;

namespace Valritra
{
    /// <summary>
    /// Status of final operations at exit of application
    /// </summary>
    enum ApplicationStatus
    {
        /// <summary>
        /// Unknown is value 0, so an unassigned status reads as Unknown.
        /// </summary>
        Unknown,
        Success,
        Failure,
        Aborted,
        WithWarnings
    }

    /// <summary>
    /// Command given to the application
    /// </summary>
    enum ApplicationCommands
    {
        Unknown,
        Backup,
        List
    }

    /// <summary>
    /// Kind of a log line; Debug lines are marked as such in the log file
    /// </summary>
    enum LogMessageType
    {
        Normal,
        Debug
    }
}

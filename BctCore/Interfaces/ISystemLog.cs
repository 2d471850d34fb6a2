namespace BctCore.Interfaces
{
    using System;
    using System.Collections.Generic;
    using BctCore.DataStructures;

    /// <summary>
    /// This interface exposes some helpful messages to the caller for the purpose of messages both in and out of debug.
    /// </summary>
    public interface ISystemLog
    {
        /// <summary>
        /// Event that gets triggered anytime that a log update occurs from the SystemLog component.
        /// </summary>
        event Func<StatusMessage, bool> OnSystemMessage;

        /// <summary>
        /// Gets the set of system messages currently stored in the log
        /// </summary>
        List<StatusMessage> Messages { get; }

        /// <summary>
        /// This method logs a system message with the supplied status type.
        /// </summary>
        /// <param name="statusType">Enumeration defining error, information or warning message</param>
        /// <param name="msg">The message to log</param>
        void LogSystemMessage(StatusType statusType, string msg);
    }
}

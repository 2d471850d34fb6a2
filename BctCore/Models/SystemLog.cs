/*
 * Collects status messages in memory and passes each one to OnSystemMessage subscribers as it is
 * added, under a lock.
 */
using BctCore.Interfaces;
using System;
using System.Collections.Generic;
namespace BctCore.Models
{
    public class SystemLog : ISystemLog
    {
        private object lockObject = new object();

        public event Func<BctCore.DataStructures.StatusMessage, bool> OnSystemMessage;

        public List<BctCore.DataStructures.StatusMessage> Messages { get; private set; }

        public void LogSystemMessage(BctCore.DataStructures.StatusType statusType, string msg)
        {
            lock (this.lockObject)
            {
                var item = new BctCore.DataStructures.StatusMessage { Status = statusType, Message = msg };
                this.Messages.Add(item);
                // Handlers run while the lock is held, so messages reach subscribers in the same
                // order they enter Messages; the handler's bool result is ignored.
                this.OnSystemMessage?.Invoke(item);
            }
        }

        public SystemLog()
        {
            Messages = new List<BctCore.DataStructures.StatusMessage>();
        }

    }
}

using System;

namespace BravaRex.Common
{
    public static class Contract
    {
        /// <summary>
        /// Throws when the condition does not hold, with the message given.
        /// </summary>
        public static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }
    }
}

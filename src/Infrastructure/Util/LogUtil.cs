using System;

namespace CloudantService.Infrastructure.Util
{
    public static class LogUtil
    {
        /// <summary>
        /// Writes one console line stamped with the current date and time.
        /// </summary>
        public static void WriteLine(string message)
        {
            Console.WriteLine("[" + DateTime.Now.ToShortDateString() + " " +
                DateTime.Now.ToShortTimeString() + "] " + message);
        }
    }
}

/*
 * Sends each message straight to System.Console and keeps no copy of what was written.
 */
using System;
using System.Text;

namespace BrowserCacheBustingUtilities
{
    public class ConsoleOutput : IOutput
    {
        public void Write(string message)
        {
            Console.Write(message);
        }

        public void WriteLine(string message)
        {
            Console.WriteLine(message);
        }

        public void WriteLine()
        {
            Console.WriteLine();
        }

        /// <summary>
        /// Nothing is buffered, so Data is always null here.
        /// </summary>
        public StringBuilder Data
        {
            get { return null; }
        }
    }
}

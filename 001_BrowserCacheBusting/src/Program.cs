/*
 * Console entry point that either prints usage text or validates the arguments and runs the
 * cache-busting step, reporting the outcome through the exit code. The arguments go to
 * ProcessCommandLineArguments, which returns error messages, and Go, which takes no parameters,
 * runs only when that list is empty.
 */
using System;

namespace BrowserCacheBusting
{
    class Program
    {
        static void Main(string[] arguments)
        {
            // Determine if anything other than help was requested.

            var runWasRequested =
                (arguments.Length > 0
                 && !(arguments.Length == 1 && (arguments[0] == "?" || arguments[0] == "/?")));

            // If insufficient information was provided or help was requested, print the help text.

            if (!runWasRequested)
            {
                Console.WriteLine();
                Console.Write(BrowserCacheBustingUtilities.CacheBuster.GetConsoleArguments());

                if (arguments.Length > 1)
                    Console.ReadLine();

                Environment.Exit(0);
            }

            // Ensure sufficient arguments were provided and that arguments are valid.

            var commandLineErrors =
                BrowserCacheBustingUtilities.CacheBuster.ProcessCommandLineArguments(arguments);

            if (commandLineErrors.Count > 0)
            {
                Console.WriteLine();
                Console.WriteLine("Required arguments have not been specified.");

                foreach (string commandLineError in commandLineErrors)
                {
                    Console.WriteLine(commandLineError);
                }

                Environment.Exit(1);
            }

            // Cache-bust.

            try
            {
                BrowserCacheBustingUtilities.CacheBuster.Go();
            }
            catch (Exception exception)
            {
                Console.WriteLine("An unexexpected error occuring while cache busting: {0}.", exception.Message);
                // Exit code 1 marks both validation and runtime failure, while help and success
                // exit with 0.
                Environment.Exit(1);
            }

            Environment.Exit(0);
        }
    }
}

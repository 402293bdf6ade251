/*
 * Parses command-line switches into an action and paths, checks that the paths the chosen action
 * needs exist, and then runs a sort order check, a fix, or SQL generation. Main prints usage and
 * exits with code 0 when given no arguments or a lone "?" or "/?". It exits with code 1 when
 * validation returns a message, and with -1 only in post-build mode when the check fails. Except
 * for the -1 exit, every path waits for a line of console input before the process ends.
 */
namespace PageTypeBuilder.SortOrderChecker
{
    using System;
    using System.IO;
    using System.Collections;
    using System.Collections.Generic;

    class Program
    {
        /// <summary>
        /// The member order gives the numbers 0 to 3 shown in the usage text, so -t: accepts either
        /// one of those numbers or a member name.
        /// </summary>
        public enum Action
        {
            CheckSortOrders,
            CheckSortOrdersPostBuild,
            FixSortOrders,
            GenerateSql
        }

        [STAThread]
        static void Main(string[] arguments)
        {
            Console.WriteLine();

            if (arguments.Length == 0 || (arguments.Length == 1 && (arguments[0] == "?" || arguments[0] == "/?")))
            {
                Console.WriteLine("Example usage: -t:0 -b:c:\\episerver\\sites\\pagetypebuildertest\\bin");
                Console.WriteLine();
                Console.WriteLine("   -t:0 = Check sort orders command line");
                Console.WriteLine("      1 = Check sort orders post build");
                Console.WriteLine("      2 = Fix sort orders");
                Console.WriteLine("      3 = Generate sql to reset sort orders");
                Console.WriteLine("   -b: Bin folder path");
                Console.WriteLine("   -p: Project folder path");
                Console.WriteLine("   -o: Output file path");
                Console.ReadLine();
                Environment.Exit(0);
            }

            // Stays CheckSortOrders when no -t: switch is given or its value does not parse.
            var action = Action.CheckSortOrders;
            DirectoryInfo binFolder = null;
            DirectoryInfo projectFolder = null;
            string outputFilePath = string.Empty;

            var error = ProcessCommandLineArguments(arguments, ref action, ref binFolder, ref projectFolder, ref outputFilePath);
            if (!string.IsNullOrEmpty(error))
            {
                Console.WriteLine(error);
                Console.ReadLine();
                Environment.Exit(1);
            }

            if (action == Action.CheckSortOrders || action == Action.CheckSortOrdersPostBuild)
            {
                var checker = new SortOrderChecker();
                // Post-build mode also runs as CommandLine with no task, so nothing goes to an
                // MSBuild log and the false for treatAsErrors has no effect here.
                var sortOrdersAreValid = checker.CheckSortOrders(SortOrderChecker.RunType.CommandLine, binFolder.FullName, false, null);

                // A nonzero exit code lets a post-build step fail the build, while a plain check
                // always goes on to the final ReadLine.
                if (action == Action.CheckSortOrdersPostBuild && !sortOrdersAreValid)
                {
                    Environment.Exit(-1);
                }
            }
            else if (action == Action.FixSortOrders)
            {
                var fixer = new SortOrderFixer();
                fixer.Fix(binFolder.FullName, projectFolder.FullName);
            }
            else if (action == Action.GenerateSql)
            {
                var fixer = new SortOrderFixer();
                fixer.GenerateSql(binFolder.FullName, outputFilePath);
            }

            Console.ReadLine();
        }

        /// <summary>
        /// Arguments are read in order and unrecognized ones are ignored, so when a switch repeats,
        /// the last one wins. Validation runs only after all switches are read and checks just the
        /// paths the chosen action uses. An empty return value means the arguments are usable.
        /// </summary>
        private static string ProcessCommandLineArguments(IEnumerable<string> arguments, ref Action action, ref DirectoryInfo binFolder, ref DirectoryInfo projectFolder, ref string outputFilePath)
        {
            string message = string.Empty;

            foreach (var argument in arguments)
            {
                if (argument.StartsWith("-t:"))
                {
                    // Substring(3) strips the three-character prefix; for example "-t:2" yields
                    // "2", which Enum.TryParse maps to FixSortOrders.
                    var actionValue = GetValue(argument.Substring(3));
                    Action parsedAction;
                    if (Enum.TryParse(actionValue, out parsedAction))
                    {
                        action = parsedAction;
                    }
                }
                else if (argument.StartsWith("-b:"))
                {
                    var value = GetValue(argument.Substring(3));
                    // A trailing directory separator makes DirectoryInfo treat the value as a
                    // folder path.
                    if (!value.EndsWith(Path.DirectorySeparatorChar))
                    {
                        value += Path.DirectorySeparatorChar;
                    }
                    binFolder = new DirectoryInfo(value);
                }
                else if (argument.StartsWith("-p:"))
                {
                    var value = GetValue(argument.Substring(3));
                    if (!value.EndsWith(Path.DirectorySeparatorChar))
                    {
                        value += Path.DirectorySeparatorChar;
                    }
                    projectFolder = new DirectoryInfo(value);
                }
                else if (argument.StartsWith("-o:"))
                {
                    outputFilePath = GetValue(argument.Substring(3));
                }
            }

            // Only one of these three checks can match, since action holds a single value.
            if (action == Action.CheckSortOrders || action == Action.CheckSortOrdersPostBuild)
            {
                if (binFolder == null || !binFolder.Exists)
                {
                    message = "You must specify a bin folder that exists.";
                }
            }

            if (action == Action.FixSortOrders)
            {
                if (binFolder == null || !binFolder.Exists || projectFolder == null || !projectFolder.Exists)
                {
                    message = "You must specify an existing bin and project folder.";
                }
            }

            if (action == Action.GenerateSql)
            {
                if (binFolder == null || !binFolder.Exists || string.IsNullOrEmpty(outputFilePath))
                {
                    message = "You must specify a bin folder that exists and an output file path.";
                }
            }

            return message;
        }

        /// <summary>
        /// Removes quotes and spaces from both ends only, so a value written as "c:\my bin" loses
        /// its quotes but keeps its inner space.
        /// </summary>
        private static string GetValue(string value)
        {
            return value.Trim(new[] { '"', ' ' });
        }
    }
}

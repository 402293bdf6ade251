/*
 * Tests the sort-order checker, its MSBuild task, the fixer and the console program against the
 * page types in PageTypes.cs. In-process tests read what is printed through CaptureConsole.
 * RunProgram starts the built program with dotnet and returns its exit code and output.
 * BuildEngine records what the task logs. The constructor creates a temp folder for each test and
 * Dispose deletes it; the tests use it as the bin folder, the project folder or the place for
 * output.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using PageTypeBuilder.SortOrderChecker;
using Xunit;

// The tests capture the console, so no two may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SortOrderCheckerTests
{
    /// <summary>
    /// The page types are the classes in PageTypes.cs; this assembly is already loaded, so the
    /// checker and the fixer find them whatever bin folder they are given.
    /// </summary>
    public class SortOrderCheckerTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "sortorders" + Guid.NewGuid().ToString("N"));

        public SortOrderCheckerTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// The original writer is restored in finally, so a throwing action does not leave later
        /// tests writing into this StringWriter.
        /// </summary>
        private static string CaptureConsole(Action action)
        {
            var original = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(original);
            }
            return writer.ToString();
        }

        /// <summary>
        /// Starts the built console program with its standard input closed.
        /// </summary>
        private static Tuple<int, string> RunProgram(params string[] arguments)
        {
            // Standard input is redirected and then closed at once, so any read from it returns
            // end of input immediately.
            var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            // The checker assembly's path is passed as the app for dotnet to run, so the program
            // tested is the same build the tests reference.
            startInfo.ArgumentList.Add(typeof(SortOrderChecker).Assembly.Location);
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }
            using (var process = Process.Start(startInfo))
            {
                process.StandardInput.Close();
                // All output is read before WaitForExit, so a full output pipe cannot stall the
                // child process.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, output);
            }
        }

        [Fact]
        public void ProgramPrintsItsUsageWithoutArguments()
        {
            var result = RunProgram();

            Assert.Equal(0, result.Item1);
            Assert.Contains("-t:0 = Check sort orders command line", result.Item2);
        }

        [Fact]
        public void ProgramRejectsMissingFoldersAndOutputPath()
        {
            var missing = Path.Combine(_folder, "missing");

            // Each run type checks its own paths: -t:0 needs a bin folder, -t:2 an existing
            // project folder as well, and -t:3 an output path. Each failure is expected to print a
            // blank line and the message, then exit with 1.
            Assert.Equal(Tuple.Create(1, Environment.NewLine + "You must specify a bin folder that exists." + Environment.NewLine), RunProgram("-t:0", "-b:" + missing));
            Assert.Equal(Tuple.Create(1, Environment.NewLine + "You must specify an existing bin and project folder." + Environment.NewLine), RunProgram("-t:2", "-b:" + _folder, "-p:" + missing));
            Assert.Equal(Tuple.Create(1, Environment.NewLine + "You must specify a bin folder that exists and an output file path." + Environment.NewLine), RunProgram("-t:3", "-b:" + _folder));
        }

        [Fact]
        public void PostBuildCheckExitsNonZeroOnlyWhenThereAreProblems()
        {
            var binFolder = Path.Combine(_folder, "bin");
            Directory.CreateDirectory(binFolder);

            // In the separate process an empty bin folder gives exit code 0. Once this test
            // assembly is copied in, ArticlePage's four problems appear and the exit code is
            // non-zero.
            Assert.Equal(0, RunProgram("-t:1", "-b:" + binFolder).Item1);

            File.Copy(typeof(ArticlePage).Assembly.Location, Path.Combine(binFolder, "PageTypes.dll"));
            var result = RunProgram("-t:1", "-b:" + binFolder);

            Assert.NotEqual(0, result.Item1);
            Assert.Contains("4 properties have duplicate or undefined sort orders", result.Item2);
        }

        [Fact]
        public void CheckListsDuplicateAndUndefinedSortOrdersPerPageType()
        {
            var result = true;
            // Article's undefined orders are expected under their own heading, never as sort order
            // '0'. Editor's choice is expected to be absent, since its orders 5, 1 and 2 do not
            // collide.
            var output = CaptureConsole(() => result = new SortOrderChecker().CheckSortOrders(SortOrderChecker.RunType.CommandLine, _folder, false, null));

            Assert.False(result);
            var nl = Environment.NewLine;
            Assert.Contains(string.Format("Page type: Article{0}Full type name: SortOrderCheckerTests.ArticlePage{0}{0}Properties with sort order '10':{0}{0}Heading (Heading){0}Intro (Intro){0}{0}Properties with an undefined sort order:{0}{0}Body (Body){0}Footer (Footer){0}", nl), output);
            Assert.DoesNotContain("Properties with sort order '0'", output);
            Assert.DoesNotContain("Editor's choice", output);
            Assert.Contains(string.Format("2 properties have duplicate sort orders{0}2 properties have undefined sort orders{0}4 properties have duplicate or undefined sort orders", nl), output);
        }

        [Fact]
        public void TaskLogsProblemsAsWarningsOrWithTreatAsErrorsAsErrors()
        {
            foreach (var treatAsErrors in new[] { false, true })
            {
                var engine = new BuildEngine();
                // TreatAsErrors "1" sends the same problems to errors and makes Execute return
                // false; "0" sends them to warnings and the build succeeds.
                var task = new PageTypeBuilderSortOrderChecker { BuildEngine = engine, AssemblyFolderPath = new TaskItem(_folder), TreatAsErrors = new TaskItem(treatAsErrors ? "1" : "0") };
                // This starts at the opposite of the expected result, so the assertion fails if
                // Execute never assigns it.
                var succeeded = treatAsErrors;

                CaptureConsole(() => succeeded = task.Execute());

                Assert.Equal(!treatAsErrors, succeeded);
                Assert.Empty(treatAsErrors ? engine.Warnings : engine.Errors);
                var problems = treatAsErrors ? engine.Errors : engine.Warnings;
                Assert.Contains(problems, c => c.Contains("Page type: Article") && c.Contains("Body (Body)"));
                Assert.Contains(problems, c => c.Contains("4 properties have duplicate or undefined sort orders"));
            }
        }

        [Fact]
        public void TaskFailsTheBuildWhenTheFolderIsMissing()
        {
            var engine = new BuildEngine();
            var missing = Path.Combine(_folder, "missing");
            // A missing folder is logged as an error even with TreatAsErrors "0", and it is the
            // only message.
            var task = new PageTypeBuilderSortOrderChecker { BuildEngine = engine, AssemblyFolderPath = new TaskItem(missing), TreatAsErrors = new TaskItem("0") };

            Assert.False(task.Execute());
            Assert.Equal(new[] { string.Format("Folder path '{0}' does not exist.", missing) }, engine.Errors);
        }

        [Fact]
        public void FixGivesDirectPropertiesNewSortOrdersInTheirSource()
        {
            // No .cs file exists yet under the folder, so Article is expected to be skipped with
            // that message.
            var notFound = CaptureConsole(() => new SortOrderFixer().Fix(_folder, _folder));
            Assert.Contains(string.Format("Page type 'Article' (SortOrderCheckerTests.ArticlePage) skipped: no source file under '{0}' declares its class.", _folder), notFound);

            var sourcePath = Path.Combine(_folder, "PageTypes.cs");
            // Uses the copy of PageTypes.cs under src beside the test binaries as the source the
            // fixer edits.
            var original = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "src", "PageTypes.cs"));
            File.WriteAllText(sourcePath, original);

            var output = CaptureConsole(() => new SortOrderFixer().Fix(_folder, _folder));

            // The group's members end at 102; Heading keeps the 10 it is first to use.
            var expected = original
                .Replace("[PageTypeProperty(EditCaption = \"Intro (short)\", SortOrder = 10, Type = typeof(string))]", "[PageTypeProperty(EditCaption = \"Intro (short)\", SortOrder = 103, Type = typeof(string))]")
                .Replace("[PageTypeProperty]", "[PageTypeProperty(SortOrder = 104)]")
                .Replace("[PageTypeProperty(EditCaption = \"Foot (small)\")]", "[PageTypeProperty(EditCaption = \"Foot (small)\", SortOrder = 105)]");
            // Worked example: Article's highest order is 102 (Alt 2 + 100), so Intro gets 103,
            // then Body 104 and Footer 105 in declaration order. NotEqual guards against a Replace
            // that matched nothing, which would make the check trivially true.
            Assert.NotEqual(original, expected);
            Assert.Equal(expected, File.ReadAllText(sourcePath));
            Assert.Contains(string.Format("Page type 'Article': sort order of 'Intro' changed from 10 to 103 in '{0}'.", sourcePath), output);
        }

        [Fact]
        public void GenerateSqlSetsEveryPropertysSortOrderThroughParameters()
        {
            var outputFilePath = Path.Combine(_folder, "sortorders.sql");

            var output = CaptureConsole(() => new SortOrderFixer().GenerateSql(_folder, outputFilePath));

            Assert.Contains(string.Format("Sql written to '{0}'.", outputFilePath), output);
            var statement = "EXEC sp_executesql N'UPDATE tblPageDefinition SET FieldOrder = @FieldOrder WHERE Name = @Name AND fkPageTypeID IN (SELECT pkID FROM tblPageType WHERE Name = @PageTypeName)', N'@FieldOrder int, @Name nvarchar(255), @PageTypeName nvarchar(255)', @FieldOrder = {0}, @Name = N'{1}', @PageTypeName = N'{2}'";
            // Rows follow each page type's direct properties, then its group members named
            // Group-Property with the offset added. Undefined orders appear as 0, the apostrophe
            // in Editor's choice is doubled, and UnnamedPage's name is empty.
            var expected = new[]
                {
                    string.Format(statement, 10, "Heading", "Article"),
                    string.Format(statement, 10, "Intro", "Article"),
                    string.Format(statement, 0, "Body", "Article"),
                    string.Format(statement, 0, "Footer", "Article"),
                    string.Format(statement, 101, "Image-Url", "Article"),
                    string.Format(statement, 102, "Image-Alt", "Article"),
                    string.Format(statement, 5, "Title", "Editor''s choice"),
                    string.Format(statement, 1, "Teaser-Url", "Editor''s choice"),
                    string.Format(statement, 2, "Teaser-Alt", "Editor''s choice"),
                    string.Format(statement, 1, "Title", string.Empty)
                };
            Assert.Equal(expected, File.ReadAllLines(outputFilePath));
        }

        /// <summary>
        /// Collects what a task logs.
        /// </summary>
        private class BuildEngine : IBuildEngine
        {
            /// <summary>
            /// Only errors and warnings are kept. Messages and custom events are dropped, and
            /// BuildProjectFile always returns false.
            /// </summary>
            public readonly List<string> Errors = new List<string>();
            public readonly List<string> Warnings = new List<string>();

            public void LogErrorEvent(BuildErrorEventArgs e)
            {
                Errors.Add(e.Message);
            }

            public void LogWarningEvent(BuildWarningEventArgs e)
            {
                Warnings.Add(e.Message);
            }

            public void LogMessageEvent(BuildMessageEventArgs e)
            {
            }

            public void LogCustomEvent(CustomBuildEventArgs e)
            {
            }

            public bool BuildProjectFile(string projectFileName, string[] targetNames, IDictionary globalProperties, IDictionary targetOutputs)
            {
                return false;
            }

            public bool ContinueOnError
            {
                get { return false; }
            }

            public int LineNumberOfTaskNode
            {
                get { return 0; }
            }

            public int ColumnNumberOfTaskNode
            {
                get { return 0; }
            }

            public string ProjectFileOfTaskNode
            {
                get { return string.Empty; }
            }
        }
    }
}

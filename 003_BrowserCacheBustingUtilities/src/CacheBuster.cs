/*
 * Copies asset files to the new paths their Asset entries carry and rewrites references to them in
 * source files, or, for the other command, lists the file extensions found in the asset and source
 * folders. Settings are static properties: ResetArguments fills them from defaults and then from
 * app settings, ProcessCommandLineArguments overrides them from switches, expands root-path tokens
 * and returns validation messages, and Go validates again before running the chosen command.
 * CacheBust finds assets and sources through FileManager, copies assets in HashAssets, finds
 * sources again and rewrites references in UpdateSourceFiles. The asset list, source list and run
 * counters are shared static state that these steps read and change in turn, and HashAssets marks
 * which assets UpdateSourceFiles must handle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BrowserCacheBustingUtilities
{
	/// <summary>
	/// The list properties stay null until ResetArguments runs, and ProcessCommandLineArguments
	/// calls it first, so Go, ValidateArguments and the Find methods need one of those two calls
	/// beforehand.
	/// </summary>
	public static class CacheBuster
	{
		/// <summary>
		/// The command that ResetArguments restores before app settings and switches get a chance
		/// to override it.
		/// </summary>
		private const CommandType DefaultCommandType = CommandType.CacheBust;

		public const Filter DefaultFilter = Filter.Exclude;
		/// <summary>
		/// Destination for all progress and result messages; the static constructor sets console
		/// output, and Go hands the current value on to FileManager.
		/// </summary>
		private static IOutput _output;
		/// <summary>
		/// Timing and counters for one CacheBust run: CacheBust zeroes them, HashAssets and
		/// UpdateSourceFiles add to them, and CacheBust prints them at the end.
		/// </summary>
		private static Stopwatch _stopwatch;
		private static int _numberOfAssetFilesDeleted;
		private static int _numberOfAssetFilesRenamed;
		private static int _numberOfSourceFilesUpdated;

		/// <summary>
		/// Filled by FindAssetFiles. HashAssets marks entries Changed after copying them, and
		/// UpdateSourceFiles rewrites references only to Changed entries.
		/// </summary>
		internal static List<Asset> AssetFiles;
		/// <summary>
		/// Filled by FindSourceFiles. UpdateSourceFiles may repoint an entry's paths when that
		/// entry is the new copy of a renamed asset.
		/// </summary>
		internal static List<Asset> SourceFiles;

		/// <summary>
		/// Numeric switch and setting values follow declaration order, so 0 is CacheBust and 1 is
		/// GetUniqueFileExtensions, as the help text lists.
		/// </summary>
		public enum CommandType
		{
			CacheBust,
			GetUniqueFileExtensions
		}

		/// <summary>
		/// Chooses how ProcessFilePathArguments normalizes each comma-separated entry; File leaves
		/// the entries exactly as split.
		/// </summary>
		public enum PathType
		{
			Directory,
			File,
			Extension
		}

		/// <summary>
		/// Numeric values follow declaration order, so 0 excludes and 1 includes.
		/// </summary>
		public enum Filter
		{
			Exclude,
			Include
		}

		/// <summary>
		/// Only the output and the two file lists get values here; every setting is left for
		/// ResetArguments.
		/// </summary>
		static CacheBuster()
		{
			_output = new ConsoleOutput();
			AssetFiles = new List<Asset>();
			SourceFiles = new List<Asset>();
			OutputExclusionsToConsole = false;
		}

		/// <summary>
		/// Can be replaced before Go to redirect messages, because Go passes the value read at that
		/// moment to FileManager.
		/// </summary>
		public static IOutput Output
		{
			get { return _output; }
			set { _output = value; }
		}

		public static CommandType Command { get; internal set; }
		public static List<string> AssetFolderPaths { get; internal set; }
		public static List<string> ExcludedAssetFolderPaths { get; internal set; }
		public static string AssetRootPath { get; internal set; }
		public static string SourceRootPath { get; internal set; }
		public static List<string> SourceFolderPaths { get; internal set; }
		public static List<string> ExcludedSourceFolderPaths { get; internal set; }
		public static List<string> AssetFilePathsFilter { get; internal set; }
		public static Filter AssetFilePathsFilterType { get; internal set; }
		public static List<string> AssetFileNamesFilter { get; internal set; }
		public static Filter AssetFileNamesFilterType { get; internal set; }
		public static List<string> AssetFileExtensionsFilter { get; internal set; }
		public static Filter AssetFileExtensionsFilterType { get; internal set; }
		public static List<string> SourceFilePathsFilter { get; internal set; }
		public static Filter SourceFilePathsFilterType { get; internal set; }
		public static List<string> SourceFileNamesFilter { get; internal set; }
		public static Filter SourceFileNamesFilterType { get; internal set; }
		public static List<string> SourceFileExtensionsFilter { get; internal set; }
		public static Filter SourceFileExtensionsFilterType { get; internal set; }
		public static List<string> IncludedDomainNames { get; internal set; }
		public static bool DeleteOldFileVersions { get; internal set; }
		internal static bool OutputExclusionsToConsole { get; set; }

		/// <summary>
		/// Settings come in layers: ResetArguments applies defaults and app settings, then each
		/// recognized switch overrides them, and a switch given twice keeps its last value. Returns
		/// validation messages, where an empty list means the settings passed every check.
		/// </summary>
		public static List<string> ProcessCommandLineArguments(string[] arguments)
		{
			ResetArguments();
			// A single argument may hold a whole command line. It is split only when at least two
			// different known switches appear in it, each after a space; repeats of one switch
			// count once, so such text stays whole.
			if (arguments.Length == 1)
			{
				var argument = " " + arguments[0].Trim();
				List<string> validArguments = new List<string>
					                              {
						                              "-c:", "-arfp:", "-srfp:", "-afp:", "-eafp:", "-iafp:", "-sfp:", "-esfp:", "-isfp:", "-i:", "-d:",
						                              "-afpf:", "-afpft:", "-afnf:", "-afnft:", "-afef:", "-afeft:", "-sfpf:", "-sfpft:", "-sfnf:", "-sfnft:", "-sfef:", "-sfeft:"
					                              };
				var count = validArguments.Count(prefix => argument.Contains(" " + prefix));
				if (count > 1)
				{
					// The text is split at each space and dash that start a known switch, and the
					// dash is put back on each piece so every piece looks like a normal "-x:value"
					// argument again. For example, " -afp:a -sfp:b" becomes "-afp:a" and "-sfp:b",
					// while a space or dash inside a path stays in its value.
					arguments = Regex.Split(argument, " -(?=(?:" + string.Join("|", validArguments.Select(prefix => Regex.Escape(prefix.Substring(1)))) + "))").Where(piece => piece.Length > 0).ToArray();
					for (int i = 0; i < arguments.Length; i++)
						arguments[i] = "-" + arguments[i];
				}
			}
			// Every switch ends in a colon, so at most one StartsWith test below matches an
			// argument; '-afpf:x' does not start with '-afp:'. Arguments matching no switch are
			// ignored.
			foreach (var argument in arguments.Select(argument => argument.Trim()))
			{
				if (argument.StartsWith("-c:"))
				{
					CommandType commandType;
					// Enum.TryParse accepts a member name or a number; text that fails to parse
					// leaves the value already set.
					if (Enum.TryParse(argument.Substring(3), out commandType))
						Command = commandType;
				}
				if (argument.StartsWith("-arfp:"))
					AssetRootPath = FileManager.GetDirectoryPath(argument.Substring(6).Trim());
				if (argument.StartsWith("-srfp:"))
					SourceRootPath = FileManager.GetDirectoryPath(argument.Substring(6).Trim());
				if (argument.StartsWith("-afp:"))
					AssetFolderPaths = ProcessFilePathArguments(argument.Substring(5), PathType.Directory);
				if (argument.StartsWith("-eafp:"))
					ExcludedAssetFolderPaths = ProcessFilePathArguments(argument.Substring(6), PathType.Directory);
				if (argument.StartsWith("-sfp:"))
					SourceFolderPaths = ProcessFilePathArguments(argument.Substring(5), PathType.Directory);
				if (argument.StartsWith("-esfp:"))
					ExcludedSourceFolderPaths = ProcessFilePathArguments(argument.Substring(6), PathType.Directory);
				if (argument.StartsWith("-afpf:"))
					AssetFilePathsFilter = ProcessFilePathArguments(argument.Substring(6));
				if (argument.StartsWith("-afpft:"))
				{
					Filter filterType;
					// Filter types parse the same way as -c:, so '1' or 'Include' selects Include.
					if (Enum.TryParse(argument.Substring(7), out filterType))
						AssetFilePathsFilterType = filterType;
				}
				if (argument.StartsWith("-afnf:"))
					AssetFileNamesFilter = ProcessFilePathArguments(argument.Substring(6));
				if (argument.StartsWith("-afnft:"))
				{
					Filter filterType;
					if (Enum.TryParse(argument.Substring(7), out filterType))
						AssetFileNamesFilterType = filterType;
				}
				if (argument.StartsWith("-afef:"))
					AssetFileExtensionsFilter = ProcessFilePathArguments(argument.Substring(6), PathType.Extension);
				if (argument.StartsWith("-afeft:"))
				{
					Filter filterType;
					if (Enum.TryParse(argument.Substring(7), out filterType))
						AssetFileExtensionsFilterType = filterType;
				}
				if (argument.StartsWith("-sfpf:"))
					SourceFilePathsFilter = ProcessFilePathArguments(argument.Substring(6));
				if (argument.StartsWith("-sfpft:"))
				{
					Filter filterType;
					if (Enum.TryParse(argument.Substring(7), out filterType))
						SourceFilePathsFilterType = filterType;
				}
				if (argument.StartsWith("-sfnf:"))
					SourceFileNamesFilter = ProcessFilePathArguments(argument.Substring(6));
				if (argument.StartsWith("-sfnft:"))
				{
					Filter filterType;
					if (Enum.TryParse(argument.Substring(7), out filterType))
						SourceFileNamesFilterType = filterType;
				}
				if (argument.StartsWith("-sfef:"))
					SourceFileExtensionsFilter = ProcessFilePathArguments(argument.Substring(6), PathType.Extension);
				if (argument.StartsWith("-sfeft:"))
				{
					Filter filterType;
					if (Enum.TryParse(argument.Substring(7), out filterType))
						SourceFileExtensionsFilterType = filterType;
				}

				if (argument.StartsWith("-i:"))
					IncludedDomainNames = ProcessFilePathArguments(argument.Substring(3));
				// Only the exact value '1' turns deletion on; any other value, including 'true',
				// turns it off.
				if (argument.StartsWith("-d:"))
					DeleteOldFileVersions = argument.Substring(3).Trim() == "1";
			}
			// Token expansion waits until every switch has been applied, so it sees the final root
			// paths whatever order -arfp: and -srfp: came in. Name and extension filters are not
			// expanded.
			UpdatePaths(AssetFolderPaths);
			UpdatePaths(SourceFolderPaths);
			UpdatePaths(ExcludedAssetFolderPaths);
			UpdatePaths(ExcludedSourceFolderPaths);
			UpdatePaths(AssetFilePathsFilter);
			UpdatePaths(SourceFilePathsFilter);
			return ValidateArguments();
		}

		/// <summary>
		/// Replaces %AssetRootPath% and %SourceRootPath% tokens in place in the given list. A token
		/// whose root path is empty or whitespace is left in the text as written.
		/// </summary>
		private static void UpdatePaths(List<string> paths)
		{
			for (int i = 0; i < paths.Count; i++)
			{
				var path = paths[i];
				if (!string.IsNullOrWhiteSpace(AssetRootPath))
				{
					// The form with a trailing directory separator is replaced first, so the
					// separator after the token is taken away along with it. Only then is a bare
					// token replaced.
					path = path.Replace("%AssetRootPath%" + Path.DirectorySeparatorChar, AssetRootPath);
					path = path.Replace("%AssetRootPath%", AssetRootPath);
				}
				if (!string.IsNullOrWhiteSpace(SourceRootPath))
				{
					path = path.Replace("%SourceRootPath%" + Path.DirectorySeparatorChar, SourceRootPath);
					path = path.Replace("%SourceRootPath%", SourceRootPath);
				}
				paths[i] = path;
			}
		}

		/// <summary>
		/// Help text; the 0 and 1 shown for -c: and the filter types are the numeric values of
		/// CommandType and Filter.
		/// </summary>
		public static string GetConsoleArguments()
		{
			var sb = new StringBuilder();
			sb.AppendLine("Example usage: BrowserCacheBustingConsole.exe -afp:c:\\dev\\web\\assets -srfp:c:\\dev\\web -sfp:c:\\dev\\web -afef:swf,fla -esfp:c:\\dev\\web\\bin");
			sb.AppendLine();

			sb.AppendLine("   -c:     0 = Cache Bust (DEFAULT)");
			sb.AppendLine("           1 = Get unique asset and source file extensions");
			sb.AppendLine("   -afp:   Asset folder paths (REQUIRED, comma delimited)");
			sb.AppendLine("   -sfp:   Source folder paths (REQUIRED, comma delimited)");
			sb.AppendLine("   -srfp:  Source root folder path (REQUIRED)");
			sb.AppendLine("   -arfp:  Asset root folder path");
			sb.AppendLine("   -eafp:  Excluded asset folder paths (comma delimited)");
			sb.AppendLine("   -esfp:  Excluded source folder paths (comma delimited)");
			sb.AppendLine("   -afpf:  Asset File paths filter (comma delimited)");
			sb.AppendLine("   -afpft: 0 = Asset File paths filter type - Exclude (DEFAULT)");
			sb.AppendLine("           1 = Asset File paths filter type - Include");
			sb.AppendLine("   -afnf:  Asset File names filter (comma delimited)");
			sb.AppendLine("   -afnft: 0 = Asset File names filter type - Exclude (DEFAULT)");
			sb.AppendLine("           1 = Asset File names filter type - Include");
			sb.AppendLine("   -afef:  Asset File extensions filter (comma delimited)");
			sb.AppendLine("   -afeft: 0 = Asset File extensions filter type - Exclude (DEFAULT)");
			sb.AppendLine("           1 = Asset File extensions filter type - Include");
			sb.AppendLine("   -sfpf:  Source File paths filter (comma delimited)");
			sb.AppendLine("   -sfpft: 0 = Source File paths filter type - Exclude (DEFAULT)");
			sb.AppendLine("           1 = Source File paths filter type - Include");
			sb.AppendLine("   -sfnf:  Source File names filter (comma delimited)");
			sb.AppendLine("   -sfnft: 0 = Source File names filter type - Exclude (DEFAULT)");
			sb.AppendLine("           1 = Source File names filter type - Include");
			sb.AppendLine("   -sfef:  Source File extensions filter (comma delimited)");
			sb.AppendLine("   -sfeft: 0 = Source File extensions filter type - Exclude (DEFAULT)");
			sb.AppendLine("           1 = Source File extensions filter type - Include");
			sb.AppendLine("   -d:     0 = Keep old asset file versions (DEFAULT)");
			sb.AppendLine("           1 = Delete old asset file versions");
			sb.AppendLine("   -i:     Included domain names (comma delimited)");
			sb.AppendLine();
			return sb.ToString();
		}

		/// <summary>
		/// Validates again rather than relying on an earlier ProcessCommandLineArguments result, so
		/// nothing runs while any problem remains. Any command other than CacheBust, including a
		/// number TryParse accepted outside the declared values, runs the extension listing.
		/// </summary>
		public static void Go()
		{
			FileManager.Output = Output;
			var problems = ValidateArguments();
			if (problems.Count > 0)
			{
				foreach (var problem in problems)
					Output.WriteLine(problem);
			}
			else if (Command == CommandType.CacheBust)
				CacheBust();
		    else
			    AnalyzeUniqueFileExtensions();
		}

		/// <summary>
		/// Every setting first gets its default and is then overridden by a non-blank app setting
		/// of the same name. App setting values go through the same parsing as the matching
		/// switches, so the config file and the command line accept the same formats.
		/// </summary>
		internal static void ResetArguments()
		{
			Command = DefaultCommandType;
			AssetRootPath = string.Empty;
			SourceRootPath = string.Empty;
			AssetFolderPaths = new List<string>();
			ExcludedAssetFolderPaths = new List<string>();
			SourceFolderPaths = new List<string>();
			ExcludedSourceFolderPaths = new List<string>();
			AssetFilePathsFilter = new List<string>();
			AssetFilePathsFilterType = Filter.Exclude;
			AssetFileNamesFilter = new List<string>();
			AssetFileNamesFilterType = Filter.Exclude;
			AssetFileExtensionsFilter = new List<string>();
			AssetFileExtensionsFilterType = Filter.Exclude;
			SourceFilePathsFilter = new List<string>();
			SourceFilePathsFilterType = Filter.Exclude;
			SourceFileNamesFilter = new List<string>();
			SourceFileNamesFilterType = Filter.Exclude;
			SourceFileExtensionsFilter = new List<string>();
			SourceFileExtensionsFilterType = Filter.Exclude;
			IncludedDomainNames = new List<string>();
			DeleteOldFileVersions = false;

			CommandType commandType;
			if (!string.IsNullOrWhiteSpace(System.Configuration.ConfigurationManager.AppSettings["Command"]))
				if (Enum.TryParse(System.Configuration.ConfigurationManager.AppSettings["Command"], out commandType))
					Command = commandType;
			if (!string.IsNullOrWhiteSpace(System.Configuration.ConfigurationManager.AppSettings["AssetRootPath"]))
				AssetRootPath = FileManager.GetDirectoryPath(System.Configuration.ConfigurationManager.AppSettings["AssetRootPath"].Trim());
			if (!string.IsNullOrWhiteSpace(System.Configuration.ConfigurationManager.AppSettings["SourceRootPath"]))
				SourceRootPath = FileManager.GetDirectoryPath(System.Configuration.ConfigurationManager.AppSettings["SourceRootPath"].Trim());
			if (!string.IsNullOrWhiteSpace(System.Configuration.ConfigurationManager.AppSettings["AssetFolderPaths"]))
				AssetFolderPaths = ProcessFilePathArguments(System.Configuration.ConfigurationManager.AppSettings["AssetFolderPaths"].Trim(), PathType.Directory);
			if (!string.IsNullOrWhiteSpace(System.Configuration.ConfigurationManager.AppSettings["ExcludedAssetFolderPaths"]))
				ExcludedAssetFolderPaths = ProcessFilePathArguments(System.Configuration.ConfigurationManager.AppSettings["ExcludedAssetFolderPaths"].Trim(), PathType.Directory);
			if (!string.IsNullOrWhiteSpace(System.Configuration.ConfigurationManager.AppSettings["SourceFolderPaths"]))
				SourceFolderPaths = ProcessFilePathArguments(System.Configuration.ConfigurationManager.AppSettings["SourceFolderPaths"].Trim(), PathType.Directory);
			if (!string.IsNullOrWhiteSpace(System.Configuration.ConfigurationManager.AppSettings["ExcludedSourceFolderPaths"]))
				ExcludedSourceFolderPaths = ProcessFilePathArguments(System.Configuration.ConfigurationManager.AppSettings["ExcludedSourceFolderPaths"].Trim(), PathType.Directory);
			if (!string.IsNullOrWhiteSpace(System.Configuration.ConfigurationManager.AppSettings["AssetFilePathsFilter"]))
				AssetFilePathsFilter = ProcessFilePathArguments(System.Configuration.ConfigurationManager.AppSettings["AssetFilePathsFilter"].Trim());
			Filter filterType;
			if (!string.IsNullOrWhiteSpace(System.Configuration.ConfigurationManager.AppSettings["AssetFilePathsFilterType"]))
				if (Enum.TryParse(System.Configuration.ConfigurationManager.AppSettings["AssetFilePathsFilterType"].Trim(), out filterType))
					AssetFilePathsFilterType = filterType;
			if (!string.IsNullOrWhiteSpace(System.Configuration.ConfigurationManager.AppSettings["AssetFileNamesFilter"]))
				AssetFileNamesFilter = ProcessFilePathArguments(System.Configuration.ConfigurationManager.AppSettings["AssetFileNamesFilter"].Trim());
			if (!string.IsNullOrWhiteSpace(System.Configuration.ConfigurationManager.AppSettings["AssetFileNamesFilterType"]))
				if (Enum.TryParse(System.Configuration.ConfigurationManager.AppSettings["AssetFileNamesFilterType"].Trim(), out filterType))
					AssetFileNamesFilterType = filterType;
			if (!string.IsNullOrWhiteSpace(System.Configuration.ConfigurationManager.AppSettings["AssetFileExtensionsFilter"]))
				AssetFileExtensionsFilter = ProcessFilePathArguments(System.Configuration.ConfigurationManager.AppSettings["AssetFileExtensionsFilter"].Trim(), PathType.Extension);
			if (!string.IsNullOrWhiteSpace(System.Configuration.ConfigurationManager.AppSettings["AssetFileExtensionsFilterType"]))
				if (Enum.TryParse(System.Configuration.ConfigurationManager.AppSettings["AssetFileExtensionsFilterType"].Trim(), out filterType))
					AssetFileExtensionsFilterType = filterType;
			if (!string.IsNullOrWhiteSpace(System.Configuration.ConfigurationManager.AppSettings["SourceFilePathsFilter"]))
				SourceFilePathsFilter = ProcessFilePathArguments(System.Configuration.ConfigurationManager.AppSettings["SourceFilePathsFilter"].Trim());
			if (!string.IsNullOrWhiteSpace(System.Configuration.ConfigurationManager.AppSettings["SourceFilePathsFilterType"]))
				if (Enum.TryParse(System.Configuration.ConfigurationManager.AppSettings["SourceFilePathsFilterType"].Trim(), out filterType))
					SourceFilePathsFilterType = filterType;
			if (!string.IsNullOrWhiteSpace(System.Configuration.ConfigurationManager.AppSettings["SourceFileNamesFilter"]))
				SourceFileNamesFilter = ProcessFilePathArguments(System.Configuration.ConfigurationManager.AppSettings["SourceFileNamesFilter"].Trim());
			if (!string.IsNullOrWhiteSpace(System.Configuration.ConfigurationManager.AppSettings["SourceFileNamesFilterType"]))
				if (Enum.TryParse(System.Configuration.ConfigurationManager.AppSettings["SourceFileNamesFilterType"].Trim(), out filterType))
					SourceFileNamesFilterType = filterType;
			if (!string.IsNullOrWhiteSpace(System.Configuration.ConfigurationManager.AppSettings["SourceFileExtensionsFilter"]))
				SourceFileExtensionsFilter = ProcessFilePathArguments(System.Configuration.ConfigurationManager.AppSettings["SourceFileExtensionsFilter"].Trim(), PathType.Extension);
			if (!string.IsNullOrWhiteSpace(System.Configuration.ConfigurationManager.AppSettings["SourceFileExtensionsFilterType"]))
				if (Enum.TryParse(System.Configuration.ConfigurationManager.AppSettings["SourceFileExtensionsFilterType"].Trim(), out filterType))
					SourceFileExtensionsFilterType = filterType;
			if (!string.IsNullOrWhiteSpace(System.Configuration.ConfigurationManager.AppSettings["IncludedDomainNames"]))
				IncludedDomainNames = ProcessFilePathArguments(System.Configuration.ConfigurationManager.AppSettings["IncludedDomainNames"].Trim());
			if (!string.IsNullOrWhiteSpace(System.Configuration.ConfigurationManager.AppSettings["DeleteOldFileVersions"]))
				DeleteOldFileVersions = System.Configuration.ConfigurationManager.AppSettings["DeleteOldFileVersions"].Trim() == "1";
		}

		internal static void FindAssetAndSourceFiles()
		{
			FindAssetFiles();
			FindSourceFiles();
		}

		/// <summary>
		/// Asset searches pass true to FindFiles and source searches pass false; both take the same
		/// kind of folder, exclusion and filter settings.
		/// </summary>
		internal static void FindAssetFiles()
		{
			var fileSearchData = new FileSearchData
				                     {
					                     FolderPaths = AssetFolderPaths,
					                     ExcludedFolderPaths = ExcludedAssetFolderPaths,
					                     FilePathsFilter = AssetFilePathsFilter,
					                     FilePathsFilterType = AssetFilePathsFilterType,
					                     FileExtensionsFilter = AssetFileExtensionsFilter,
					                     FileExtensionsFilterType = AssetFileExtensionsFilterType,
					                     FileNamesFilter = AssetFileNamesFilter,
					                     FileNamesFilterType = AssetFileNamesFilterType
				                     };
			AssetFiles = FileManager.FindFiles(fileSearchData, true);
		}

		internal static void FindSourceFiles()
		{
			var fileSearchData = new FileSearchData
				                     {
					                     FolderPaths = SourceFolderPaths,
					                     ExcludedFolderPaths = ExcludedSourceFolderPaths,
					                     FilePathsFilter = SourceFilePathsFilter,
					                     FilePathsFilterType = SourceFilePathsFilterType,
					                     FileNamesFilter = SourceFileNamesFilter,
					                     FileNamesFilterType = SourceFileNamesFilterType,
					                     FileExtensionsFilter = SourceFileExtensionsFilter,
					                     FileExtensionsFilterType = SourceFileExtensionsFilterType
				                     };
			SourceFiles = FileManager.FindFiles(fileSearchData, false);
		}

		/// <summary>
		/// Order matters: assets must be found and copied before any source is rewritten, because
		/// UpdateSourceFiles only acts on assets that HashAssets marked Changed.
		/// </summary>
		internal static void CacheBust()
		{
			_numberOfAssetFilesDeleted = 0;
			_numberOfAssetFilesRenamed = 0;
			_numberOfSourceFilesUpdated = 0;
			_stopwatch = Stopwatch.StartNew();
			FindAssetAndSourceFiles();
			HashAssets();
			// Sources are found a second time after hashing, so the list is built after the copies
			// and deletions HashAssets made; a copy placed inside a source folder can then appear
			// here and is handled by UpdateSourceFiles.
			FindSourceFiles();
			UpdateSourceFiles();
			_stopwatch.Stop();
			Output.WriteLine("Cache busting is complete.");
			Output.WriteLine(string.Format("Total execution time in seconds: {0}", _stopwatch.Elapsed.TotalSeconds.ToString("N2")));
			Output.WriteLine(string.Format("Number of asset files renamed: {0}", _numberOfAssetFilesRenamed));
			Output.WriteLine(string.Format("Number of asset files deleted: {0}", _numberOfAssetFilesDeleted));
			Output.WriteLine(string.Format("Number of source files updated: {0}", _numberOfSourceFilesUpdated));
        }

		/// <summary>
		/// Runs only the listing: each folder set is searched with its own filters and FileManager
		/// reports its unique extensions under the given heading. No file is copied, deleted or
		/// written.
		/// </summary>
		internal static void AnalyzeUniqueFileExtensions()
		{
			var fileSearchData = new FileSearchData
				                     {
					                     FolderPaths = AssetFolderPaths,
					                     ExcludedFolderPaths = ExcludedAssetFolderPaths,
					                     FilePathsFilter = AssetFilePathsFilter,
					                     FilePathsFilterType = AssetFilePathsFilterType,
					                     FileExtensionsFilter = AssetFileExtensionsFilter,
					                     FileExtensionsFilterType = AssetFileExtensionsFilterType,
					                     FileNamesFilter = AssetFileNamesFilter,
					                     FileNamesFilterType = AssetFileNamesFilterType
				                     };
			FileManager.FindUniqueFileExtensions(fileSearchData, "Asset folders unique extensions:");

			fileSearchData = new FileSearchData
				                 {
					                 FolderPaths = SourceFolderPaths,
					                 ExcludedFolderPaths = ExcludedSourceFolderPaths,
					                 FilePathsFilter = SourceFilePathsFilter,
					                 FilePathsFilterType = SourceFilePathsFilterType,
					                 FileNamesFilter = SourceFileNamesFilter,
					                 FileNamesFilterType = SourceFileNamesFilterType,
					                 FileExtensionsFilter = SourceFileExtensionsFilter,
					                 FileExtensionsFilterType = SourceFileExtensionsFilterType
				                 };
			FileManager.FindUniqueFileExtensions(fileSearchData, "Source folders unique extensions:");
		}

		/// <summary>
		/// Splits a comma-separated value into a new list and drops empty entries, so 'a,,b' gives
		/// two items and blank input gives none; entries are not trimmed. Directory entries go
		/// through FileManager.GetDirectoryPath, and extension entries gain a leading dot when they
		/// lack one, so 'swf,.fla' becomes '.swf' and '.fla'.
		/// </summary>
		internal static List<string> ProcessFilePathArguments(string argument, PathType pathType = PathType.File)
		{
			var paths = string.IsNullOrWhiteSpace(argument) ? new List<string>() : argument.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
			if (pathType == PathType.Directory)
				for (int i = 0; i < paths.Count; i++)
					paths[i] = FileManager.GetDirectoryPath(paths[i]);
			if (pathType == PathType.Extension)
				for (int i = 0; i < paths.Count; i++)
				{
					if (!paths[i].StartsWith("."))
						paths[i] = "." + paths[i];
				}
			return paths;
		}

		/// <summary>
		/// Collects every problem rather than stopping at the first. A missing source root, or an
		/// empty asset or source folder list, gives a 'must specify' message. Each root or folder
		/// path that is given but is not an existing directory gives its own message naming the
		/// switch. Filter lists and domain names are not checked.
		/// </summary>
		internal static List<string> ValidateArguments()
		{
			var errors = new List<string>();
			if (string.IsNullOrWhiteSpace(SourceRootPath))
				errors.Add("You must specify a source root path using the -srfp: argument.");
			if (AssetFolderPaths.Count == 0)
				errors.Add("You must specify at least one asset file path using the -afp: argument.");
			if (SourceFolderPaths.Count == 0)
				errors.Add("You must specify at least one source file path using the -sfp: argument.");
			if (!string.IsNullOrWhiteSpace(AssetRootPath))
				errors.AddRange(ValidateFilePaths("-arfp:", new[] { AssetRootPath }));
			if (!string.IsNullOrWhiteSpace(SourceRootPath))
				errors.AddRange(ValidateFilePaths("-srfp:", new[] { SourceRootPath }));
			errors.AddRange(ValidateFilePaths("-afp:", AssetFolderPaths));
			errors.AddRange(ValidateFilePaths("-eafp:", ExcludedAssetFolderPaths));
			errors.AddRange(ValidateFilePaths("-sfp:", SourceFolderPaths));
			errors.AddRange(ValidateFilePaths("-esfp:", ExcludedSourceFolderPaths));
			return errors;
		}

		/// <summary>
		/// Yields one message for each path where Directory.Exists is false; the query runs lazily,
		/// when the caller enumerates it.
		/// </summary>
		internal static IEnumerable<string> ValidateFilePaths(string argument, IEnumerable<string> filePaths)
		{
			return filePaths.Where(c => !Directory.Exists(c)).Select(filePath => string.Format("The file path '{0}' used for command line argument {1} does not exist.", filePath, argument));
		}

		/// <summary>
		/// Yields one message for each path that does not begin with SourceRootPath by plain string
		/// prefix; with no source root set, it reports nothing.
		/// </summary>
		internal static IEnumerable<string> ValidateSourceFilePaths(string argument, IEnumerable<string> filePaths)
		{
			if (string.IsNullOrWhiteSpace(SourceRootPath))
				return new string[] { };
			return filePaths.Where(c => !c.StartsWith(SourceRootPath)).Select(filePath => string.Format("The file path '{0}' used for command line argument {1} is not a child of the source root path -sfp.", filePath, argument));
		}

		/// <summary>
		/// Copies rather than moves, so the original stays until the copy has succeeded. The
		/// original is then deleted only when DeleteOldFileVersions is set.
		/// </summary>
		internal static void HashAssets()
		{
			Output.WriteLine();
			Output.WriteLine("HASHING ASSETS.");
            foreach (var file in AssetFiles)
            {
                // An asset with no new hash or new path, or whose new path equals the old one
                // ignoring case, needs no copy and stays unmarked.
                if (string.IsNullOrWhiteSpace(file.NewHash) || string.IsNullOrWhiteSpace(file.NewFilePath) || string.Equals(file.OriginalFilePath, file.NewFilePath, StringComparison.CurrentCultureIgnoreCase))
                    continue;
                // An existing target is left as it is and the asset is not marked Changed, so
                // UpdateSourceFiles rewrites no reference to it in this run.
                if (File.Exists(file.NewFilePath))
                {
                    continue;
                }
                File.Copy(file.OriginalFilePath, file.NewFilePath);
                Output.WriteLine(string.Format("Renaming file '{0}' to '{1}'.", file.OriginalFilePath, file.NewFilePath));
                file.Changed = true;
                _numberOfAssetFilesRenamed++;
                if (DeleteOldFileVersions)
                {
                    _numberOfAssetFilesDeleted++;
                    File.Delete(file.OriginalFilePath);
                    Output.WriteLine(string.Format("Deleting file '{0}'.", file.OriginalFilePath));
                }

            }
		}

		/// <summary>
		/// For each source file, every occurrence of a Changed asset's old file name is checked.
		/// Where the text around it resolves to that asset's directory, only the name is swapped
		/// for the new one. A file is written back only if its text changed.
		/// </summary>
		internal static void UpdateSourceFiles()
		{
			Output.WriteLine();
			Output.WriteLine("UPDATING SOURCE FILES.");
			foreach (var sourceFile in SourceFiles)
			{
				var isOriginalFilePath = true;
				// A source file that is the new copy of a renamed asset is repointed: its text is
				// read from the copy and written back to it, but relative references resolve from
				// the asset's original location.
				if (AssetFiles.Any(c => c.Changed && string.Equals(c.NewFilePath, sourceFile.OriginalFilePath, StringComparison.CurrentCultureIgnoreCase)))
				{
					var assetFile = AssetFiles.First(c => string.Equals(c.NewFilePath, sourceFile.OriginalFilePath, StringComparison.CurrentCultureIgnoreCase));
					sourceFile.OriginalFilePath = assetFile.OriginalFilePath;
					sourceFile.NewFilePath = assetFile.NewFilePath;
					isOriginalFilePath = false;
				}
				Output.WriteLine(string.Format("Checking source file '{0}'.", isOriginalFilePath ? sourceFile.OriginalFilePath : sourceFile.NewFilePath));
				var oldContent = File.ReadAllText(isOriginalFilePath ? sourceFile.OriginalFilePath : sourceFile.NewFilePath);
				var content = oldContent;
				foreach (var assetFile in AssetFiles.Where(c => c.Changed))
				{
					if (string.Equals(assetFile.OriginalFilePath, assetFile.NewFilePath, StringComparison.CurrentCultureIgnoreCase))
						continue;
					var originalFileInfo = new FileInfo(assetFile.OriginalFilePath);
					// The search ignores case, so 'Logo.PNG' in the text matches an asset named
					// 'logo.png'.
					var index = content.IndexOf(originalFileInfo.Name, StringComparison.CurrentCultureIgnoreCase);
					while (index != -1)
					{
						// The text just before and just after the name is taken up to the nearest
						// delimiter. For url(../img/logo.png?v=2), the text before is '../img/'
						// and the text after is empty, because '(' and '?' both stop the scan.
						var pathBefore = GetPathBefore(content, index - 1);
						var pathAfter = GetPathAfter(content, index + originalFileInfo.Name.Length);
						// The unmodified prefix is kept for the log message, since CheckHost may
						// strip the scheme and host from pathBefore.
						var path = pathBefore;
						// References to a host that is not in IncludedDomainNames are skipped, and
						// the search moves on past this position.
						if (!CheckHost(ref pathBefore))
						{
							index = content.IndexOf(originalFileInfo.Name, index + 1, StringComparison.CurrentCultureIgnoreCase);
							continue;
						}
						// Anything after the name other than whitespace means a different file.
						// For 'app.js.map', '.map' follows 'app.js', the combined text differs
						// from the name, and the match is skipped.
						var newLocation = (originalFileInfo.Name + pathAfter).Trim();
						if (!string.Equals(originalFileInfo.Name, newLocation, StringComparison.CurrentCultureIgnoreCase))
                        {
                            index = content.IndexOf(originalFileInfo.Name, index + 1, StringComparison.CurrentCultureIgnoreCase);
							continue;
						}
						var originalFilePath = sourceFile.OriginalFilePath;
						// Site-rooted references, including ones that CheckHost reduced to '/js/',
						// resolve from the source root rather than from the source file's own
						// folder.
						if (pathBefore.StartsWith("/") || pathBefore.StartsWith("~/"))
							originalFilePath = SourceRootPath;
						// The directory the reference points to must equal the asset's own
						// directory; a file with the same name elsewhere is left alone.
						if (!IsPathValid(pathBefore, originalFilePath, assetFile))
						{
							index = content.IndexOf(originalFileInfo.Name, index + 1, StringComparison.CurrentCultureIgnoreCase);
							continue;
						}
						var newFileInfo = new FileInfo(assetFile.NewFilePath);
						// Only the file name is cut out and replaced, so the path before it and
						// any query string after it keep their exact text.
						var contentBefore = content.Substring(0, index);
						var contentAfter = content.Substring(index + originalFileInfo.Name.Length);
						content = contentBefore + newFileInfo.Name + contentAfter;
						Output.WriteLine(string.Format("Replacing '{0}' with '{1}'.", path + newLocation, path + newFileInfo.Name));
						// Searching resumes one character after the replaced position, in the
						// updated text.
						index = content.IndexOf(originalFileInfo.Name, index + 1, StringComparison.CurrentCultureIgnoreCase);
					}
				}
				// Ordinal comparison; when no reference changed, the file is neither written nor
				// counted.
				if (string.Equals(content, oldContent))
					continue;
				// A repointed copy is written at its new path; every other source file is
				// overwritten in place.
				if (!string.IsNullOrWhiteSpace(sourceFile.NewFilePath))
					File.WriteAllText(sourceFile.NewFilePath, content);
				else
					File.WriteAllText(sourceFile.OriginalFilePath, content);
				Output.WriteLine(string.Format("Updating source file '{0}'.", !string.IsNullOrWhiteSpace(sourceFile.NewFilePath) ? sourceFile.NewFilePath : sourceFile.OriginalFilePath));
				_numberOfSourceFilesUpdated++;
			}
		}

		/// <summary>
		/// Walks backward from startIndex and collects characters until a delimiter (a quote,
		/// bracket, brace, parenthesis, space, comma, colon or semicolon) or the start of the text.
		/// A startIndex of -1, as when the name begins the text, returns an empty string.
		/// </summary>
		private static string GetPathBefore(string fileContent, int startIndex)
		{
			var breakCharacters = new[] { '<', '>', '{', '"', '\'', '(', ' ', ',', ':', ';' };
			var path = string.Empty;
			while (startIndex >= 0)
			{
				var currentCharacter = fileContent[startIndex];
				if (breakCharacters.Any(c => c == currentCharacter))
					break;
				path = currentCharacter + path;
				startIndex--;
			}
			return path;
		}

		/// <summary>
		/// Walks forward from startIndex and collects characters until a delimiter or the end of
		/// the text. '?' counts as a delimiter here, so a query string after the file name is not
		/// part of the result.
		/// </summary>
		private static string GetPathAfter(string fileContent, int startIndex)
		{
			var breakCharacters = new[] { '<', '>', '}', '"', '\'', ')', ';', ' ', ',', '?' };
			var path = string.Empty;
			while (startIndex < fileContent.Length)
			{
				var currentCharacter = fileContent[startIndex];
				if (breakCharacters.Any(c => c == currentCharacter))
					break;
				path = path + currentCharacter;
				startIndex++;
			}
			return path;
		}

		/// <summary>
		/// Returns false only for a reference with an explicit host that is not in
		/// IncludedDomainNames, compared ignoring case; when that list is empty, every such
		/// reference is skipped. For an allowed host, the scheme and host are removed in place, so
		/// '//host/js/' becomes '/js/' and is later treated as site-rooted. A prefix with no host
		/// returns true unchanged.
		/// </summary>
		private static bool CheckHost(ref string pathBefore)
		{
			string host = string.Empty;
			if (pathBefore.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
				host = pathBefore.Substring("http://".Length);
			if (pathBefore.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
				host = pathBefore.Substring("https://".Length);
			if (pathBefore.StartsWith("//", StringComparison.OrdinalIgnoreCase))
				host = pathBefore.Substring("//".Length);
			if (!string.IsNullOrWhiteSpace(host) && host.Contains("/"))
			{
				host = host.Substring(0, host.IndexOf("/"));
				if (!IncludedDomainNames.Any(c => string.Equals(c, host, StringComparison.CurrentCultureIgnoreCase)))
					return false;
				pathBefore = pathBefore.Substring(pathBefore.IndexOf(host) + host.Length);
			}
			return true;
		}

		/// <summary>
		/// Resolves the reference's directory part against the folder of originalFilePath and
		/// compares the result with the asset's directory; both sides are normalized by
		/// FileManager.GetDirectoryPath and compared ignoring case. On Windows, from
		/// C:\web\css\site.css the prefix '../img/' splits into '..' and 'img', so the parts C:,
		/// web, css lose css and gain img, giving C:\web\img.
		/// </summary>
		private static bool IsPathValid(string pathBefore, string originalFilePath, Asset asset)
		{
			var paths = pathBefore.Split(new[] { "/", @"\" }, StringSplitOptions.RemoveEmptyEntries).ToList();
			// Everything after the last directory separator is dropped, which leaves the
			// containing directory of a file path.
			var sourcePath = originalFilePath.Substring(0, originalFilePath.LastIndexOf(Path.DirectorySeparatorChar));
			var sourcePaths = sourcePath.Split(new[] { "/", @"\" }, StringSplitOptions.RemoveEmptyEntries).ToList();
			// A leading '~' segment only marks a site-rooted path and is dropped; the caller has
			// already chosen the source root as the base.
			if (paths.Count > 0 && paths.First() == "~")
				paths.RemoveAt(0);
			// With no directory part, the asset must be in the directory the path is resolved
			// from: the source file's own, or the root for a site-rooted path.
			if (paths.Count == 0)
				return string.Equals(FileManager.GetDirectoryPath(asset.DirectoryPath), FileManager.GetDirectoryPath(sourcePath), StringComparison.CurrentCultureIgnoreCase);
			foreach (var p in paths)
			{
				// '..' climbs one folder and does nothing once no parts are left; '.' is ignored.
				if (p == "..")
				{
					if (sourcePaths.Count > 0)
						sourcePaths.RemoveAt(sourcePaths.Count - 1);
					continue;
				}
				if (p == ".")
					continue;
				sourcePaths.Add(p);
			}
			// An absolute path that starts with "/" gets its root back, which the split dropped.
			var combinedPath = (sourcePath.StartsWith("/") ? "/" : string.Empty) + string.Join(Path.DirectorySeparatorChar.ToString(), sourcePaths);
			return string.Equals(FileManager.GetDirectoryPath(asset.DirectoryPath), FileManager.GetDirectoryPath(combinedPath), StringComparison.CurrentCultureIgnoreCase);
		}
	}
}

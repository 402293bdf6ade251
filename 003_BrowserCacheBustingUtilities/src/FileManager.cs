using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BrowserCacheBustingUtilities;
using static BrowserCacheBustingUtilities.CacheBuster;

namespace BrowserCacheBustingUtilities
{
    internal static class FileManager
    {
        /// <summary>
        /// Marker that separates the base name from the hash; GetFileHash and GetNewFileName both
        /// search for it, so changing it orphans already stamped files.
        /// </summary>
        private const string MD5HashSuffix = "_MD5HASH_";
        /// <summary>
        /// {0} is the hash, {1} the extension with its dot, e.g. "_MD5HASH_abc.js".
        /// </summary>
        private const string MD5HashFormatString = "_MD5HASH_{0}{1}";

        /// <summary>
        /// If true, indicates that the path and name of each file excluded will be written to the Console.
        /// </summary>
        internal static bool OutputExclusionsToConsole { get; set; }

        private static IOutput _output;
        public static IOutput Output
        {
            get { return _output; }
            set { _output = value; }
        }

        /// <summary>
        /// Static class constructor
        /// </summary>
        static FileManager()
        {
            // Defaults to the console until a caller assigns another output.
            _output = new ConsoleOutput();

            // Default to not output exclusions to Console
            OutputExclusionsToConsole = false;
        } 

        /// <summary>
        /// Searches the specified folder paths for files.
        /// </summary>
        /// <returns>The files that were found and not excluded by any of the filters.</returns>
        internal static List<FileInfo> GetFiles(FileSearchData fileSearchData)
        {
            var files = new List<string>();
            var results = new List<FileInfo>();
            var folders = new List<DirectoryInfo>();

            // Each root is checked on its own; the same folder can be reached twice through
            // overlapping roots, which the duplicate checks below absorb.
            foreach (var folder in fileSearchData.FolderPaths.Select(c => new DirectoryInfo(c)))
            {
                // First verify the root folder isn't an excluded folder.
                if (fileSearchData.ExcludedFolderPaths.Any(c => GetDirectoryPath(folder.FullName).StartsWith(c, StringComparison.CurrentCultureIgnoreCase)))
                {
                    // skip this folder
                    if (OutputExclusionsToConsole)
                        Output.WriteLine(string.Format("Skipping excluded folder '{0}'.", folder.FullName));
                }
                else // if not add the folder to the list of folders that we'll search for files in
                {
                    // Each kept folder is later searched recursively, so an excluded child's files
                    // still turn up here and are dropped by the file-level exclusion check.
                    folders.Add(folder);

                    // Next, add all of the folders that are not to be excluded. (this will add the entire hierarchy.. This can be prevented explictly excluding the parent folder)
                    foreach (var childFolder in folder.GetDirectories("*.*", SearchOption.AllDirectories))
                    {
                        // GetDirectoryPath adds the trailing separator so an excluded "C:\a\b\"
                        // matches "C:\a\b" itself but not a sibling like "C:\a\bc".
                        if (fileSearchData.ExcludedFolderPaths.Any(c => GetDirectoryPath(childFolder.FullName).StartsWith(c, StringComparison.CurrentCultureIgnoreCase)))
                        {
                            // skip this folder
                            if (OutputExclusionsToConsole)
                                Output.WriteLine(string.Format("Skipping excluded folder '{0}'.", childFolder.FullName));
                        }
                        else folders.Add(childFolder);
                    }
                }
            }

            // search in all of the folders
            foreach (var folder in folders)
                foreach (var file in folder.GetFiles("*.*", SearchOption.AllDirectories))
                {
                    // don't process any files that are already in the list
                    if (files.Any(c => string.Equals(file.FullName, c, StringComparison.CurrentCultureIgnoreCase))) continue;

                    // don't process anything already in the list of results
                    if (results.Any(c => string.Equals(file.FullName, c.FullName, StringComparison.CurrentCultureIgnoreCase))) continue;

                    // First verify the file should not be excluded
                    if (fileSearchData.ExcludedFolderPaths.Any(c => file.FullName.StartsWith(c, StringComparison.CurrentCultureIgnoreCase)))
                    {
                        // skip this file
                        if (OutputExclusionsToConsole)
                            Output.WriteLine(string.Format("Skipping file '{0}' because parent directory heirarchy is excluded.", file.FullName));

                        // record that we processed this file
                        files.Add(file.FullName);
                        // The file is recorded in files so the same path reached from another
                        // folder is skipped without re-testing.
                        continue;
                    }

                    // Check for included or excluded file paths.
                    if (fileSearchData.FilePathsFilterType == Filter.Include && fileSearchData.FilePathsFilter.Count > 0)
                    {
                        // Include filters compare the full path exactly, ignoring case; an empty
                        // list means no path filtering.
                        if (!fileSearchData.FilePathsFilter.Any(c => string.Equals(file.FullName, c, StringComparison.CurrentCultureIgnoreCase)))
                        {
                            if (OutputExclusionsToConsole)
                                Output.WriteLine(string.Format("Skipping non included file '{0}'.", file.FullName));

                            // record that we processed this file
                            files.Add(file.FullName);
                            // Each rejection records the path and moves on; path, name and
                            // extension filters run in that order and the first that rejects wins.
                            continue;
                        }
                    }
                    else if (fileSearchData.FilePathsFilterType == Filter.Exclude && fileSearchData.FilePathsFilter.Count > 0)
                    {
                        if (fileSearchData.FilePathsFilter.Any(c => string.Equals(file.FullName, c, StringComparison.CurrentCultureIgnoreCase)))
                        {
                            if (OutputExclusionsToConsole)
                                Output.WriteLine(string.Format("Skipping excluded file '{0}'.", file.FullName));

                            // record that we processed this file
                            files.Add(file.FullName);
                            continue;
                        }
                    }

                    // Check for included or excluded file names.
                    if (fileSearchData.FileNamesFilterType == Filter.Include && fileSearchData.FileNamesFilter.Count > 0)
                    {
                        // Name filters match the whole file name with extension, e.g. "site.css",
                        // not a pattern.
                        if (!fileSearchData.FileNamesFilter.Any(c => string.Equals(file.Name, c, StringComparison.CurrentCultureIgnoreCase)))
                        {
                            if (OutputExclusionsToConsole)
                                Output.WriteLine(string.Format("Skipping non included file '{0}'.", file.FullName));

                            // record that we processed this file
                            files.Add(file.FullName);
                            continue;
                        }
                    }
                    else if (fileSearchData.FileNamesFilterType == Filter.Exclude && fileSearchData.FileNamesFilter.Count > 0)
                    {
                        if (fileSearchData.FileNamesFilter.Any(c => string.Equals(file.Name, c, StringComparison.CurrentCultureIgnoreCase)))
                        {
                            if (OutputExclusionsToConsole)
                                Output.WriteLine(string.Format("Skipping excluded file '{0}'.", file.FullName));

                            // record that we processed this file
                            files.Add(file.FullName);
                            continue;
                        }
                    }

                    // Check for included or excluded file extensions
                    var extension = file.Extension.ToLower();
                    // Extensions carry their leading dot after ToLower, so filter entries must be
                    // written like ".js"; a file with no extension has "" and only matches an
                    // empty entry.
                    if (fileSearchData.FileExtensionsFilterType == Filter.Include && fileSearchData.FileExtensionsFilter.Count > 0)
                    {
                        if (!fileSearchData.FileExtensionsFilter.Any(c => string.Equals(extension, c, StringComparison.CurrentCultureIgnoreCase)))
                        {
                            if (OutputExclusionsToConsole)
                                Output.WriteLine(string.Format("Skipping file '{0}' because the extension '{1}' has not been included.", file.FullName, extension));

                            // record that we processed this file
                            files.Add(file.FullName);
                            continue;
                        }
                    }
                    else if (fileSearchData.FileExtensionsFilterType == Filter.Exclude && fileSearchData.FileExtensionsFilter.Count > 0)
                    {
                        if (fileSearchData.FileExtensionsFilter.Any(c => string.Equals(extension, c, StringComparison.CurrentCultureIgnoreCase)))
                        {
                            if (OutputExclusionsToConsole)
                                Output.WriteLine(string.Format("Skipping file '{0}' because the extension '{1}' has been excluded.", file.FullName, extension));

                            // record that we processed this file
                            files.Add(file.FullName);
                            continue;
                        }
                    }

                    // Now add the file
                    results.Add(new FileInfo(file.FullName));
                }

            // Holds each accepted file once, whatever number of roots or parent folders reached
            // it.
            return results;
        }

        /// <summary>
        /// Searches for files and calcuates hash and information about the files.
        /// </summary>
        /// <param name="fileSearchData"></param>
        /// <param name="computeHash"></param>
        /// <returns></returns>
        internal static List<Asset> FindFiles(FileSearchData fileSearchData, bool computeHash = false)
        {
            var results = new List<Asset>();

            var files = GetFiles(fileSearchData);
            foreach (var file in files)
            {
                var filePath = file.FullName;
                
                // The hash already stamped in the name, or empty when the name has no marker.
                var hash = GetFileHash(filePath);
                // Without computeHash, NewHash and NewFilePath stay empty rather than null.
                var newHash = computeHash ? ComputeMd5Hash(filePath): string.Empty;
                var newFilePath = computeHash ? GetNewFileName(filePath, newHash): string.Empty;

                var asset = new Asset
                {
                    OriginalFilePath = filePath,
                    OriginalHash = hash,
                    NewFilePath = newFilePath,
                    NewHash = newHash,
                    DirectoryPath = filePath.Substring(0, filePath.LastIndexOf(Path.DirectorySeparatorChar) + 1)
                };

                results.Add(asset);
            }


            return results;
        }

        /// <summary>
        /// Finds all the unique file extensions in all the specified folders. (Used for analyzing purposes)
        /// </summary>
        internal static Dictionary<string, int> FindUniqueFileExtensions(FileSearchData fileSearchData, string message)
        {
            var results = new Dictionary<string, int>();

            var files = GetFiles(fileSearchData);

            // based on what we have found files, narrow it down to unique extensions
            foreach (var file in files)
            {
                var extension = file.Extension.ToLower();
                // Keys are lowercased, so ".JS" and ".js" count together.
                if (results.ContainsKey(extension)) results[extension] = results[extension] + 1;
                else results.Add(extension, 1);
            }

            Output.WriteLine();
            Output.WriteLine(message);

            // Order by number in descending order and write to console out.
            foreach (var entry in results.OrderByDescending(entry => entry.Value))
                Output.WriteLine(string.Format("{0} : {1}", entry.Key, entry.Value));

            Output.WriteLine();
            return results;
        }

        /// <summary>
        /// Computes a MD5 hashed version of the specified file.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        internal static string ComputeMd5Hash(string filePath)
        {
            Output.WriteLine(string.Format("Computing MD5 hash for file '{0}'.", filePath));

            var hash = new StringBuilder();

            // Both the hasher and the stream are disposed even if reading throws.
            using (var md5 = MD5.Create())
                using (var stream = File.OpenRead(filePath))
                    foreach (var b in md5.ComputeHash(stream))
                        hash.Append(b.ToString("x2").ToLower());

            return hash.ToString();
        }

        /// <summary>
        /// Gets the existing hash suffix for the file, if any exists.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        internal static string GetFileHash(string filePath)
        {
            var fi = new FileInfo(filePath);

            // Get everything after
            var name = fi.Name;

            // The marker is matched case-sensitively, unlike the path filters.
            if (name.Contains(MD5HashSuffix))
            {
                name = name.Substring(name.IndexOf(MD5HashSuffix) + MD5HashSuffix.Length);
                // Takes the text up to the next dot, e.g. "app_MD5HASH_ab12.min.js" gives "ab12";
                // a marked name with no later dot, such as an extensionless file, gives the rest.
                return name.Contains(".") ? name.Substring(0, name.IndexOf(".")) : name;
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the file name with a new hash.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="hash"></param>
        /// <returns></returns>
        internal static string GetNewFileName(string filePath, string hash)
        {
            var fi = new FileInfo(filePath);

            var ext = fi.Extension;

            // Only the last extension is split off, so "app.min.js" keeps "app.min" as the name.
            var name = fi.Name.Substring(0, fi.Name.Length - ext.Length);
            // Drops an earlier stamp so hashes do not pile up, e.g. "app_MD5HASH_old" becomes
            // "app" before the new hash is added.
            if (name.Contains(MD5HashSuffix)) name = name.Substring(0, name.IndexOf(MD5HashSuffix));

            name += string.Format(MD5HashFormatString, hash, ext);

            var dir = fi.Directory.FullName;
            if (!dir.EndsWith(Path.DirectorySeparatorChar)) dir += Path.DirectorySeparatorChar;

            return dir + name;
        }

        /// <summary>
        /// Ensures the path always ends with the directory separator ("\" on Windows, "/" elsewhere)
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        internal static string GetDirectoryPath(string path)
        {
            // Ensures prefix comparisons stop at a folder boundary.
            if (!path.EndsWith(Path.DirectorySeparatorChar)) path += Path.DirectorySeparatorChar;
            return path;
        }
    }
}

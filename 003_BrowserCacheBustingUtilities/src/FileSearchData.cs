/*
 * Groups the settings FileManager.GetFiles reads: root folders, folder prefixes to skip, and path,
 * name and extension lists, each with its own Include or Exclude mode.
 */
using System.Collections.Generic;
using static BrowserCacheBustingUtilities.CacheBuster;

namespace BrowserCacheBustingUtilities
{
    class FileSearchData
    {
        public List<string> FolderPaths = new List<string>();
        public List<string> ExcludedFolderPaths = new List<string>();
        public List<string> FilePathsFilter = new List<string>();
        /// <summary>
        /// An empty list is ignored in either mode.
        /// </summary>
        public Filter FilePathsFilterType = Filter.Exclude;
        public List<string> FileExtensionsFilter = new List<string>();
        public Filter FileExtensionsFilterType = Filter.Exclude;
        public List<string> FileNamesFilter = new List<string>();
        public Filter FileNamesFilterType = Filter.Exclude;
    }
}

namespace PageTypeBuilder.SortOrderChecker
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Repairs the sort orders that SortOrderChecker reports: Fix rewrites them in the page types'
    /// source files, GenerateSql writes SQL that stores each property's sort order.
    /// </summary>
    public class SortOrderFixer
    {
        /// <summary>
        /// Gives each direct property whose sort order is undefined, or already taken by a group
        /// member or an earlier property, a new order after the highest one in its page type, in
        /// the [PageTypeProperty(...)] attribute in the .cs file under the project folder that
        /// declares the page type's class. Group members keep theirs, since a group's class can
        /// serve several page types.
        /// </summary>
        public void Fix(string binFolderPath, string projectFolderPath)
        {
            var sourceFilePaths = Directory.GetFiles(projectFolderPath, "*.cs", SearchOption.AllDirectories);

            foreach (var definition in GetDefinitions(binFolderPath))
            {
                var sortOrders = GetSortOrders(definition.Type);
                var highestSortOrder = sortOrders.Select(c => c.Item2).DefaultIfEmpty(0).Max();
                var takenSortOrders = new HashSet<int>(sortOrders.Where(c => c.Item3).Select(c => c.Item2));
                var changes = new List<Tuple<string, int, int>>();

                foreach (var sortOrder in sortOrders.Where(c => !c.Item3))
                {
                    // The first of a duplicate keeps its order, as it is met in declaration order.
                    if (sortOrder.Item2 <= 0 || !takenSortOrders.Add(sortOrder.Item2))
                    {
                        changes.Add(Tuple.Create(sortOrder.Item1, sortOrder.Item2, ++highestSortOrder));
                    }
                }

                if (changes.Count == 0)
                {
                    continue;
                }

                var classPattern = @"\bclass\s+" + Regex.Escape(definition.Type.Name) + @"\b";
                var sourceFilePath = sourceFilePaths.FirstOrDefault(c => Regex.IsMatch(File.ReadAllText(c), classPattern));
                if (sourceFilePath == null)
                {
                    Console.WriteLine("Page type '{0}' ({1}) skipped: no source file under '{2}' declares its class.", definition.PageTypeName, definition.TypeName, projectFolderPath);
                    continue;
                }

                var source = File.ReadAllText(sourceFilePath);
                foreach (var change in changes)
                {
                    // The attribute (with any arguments, which may hold strings and one level of
                    // parentheses, as in typeof(...)) and what follows it up to the property's name.
                    var pattern = @"(?<attribute>PageTypeProperty(?:Attribute)?)\b(?:\s*\((?<arguments>(?:""[^""]*""|\([^()]*\)|[^""()])*)\))?(?<declaration>\s*[\],][^;{}]*?\b" + Regex.Escape(change.Item1) + @"\s*\{)";
                    var match = Regex.Match(source, pattern);
                    if (!match.Success)
                    {
                        Console.WriteLine("Property '{0}' of page type '{1}' skipped: its [PageTypeProperty] attribute was not found in '{2}'.", change.Item1, definition.PageTypeName, sourceFilePath);
                        continue;
                    }

                    var arguments = match.Groups["arguments"].Value;
                    var sortOrderArgument = string.Format("SortOrder = {0}", change.Item3);
                    var sortOrderPattern = @"\bSortOrder\s*=\s*[^,]*[^,\s]";
                    if (Regex.IsMatch(arguments, sortOrderPattern))
                    {
                        arguments = Regex.Replace(arguments, sortOrderPattern, sortOrderArgument);
                    }
                    else
                    {
                        arguments = string.IsNullOrWhiteSpace(arguments) ? sortOrderArgument : arguments.TrimEnd() + ", " + sortOrderArgument;
                    }

                    source = source.Substring(0, match.Index) + match.Groups["attribute"].Value + "(" + arguments + ")" + match.Groups["declaration"].Value + source.Substring(match.Index + match.Length);
                    Console.WriteLine("Page type '{0}': sort order of '{1}' changed from {2} to {3} in '{4}'.", definition.PageTypeName, change.Item1, change.Item2, change.Item3, sourceFilePath);
                }

                File.WriteAllText(sourceFilePath, source);
            }
        }

        /// <summary>
        /// Writes one statement for each page type property, group members included, that sets its
        /// stored FieldOrder to the sort order the checker uses. The values are passed as
        /// parameters of sp_executesql.
        /// </summary>
        public void GenerateSql(string binFolderPath, string outputFilePath)
        {
            var sql = new StringBuilder();
            foreach (var definition in GetDefinitions(binFolderPath))
            {
                foreach (var sortOrder in GetSortOrders(definition.Type))
                {
                    sql.AppendLine(string.Format("EXEC sp_executesql N'UPDATE tblPageDefinition SET FieldOrder = @FieldOrder WHERE Name = @Name AND fkPageTypeID IN (SELECT pkID FROM tblPageType WHERE Name = @PageTypeName)', N'@FieldOrder int, @Name nvarchar(255), @PageTypeName nvarchar(255)', @FieldOrder = {0}, @Name = N'{1}', @PageTypeName = N'{2}'", sortOrder.Item2, sortOrder.Item1.Replace("'", "''"), definition.PageTypeName.Replace("'", "''")));
                }
            }

            File.WriteAllText(outputFilePath, sql.ToString());
            Console.WriteLine("Sql written to '{0}'.", outputFilePath);
        }

        private static IEnumerable<Definition> GetDefinitions(string binFolderPath)
        {
            SortOrderChecker.LoadAssemblies(new DirectoryInfo(binFolderPath));
            return SortOrderChecker.GetDefinitions();
        }

        /// <summary>
        /// Item1 is the property's name, Group-Property for a group member, Item2 its sort order as
        /// the checker counts it and Item3 whether it is a group member. Direct properties come
        /// first, each in declaration order.
        /// </summary>
        private static List<Tuple<string, int, bool>> GetSortOrders(Type pageType)
        {
            var sortOrders = SortOrderChecker.GetPageTypeProperties(pageType).Select(property => Tuple.Create(property.Name, property.GetSortOrder(), false)).ToList();
            foreach (var propertyGroupProperty in SortOrderChecker.GetPropertyGroupProperties(pageType))
            {
                // The group's offset counts only when it is above 0.
                var startSortOrderFrom = Math.Max(SortOrderChecker.GetPageTypePropertyGroupAttribute(propertyGroupProperty).GetStartSortOrderFrom(), 0);
                var groupName = propertyGroupProperty.Name;
                sortOrders.AddRange(SortOrderChecker.GetPageTypeProperties(propertyGroupProperty.PropertyType).Select(property => Tuple.Create(string.Format("{0}-{1}", groupName, property.Name), property.GetSortOrder() + startSortOrderFrom, true)));
            }
            return sortOrders;
        }
    }
}

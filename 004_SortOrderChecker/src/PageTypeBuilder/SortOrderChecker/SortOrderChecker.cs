/*
 * Finds page type classes in a folder of assemblies and reports properties whose sort orders
 * repeat or are not set. CheckSortOrders loads every DLL in the folder into the current
 * application domain, then builds Definition objects for types picked by
 * TypesWithPageTypeAttribute and Concrete from all loaded assemblies. For each type it gathers
 * properties marked with PageTypePropertyAttribute, both direct ones and those inside properties
 * marked with PageTypePropertyGroupAttribute, and splits them by sort order. Attributes are
 * matched by the simple name of their type, so no reference to the assembly that defines them is
 * needed. Findings go to the console and, when an MSBuild task is supplied, to its log.
 */
namespace PageTypeBuilder.SortOrderChecker
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.IO;
    using System.Reflection;

    using Microsoft.Build.Utilities;

    public class SortOrderChecker
    {
        /// <summary>
        /// BuildTask turns on per-type logging to the MSBuild task; CommandLine writes per-type
        /// findings to the console only, while the final totals are logged whenever a task is
        /// passed.
        /// </summary>
        public enum RunType
        {
            CommandLine,
            BuildTask
        }

        /// <summary>
        /// Returns true when nothing is found to report or when the folder does not exist.
        /// treatAsErrors picks LogError over LogWarning, and task must be non-null when runType is
        /// BuildTask and problems are found.
        /// </summary>
        public bool CheckSortOrders(RunType runType, string assemblyFolderPath, bool treatAsErrors, Task task)
        {
            var assemblyFolder = new DirectoryInfo(assemblyFolderPath);
            if (!assemblyFolder.Exists)
            {
                // A missing folder yields true without loading or checking anything.
                return true;
            }

            LoadAssemblies(assemblyFolder);

            var definitions = GetDefinitions();

            var messageBuilder = new StringBuilder();
            int duplicateCount = 0;
            int unDefinedCount = 0;

            foreach (var definition in definitions)
            {
                // Each tuple holds whether the property sits in a group, the property itself, and
                // the group property that contains it, which is null for direct properties.
                var definitionProperties = GetPageTypeProperties(definition.Type).Select(property => new Tuple<bool, PropertyInfo, PropertyInfo>(false, property, null)).ToList();
                foreach (var propertyGroupProperty in GetPropertyGroupProperties(definition.Type))
                {
                    definitionProperties.AddRange(GetPageTypeProperties(propertyGroupProperty.PropertyType).Select(groupProperty => new Tuple<bool, PropertyInfo, PropertyInfo>(true, groupProperty, propertyGroupProperty)));
                }

                var withSortOrder = new Dictionary<string, Data>();
                var withoutSortOrder = new Dictionary<string, Data>();

                foreach (var definitionProperty in definitionProperties)
                {
                    bool isPropertyGroupProperty = definitionProperty.Item1;
                    object groupAttribute = null;
                    object attribute = null;
                    var propertyGroupName = string.Empty;
                    var propertyName = string.Empty;

                    if (isPropertyGroupProperty)
                    {
                        attribute = GetPageTypePropertyAttribute(definitionProperty.Item2);
                        groupAttribute = GetPageTypePropertyGroupAttribute(definitionProperty.Item3);
                        propertyGroupName = definitionProperty.Item3.Name;
                        // Grouped properties are keyed as Group.Property, for example
                        // Contact.Email, which cannot clash with a direct property name because
                        // identifiers contain no dot.
                        propertyName = string.Format("{0}.{1}", definitionProperty.Item3.Name, definitionProperty.Item2.Name);
                    }
                    else
                    {
                        attribute = GetPageTypePropertyAttribute(definitionProperty.Item2);
                        propertyName = definitionProperty.Item2.Name;
                    }

                    var data = new Data
                        {
                            Attribute = attribute,
                            PropertyGroupAttribute = groupAttribute,
                            PropertyGroupName = propertyGroupName
                        };

                    // A sort order of zero or less counts as undefined.
                    if (data.GetSortOrder() > 0)
                    {
                        withSortOrder.Add(propertyName, data);
                    }
                    else
                    {
                        withoutSortOrder.Add(propertyName, data);
                    }
                }

                if (withSortOrder.Count > 0 || withoutSortOrder.Count > 0)
                {
                    // A flag to make sure that a summary header is only created once
                    // for a definition type.
                    bool outputSummary = false;

                    // Groups the positive sort orders by value. For example, orders 10, 10, 10, 20
                    // and 20 give two groups of sizes three and two; both are duplicates, so
                    // duplicateCount grows by five.
                    var duplicates = withSortOrder.Select(c => c.Value.GetSortOrder()).GroupBy(c => c, c => c);
                    var duplicateSortOrders = new StringBuilder();

                    foreach (var grouping in duplicates)
                    {
                        if (grouping.Count() > 1)
                        {
                            // Writes the page type header before the first finding for this type
                            // only, because outputSummary stays true for the rest of the type.
                            CreateSummary(duplicateSortOrders, ref outputSummary, definition);
                            duplicateSortOrders.AppendLine();
                            duplicateSortOrders.AppendLine(string.Format("Properties with sort order '{0}':", grouping.Key));
                            duplicateSortOrders.AppendLine();

                            foreach (var property in withSortOrder.Where(c => c.Value.GetSortOrder() == grouping.Key))
                            {
                                // Each entry shows the key and the same key with dots replaced by
                                // hyphens, for example Contact.Email (Contact-Email).
                                duplicateSortOrders.AppendLine(string.Format("{0} ({1})", property.Key, property.Key.Replace(".", "-")));
                                duplicateCount++;
                            }
                        }
                    }

                    if (withoutSortOrder.Count > 0)
                    {
                        CreateSummary(duplicateSortOrders, ref outputSummary, definition);
                        duplicateSortOrders.AppendLine();
                        duplicateSortOrders.AppendLine("Properties with an undefined sort order:");
                        duplicateSortOrders.AppendLine();

                        foreach (var property in withoutSortOrder)
                        {
                            duplicateSortOrders.AppendLine(string.Format("{0} ({1})", property.Key, property.Key.Replace(".", "-")));
                            unDefinedCount++;
                        }
                    }

                    var message = duplicateSortOrders.ToString().Trim();

                    // Per-type messages reach the task log only in BuildTask mode, and the trimmed
                    // text drops the leading blank lines that CreateSummary adds.
                    if (duplicateSortOrders.Length > 0 && runType == RunType.BuildTask)
                    {
                        if (treatAsErrors)
                        {
                            task.Log.LogError(message);
                        }
                        else
                        {
                            task.Log.LogWarning(message);
                        }
                    }

                    // The untrimmed text is kept for the console output.
                    messageBuilder.Append(duplicateSortOrders.ToString());
                }
            }

            {
                var sb = new StringBuilder();
                sb.AppendLine();
                sb.AppendLine("*********************************************************");
                sb.AppendLine(string.Format("{0} properties have duplicate sort orders", duplicateCount));
                sb.AppendLine(string.Format("{0} properties have undefined sort orders", unDefinedCount));
                sb.AppendLine(string.Format("{0} properties have duplicate or undefined sort orders", duplicateCount + unDefinedCount));
                sb.AppendLine();

                // Totals are logged only when something was found and a task exists, whatever the
                // runType.
                if ((duplicateCount + unDefinedCount) > 0 && task != null)
                {
                    var message = sb.ToString();

                    if (treatAsErrors)
                    {
                        task.Log.LogError(message);
                    }
                    else
                    {
                        task.Log.LogWarning(message);
                    }
                }

                messageBuilder.Append(sb.ToString());
                
                Console.Write(messageBuilder.ToString());

                // Valid only when both counts are zero; Main uses this result for the post-build
                // exit code.
                return (duplicateCount + unDefinedCount) == 0;
            }
        }

        /// <summary>
        /// Scans only public instance properties. ToList makes the result a list, so the caller can
        /// enumerate it again without repeating the reflection.
        /// </summary>
        public static IEnumerable<PropertyInfo> GetPageTypeProperties(Type type)
        {
            return type.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(HasPageTypePropertyAttribute).ToList();
        }

        public static IEnumerable<PropertyInfo> GetPropertyGroupProperties(Type type)
        {
            return type.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(HasPageTypePropertyGroupAttribute).ToList();
        }

        /// <summary>
        /// The caller owns the ref flag and starts it at false for each type, so each type gets one
        /// header however many findings it has.
        /// </summary>
        private static void CreateSummary(StringBuilder messageBuilder, ref bool outputSummary, Definition definition)
        {
            if (outputSummary)
            {
                return;
            }

            messageBuilder.AppendLine();
            messageBuilder.AppendLine("*********************************************************");
            messageBuilder.AppendLine(string.Format("Page type: {0}", definition.PageTypeName));
            messageBuilder.AppendLine(string.Format("Full type name: {0}", definition.TypeName));
            outputSummary = true;
        }

        /// <summary>
        /// Loads each DLL into the current domain with LoadFrom so that GetDefinitions can find its
        /// types. Setting AttributesToSkip to 0 also includes hidden and system files, which the
        /// default options skip.
        /// </summary>
        public static void LoadAssemblies(DirectoryInfo assemblyFolder)
        {
            // The extra EndsWith filter matters because the "*.dll" search pattern can also match
            // longer extensions. Both ignore case, so "Site.DLL" is loaded too.
            var fileInfos = assemblyFolder.GetFiles("*.dll", new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive, AttributesToSkip = 0 }).Where(current => current.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)).ToList();

            foreach (var fileInfo in fileInfos)
            {
                // A file that fails to load, such as a native DLL, is reported and skipped, so the
                // remaining files still load.
                try
                {
                    Console.WriteLine("Loading assembly '{0}'", fileInfo.FullName);
                    Assembly.LoadFrom(fileInfo.FullName);
                }
                catch (Exception)
                {
                    Console.WriteLine("Exception occurred while loading assembly '{0}'", fileInfo.FullName);
                }
            }
        }

        public static IEnumerable<Definition> GetDefinitions()
        {
            // Reads every assembly in the domain, not only those loaded from the folder, and
            // records each selected type together with its page type attribute.
            return AppDomain.CurrentDomain.GetAssemblies().TypesWithPageTypeAttribute().Concrete().Select(type => new Definition { Type = type, Attribute = GetPageTypeAttribute(type) }).ToList();
        }

        public static object GetPageTypeAttribute(Type type)
        {
            try
            {
                // First throws when no attribute matches, and the catch turns that, or any failure
                // to read the attributes, into null.
                return type.GetCustomAttributes(false).First(c => c.GetType().Name == "PageTypeAttribute");
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static bool HasPageTypePropertyAttribute(PropertyInfo property)
        {
            try
            {
                // Any attribute whose type has this simple name counts, whatever its namespace or
                // assembly; a failure to read the attributes counts as no attribute.
                return property.GetCustomAttributes(false).Any(c => c.GetType().Name == "PageTypePropertyAttribute");
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool HasPageTypePropertyGroupAttribute(PropertyInfo property)
        {
            try
            {
                return property.GetCustomAttributes(false).Any(c => c.GetType().Name == "PageTypePropertyGroupAttribute");
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static object GetPageTypePropertyAttribute(PropertyInfo property)
        {
            try
            {
                // Called only for properties already filtered by HasPageTypePropertyAttribute, so
                // First normally finds a match.
                return property.GetCustomAttributes(false).First(c => c.GetType().Name == "PageTypePropertyAttribute");
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static object GetPageTypePropertyGroupAttribute(PropertyInfo property)
        {
            try
            {
                // Called only for group properties already filtered by
                // HasPageTypePropertyGroupAttribute.
                return property.GetCustomAttributes(false).First(c => c.GetType().Name == "PageTypePropertyGroupAttribute");
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

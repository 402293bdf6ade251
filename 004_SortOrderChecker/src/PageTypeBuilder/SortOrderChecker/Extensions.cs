/*
 * Provides reflection helpers that find types in a set of assemblies carrying an attribute named
 * PageTypeAttribute, drop abstract ones, and read sort-order numbers from attributes. Attributes
 * are matched by type name and their values are read by public property name, so any attribute
 * class with those names and int properties works. Data pairs a property's attribute with an
 * optional property-group attribute, and GetSortOrder(Data) combines the two into one number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PageTypeBuilder.SortOrderChecker
{
    public static class Extensions
    {
        /// <summary>
        /// An assembly whose GetTypes throws is skipped whole. A type whose attributes can't be
        /// read is skipped alone. Results are collected eagerly into a list.
        /// </summary>
        public static IEnumerable<Type> TypesWithPageTypeAttribute(this IEnumerable<Assembly> assemblies)
        {
            var types = new List<Type>();
            foreach (var assembly in assemblies)
            {
                try
                {
                    foreach (var type in assembly.GetTypes())
                    {
                        try
                        {
                            // GetCustomAttributes(false) ignores attributes inherited from base
                            // classes, and the name match is exact, so a subclass of the attribute
                            // with a different name does not count.
                            if (type.GetCustomAttributes(false).Any(t => t.GetType().Name == "PageTypeAttribute"))
                            {
                                types.Add(type);
                            }
                        }
                        catch (Exception)
                        {
                            // ignored
                        }
                    }
                }
                catch (Exception)
                {
                    // ignored
                }
            }
            return types;
        }

        public static IEnumerable<Type> Concrete(this IEnumerable<Type> types)
        {
            return types.Where(type => !type.IsAbstract);
        }

        /// <summary>
        /// Example: SortOrder 5 with a group StartSortOrderFrom of 100 gives 105; a start of 0 or
        /// below is ignored and gives 5. If the attribute has no SortOrder property, the base is 0.
        /// </summary>
        public static int GetSortOrder(this Data data)
        {
            int sortOrder = 0;
            var attributeProperty = data.Attribute.GetType().GetProperty("SortOrder", BindingFlags.Instance | BindingFlags.Public);
            if (attributeProperty != null)
            {
                sortOrder = (int) attributeProperty.GetValue(data.Attribute, null);
            }
            if (data.PropertyGroupAttribute != null)
            {
                var propertyGroupProperty = data.PropertyGroupAttribute.GetType().GetProperty("StartSortOrderFrom", BindingFlags.Instance | BindingFlags.Public);
                if (propertyGroupProperty != null)
                {
                    var startFrom = (int)propertyGroupProperty.GetValue(data.PropertyGroupAttribute, null);
                    if (startFrom > 0)
                    {
                        sortOrder += startFrom;
                    }
                }
            }
            return sortOrder;
        }

        public static int GetSortOrder(this PropertyInfo property)
        {
            var sortOrder = 0;
            // First throws if the property has no PageTypePropertyAttribute, so only pass
            // properties that carry one.
            var propertyAttribute = property.GetCustomAttributes(false).First(p => p.GetType().Name == "PageTypePropertyAttribute");
            var attributeProperty = propertyAttribute.GetType().GetProperty("SortOrder", BindingFlags.Instance | BindingFlags.Public);
            if (attributeProperty != null)
            {
                sortOrder = (int)attributeProperty.GetValue(propertyAttribute, null);
            }
            return sortOrder;
        }

        /// <summary>
        /// Unlike GetSortOrder(Data), this returns the value unchanged, including zero or negative
        /// values. It returns 0 when obj has no such property.
        /// </summary>
        public static int GetStartSortOrderFrom(this object obj)
        {
            var startSortOrderFrom = 0;
            var property = obj.GetType().GetProperty("StartSortOrderFrom", BindingFlags.Instance | BindingFlags.Public);
            if (property != null)
            {
                startSortOrderFrom = (int)property.GetValue(obj, null);
            }
            return startSortOrderFrom;
        }
    }
    /// <summary>
    /// Attribute must be non-null for GetSortOrder. PropertyGroupAttribute may be null, and then no
    /// offset is added.
    /// </summary>
    public class Data
    {
        public object Attribute;
        public object PropertyGroupAttribute;
        public string PropertyGroupName;
    }
}

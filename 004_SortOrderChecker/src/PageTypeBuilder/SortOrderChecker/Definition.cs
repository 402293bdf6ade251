namespace PageTypeBuilder.SortOrderChecker
{
    using System;
    using System.Reflection;

    public class Definition
    {
        public Type Type { get; set; }
        public object Attribute { get; set; }

        /// <summary>
        /// Reads a public Name property by reflection and returns an empty string when there is
        /// none or it is not set. It throws if Attribute is null.
        /// </summary>
        public string PageTypeName
        {
            get
            {
                var type = Attribute.GetType();
                var property = type.GetProperty("Name", BindingFlags.Public | BindingFlags.Instance);
                return property != null ? (string)property.GetValue(Attribute, null) ?? string.Empty : string.Empty;
            }
        }

        public string TypeName
        {
            get
            {
                return Type.FullName;
            }
        }
    }
}

/*
 * Declares the page types the sort-order tests use, together with attribute classes of their own.
 * ArticlePage gives Heading and Intro the same order 10, leaves two orders undefined, and has a
 * group offset by 100. EditorsChoicePage has an apostrophe in its name and a group with no offset,
 * and UnnamedPage sets no name.
 */
using System;

namespace SortOrderCheckerTests
{
    // The checker finds these by their attribute classes' names.
    public class PageTypeAttribute : Attribute
    {
        public string Name { get; set; }
    }

    public class PageTypePropertyAttribute : Attribute
    {
        public int SortOrder { get; set; }
        public string EditCaption { get; set; }
        public Type Type { get; set; }
    }

    public class PageTypePropertyGroupAttribute : Attribute
    {
        public int StartSortOrderFrom { get; set; }
    }

    [PageType(Name = "Article")]
    public class ArticlePage
    {
        [PageTypeProperty(SortOrder = 10)]
        public virtual string Heading { get; set; }

        /// <summary>
        /// The string holds parentheses and typeof adds a nested pair; the fixer's attribute
        /// pattern has to step over both.
        /// </summary>
        [PageTypeProperty(EditCaption = "Intro (short)", SortOrder = 10, Type = typeof(string))]
        public virtual string Intro { get; set; }

        [PageTypeProperty]
        public virtual string Body { get; set; }

        [PageTypeProperty(EditCaption = "Foot (small)")]
        public virtual string Footer { get; set; }

        /// <summary>
        /// With an offset of 100, ImageGroup's members count as 101 and 102 here.
        /// </summary>
        [PageTypePropertyGroup(StartSortOrderFrom = 100)]
        public virtual ImageGroup Image { get; set; }
    }

    [PageType(Name = "Editor's choice")]
    public class EditorsChoicePage
    {
        [PageTypeProperty(SortOrder = 5)]
        public virtual string Title { get; set; }

        [PageTypePropertyGroup]
        public virtual ImageGroup Teaser { get; set; }
    }

    /// <summary>
    /// No Name is set, and the expected SQL gives this page type an empty name.
    /// </summary>
    [PageType]
    public class UnnamedPage
    {
        [PageTypeProperty(SortOrder = 1)]
        public virtual string Title { get; set; }
    }

    /// <summary>
    /// There is no PageType attribute here; the expected SQL reaches these properties only through
    /// Image and Teaser.
    /// </summary>
    public class ImageGroup
    {
        [PageTypeProperty(SortOrder = 1)]
        public virtual string Url { get; set; }

        [PageTypeProperty(SortOrder = 2)]
        public virtual string Alt { get; set; }
    }
}

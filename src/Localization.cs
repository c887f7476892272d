using System;
using System.ComponentModel;

namespace SsmsVirtualFolders.Localization
{
    /// <summary>Category of an options page member, as the property grid groups it.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public class CategoryResourcesAttribute : CategoryAttribute
    {
        public CategoryResourcesAttribute(string category) : base(category)
        {
        }
    }

    /// <summary>Name of an options page member, as the property grid shows it.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public class DisplayNameResourcesAttribute : DisplayNameAttribute
    {
        public DisplayNameResourcesAttribute(string displayName) : base(displayName)
        {
        }
    }

    /// <summary>Description of an options page member, shown under the property grid.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public class DescriptionResourcesAttribute : DescriptionAttribute
    {
        public DescriptionResourcesAttribute(string description) : base(description)
        {
        }
    }
}

using System;

namespace TalroRio.ViewModel.Forms
{
    /// <summary>
    /// The picture and the name an import or export type is listed with in the "add" dialog.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DescriptionAttribute : Attribute
    {
        public DescriptionAttribute(string image, string name, bool isObsolete = false)
        {
            Image = image;
            Name = name;
            IsObsolete = isObsolete;
        }

        public string Image { get; }

        public string Name { get; }

        /// <summary>
        /// Set on the types of an earlier version that are no longer offered.
        /// </summary>
        public bool IsObsolete { get; }
    }
}

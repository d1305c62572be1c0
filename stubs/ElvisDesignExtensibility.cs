// Stand-in for the Elvis designer's extensibility attributes (Lorvinor.Elvis.DesignExtensibility),
// which are not to be had here, holding only the members that the design assemblies call.
using System;
using System.IO;

namespace Lorvinor.Elvis.DesignExtensibility
{
    /// <summary>Where a property is listed in the designer.</summary>
    public enum ListDisplayMode
    {
        Output,
        Settings,
    }

    /// <summary>
    /// The toolbox bitmap of an item class: the manifest resource named type's namespace + "." +
    /// name in type's assembly.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ToolboxBitmapResourceAttribute : Attribute
    {
        public ToolboxBitmapResourceAttribute(Type type, string name)
        {
            Type = type;
            Name = name;
        }

        public Type Type { get; }

        public string Name { get; }

        /// <summary>Opens the bitmap resource; null when the assembly holds no such resource.</summary>
        public Stream GetStream()
        {
            return Type.Assembly.GetManifestResourceStream(Type.Namespace + "." + Name);
        }
    }

    /// <summary>The toolbox tab an item class is listed under.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ToolboxTabAttribute : Attribute
    {
        public ToolboxTabAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>How the designer offers a property: bindable or not, and in which list.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DesignerPropertyInformationAttribute : Attribute
    {
        public bool Bindable { get; set; }

        public ListDisplayMode ListDisplayMode { get; set; }
    }
}

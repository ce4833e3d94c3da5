// Stand-in for SimHub's plug-in attributes, which SimHub (the host program, not available here)
// reads to list a plug-in. Written from the plug-in's use of them: one string each.
using System;

namespace SimHub.Plugins
{
    /// <summary>Describes the plug-in in the host's plug-in list.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginDescriptionAttribute : Attribute
    {
        public PluginDescriptionAttribute(string description) => Description = description;

        public string Description { get; }
    }

    /// <summary>Names the plug-in's author.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAuthorAttribute : Attribute
    {
        public PluginAuthorAttribute(string author) => Author = author;

        public string Author { get; }
    }

    /// <summary>The plug-in's display name.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginNameAttribute : Attribute
    {
        public PluginNameAttribute(string name) => Name = name;

        public string Name { get; }
    }
}

// Stand-in for AvalonEdit's syntax highlighting names (ICSharpCode.AvalonEdit.Highlighting), which
// no NuGet source here serves. The names XAML sets ("C#", "JavaScript", "TSQL") are registered and
// resolve to a definition by name; the plain text box draws no colours from them. The Xshd and
// Folding namespaces, only imported by the 005 code, are given a type so they exist.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace ICSharpCode.AvalonEdit.Highlighting
{
    [TypeConverter(typeof(HighlightingDefinitionTypeConverter))]
    public interface IHighlightingDefinition
    {
        string Name { get; }
    }

    public class HighlightingManager
    {
        private readonly Dictionary<string, IHighlightingDefinition> _byName = new Dictionary<string, IHighlightingDefinition>();

        private HighlightingManager()
        {
            foreach (string name in new[] { "C#", "JavaScript", "TSQL" })
            {
                _byName.Add(name, new Definition(name));
            }
        }

        public static HighlightingManager Instance { get; } = new HighlightingManager();

        /// <summary>
        /// Null for a name that is not registered.
        /// </summary>
        public IHighlightingDefinition GetDefinition(string name)
        {
            return name != null && _byName.TryGetValue(name, out IHighlightingDefinition definition) ? definition : null;
        }

        private sealed class Definition : IHighlightingDefinition
        {
            public Definition(string name)
            {
                Name = name;
            }

            public string Name { get; }

            public override string ToString() => Name;
        }
    }

    /// <summary>
    /// Lets XAML write SyntaxHighlighting="C#".
    /// </summary>
    public sealed class HighlightingDefinitionTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            return value is string name ? HighlightingManager.Instance.GetDefinition(name) : base.ConvertFrom(context, culture, value);
        }
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd
{
    /// <summary>
    /// The 005 code only imports this namespace; this type gives it existence.
    /// </summary>
    public static class NamespaceDoc
    {
    }
}

namespace ICSharpCode.AvalonEdit.Folding
{
    /// <summary>
    /// The 005 code only imports this namespace; this type gives it existence.
    /// </summary>
    public static class NamespaceDoc
    {
    }
}

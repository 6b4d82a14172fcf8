// Stand-in for AvalonEdit's highlighting types: a loaded definition keeps its name; nothing is coloured.
using System.Xml;
using System.Xml.Linq;

namespace ICSharpCode.AvalonEdit.Highlighting
{
    public interface IHighlightingDefinition
    {
        string Name { get; }
    }

    public interface IHighlightingDefinitionReferenceResolver
    {
        IHighlightingDefinition? GetDefinition(string name);
    }

    public sealed class HighlightingManager : IHighlightingDefinitionReferenceResolver
    {
        public static HighlightingManager Instance { get; } = new();

        // The stand-in ships no built-in definitions to refer to.
        public IHighlightingDefinition? GetDefinition(string name) => null;
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd
{
    public static class HighlightingLoader
    {
        private const string XshdNamespace = "http://icsharpcode.net/sharpdevelop/syntaxdefinition/2008";

        /// <summary>
        /// The resolver is ignored in this stub, whereas AvalonEdit uses it to look up definitions
        /// that the XSHD file imports.
        /// </summary>
        public static IHighlightingDefinition Load(XmlReader reader, IHighlightingDefinitionReferenceResolver? resolver)
        {
            var root = XDocument.Load(reader).Root;
            if (root is null || root.Name != XName.Get("SyntaxDefinition", XshdNamespace))
            {
                throw new XmlException("Keine XSHD-Syntaxdefinition.");
            }

            return new LoadedDefinition((string?)root.Attribute("name") ?? string.Empty);
        }

        private sealed record LoadedDefinition(string Name) : IHighlightingDefinition;
    }
}

namespace Newtonsoft.Json.Converters
{
    /// <summary>
    /// The package keeps its own IXmlNode internal; this one is the base the interfaces below extend.
    /// </summary>
    internal interface IXmlNode
    {
    }

    internal interface IXmlDeclaration : IXmlNode
    {
        /// <summary>
        /// Version is read-only, while Encoding and Standalone can be rewritten.
        /// </summary>
        string Version { get; }
        string Encoding { get; set; }
        string Standalone { get; set; }
    }

    internal interface IXmlElement : IXmlNode
    {
        /// <summary>
        /// Attribute nodes are added through the wrapper interface, not a concrete XML type.
        /// </summary>
        void SetAttributeNode(IXmlNode attribute);
        string GetPrefixOfNamespace(string namespaceUri);
        bool IsEmpty { get; }
    }
}

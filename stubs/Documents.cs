// Stand-in for the host program's document types, which are not on these machines.
using System;

namespace Finkit.ManicTime.Plugins.Documents
{
    /// <summary>
    /// How the host caches the documents that a retriever returns.
    /// </summary>
    public enum DocumentCacheOption
    {
        PerWindow
    }

    /// <summary>
    /// Marks a document retriever with the order the host calls it in and how it caches its results.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public int CallOrder { get; set; }

        public DocumentCacheOption DocumentCacheOption { get; set; }
    }

    /// <summary>
    /// Names the document shown in a window, or returns null.
    /// </summary>
    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    /// <summary>
    /// A window the host sees: its program and its title.
    /// </summary>
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }

        public string WindowTitle { get; set; }
    }

    /// <summary>
    /// A document named by a retriever.
    /// </summary>
    public class DocumentInfo
    {
        public string DocumentDisplayName { get; set; }

        public string DocumentGroupName { get; set; }

        public string DocumentName { get; set; }

        public string DocumentType { get; set; }
    }

    /// <summary>
    /// The kinds of document.
    /// </summary>
    public static class DocumentTypes
    {
        public const string CustomTitle = "CustomTitle";
    }
}

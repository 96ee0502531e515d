// Stand-in for the Revit host API: event arguments of Autodesk.Revit.DB.Events and Autodesk.Revit.UI.Events.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Events
{
    /// <summary>
    /// This stub has only TransactionCommitted, unlike Revit, whose UndoOperation also has values
    /// for undone and redone transactions.
    /// </summary>
    public enum UndoOperation { TransactionCommitted }

    public class ApplicationInitializedEventArgs : EventArgs
    {
        internal ApplicationInitializedEventArgs() { }
    }

    public class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document m_doc;
        private readonly ICollection<ElementId> m_added, m_modified, m_deleted;

        internal DocumentChangedEventArgs(Document doc, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted, UndoOperation op)
        {
            m_doc = doc; m_added = added; m_modified = modified; m_deleted = deleted; Operation = op;
        }

        public UndoOperation Operation { get; private set; }
        public Document GetDocument() { return m_doc; }
        public ICollection<ElementId> GetAddedElementIds() { return new List<ElementId>(m_added); }
        public ICollection<ElementId> GetModifiedElementIds() { return new List<ElementId>(m_modified); }
        public ICollection<ElementId> GetDeletedElementIds() { return new List<ElementId>(m_deleted); }
    }

    public class DocumentClosedEventArgs : EventArgs
    {
        /// <summary>
        /// These arguments carry nothing in this stub, unlike Revit, where they give the closed
        /// document's DocumentId.
        /// </summary>
        internal DocumentClosedEventArgs() { }
    }

    public class DocumentClosingEventArgs : EventArgs
    {
        internal DocumentClosingEventArgs(Document doc) { Document = doc; }
        public Document Document { get; private set; }
    }

    public class DocumentCreatedEventArgs : EventArgs
    {
        internal DocumentCreatedEventArgs(Document doc) { Document = doc; }
        public Document Document { get; private set; }
    }

    public class DocumentOpenedEventArgs : EventArgs
    {
        internal DocumentOpenedEventArgs(Document doc) { Document = doc; }
        public Document Document { get; private set; }
    }

    public class DocumentSynchronizedWithCentralEventArgs : EventArgs
    {
        internal DocumentSynchronizedWithCentralEventArgs() { }
    }

    public class DocumentSynchronizingWithCentralEventArgs : EventArgs
    {
        internal DocumentSynchronizingWithCentralEventArgs(Document doc) { Document = doc; }
        public Document Document { get; private set; }
        public void Cancel() { IsCancelled = true; }
        internal bool IsCancelled { get; private set; }
    }

    public class FamilyLoadedIntoDocumentEventArgs : EventArgs
    {
        /// <summary>
        /// The familyName argument is ignored and there is no FamilyName property, unlike Revit,
        /// whose FamilyLoadedIntoDocumentEventArgs exposes the family name.
        /// </summary>
        internal FamilyLoadedIntoDocumentEventArgs(Document doc, string familyName, ElementId originalFamilyId, ElementId newFamilyId)
        {
            Document = doc; OriginalFamilyId = originalFamilyId; NewFamilyId = newFamilyId;
        }
        public Document Document { get; private set; }
        public ElementId OriginalFamilyId { get; private set; }
        public ElementId NewFamilyId { get; private set; }
    }

    public class FamilyLoadingIntoDocumentEventArgs : EventArgs
    {
        internal FamilyLoadingIntoDocumentEventArgs(Document doc, string familyName) { Document = doc; FamilyName = familyName; }
        public Document Document { get; private set; }
        public string FamilyName { get; private set; }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ApplicationClosingEventArgs : EventArgs
    {
        internal ApplicationClosingEventArgs() { }
    }

    public class IdlingEventArgs : EventArgs
    {
        internal IdlingEventArgs() { }
    }

    public class CanExecuteEventArgs : EventArgs
    {
        internal CanExecuteEventArgs(Document activeDocument) { ActiveDocument = activeDocument; }
        public Document ActiveDocument { get; private set; }
        public bool CanExecute { get; set; }
    }

    public class ExecutedEventArgs : EventArgs
    {
        internal ExecutedEventArgs(Document activeDocument) { ActiveDocument = activeDocument; }
        public Document ActiveDocument { get; private set; }
    }

    public class ViewActivatedEventArgs : EventArgs
    {
        internal ViewActivatedEventArgs(Document doc) { Document = doc; }
        public Document Document { get; private set; }
    }

    public class TransferringProjectStandardsEventArgs : EventArgs
    {
        private IDictionary<Guid, string> m_items = new Dictionary<Guid, string>();
        internal TransferringProjectStandardsEventArgs(Document source, Document target) { SourceDocument = source; TargetDocument = target; }
        public Document SourceDocument { get; private set; }
        public Document TargetDocument { get; private set; }
        // The items set by add-ins.
        internal IDictionary<Guid, string> GetExternalItems() { return new Dictionary<Guid, string>(m_items); }
        public void SetExternalItems(IDictionary<Guid, string> items) { m_items = new Dictionary<Guid, string>(items); }
    }

    public class TransferredProjectStandardsEventArgs : EventArgs
    {
        private readonly IDictionary<Guid, string> m_selected;
        internal TransferredProjectStandardsEventArgs(Document source, Document target, IDictionary<Guid, string> selected)
        {
            SourceDocument = source; TargetDocument = target; m_selected = new Dictionary<Guid, string>(selected);
        }
        public Document SourceDocument { get; private set; }
        public Document TargetDocument { get; private set; }
        public IDictionary<Guid, string> GetSelectedExternalItems() { return new Dictionary<Guid, string>(m_selected); }
    }
}

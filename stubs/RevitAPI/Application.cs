// Stand-in for the Revit host API: the application objects, command attributes, sign-in and entitlement services.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.SSONET
{
    /// <summary>Told by the sign-in service when the user logs in or out.</summary>
    public interface IAdWebServicesObserver
    {
        void OnLoginStateChanged(bool isLoggedIn);
    }
}

namespace Autodesk.Revit
{
    using Autodesk.Revit.SSONET;

    /// <summary>The sign-in state of the session. Starts logged out.</summary>
    public class AdWebServicesBase
    {
        private static readonly AdWebServicesBase s_instance = new AdWebServicesBase();
        private readonly List<IAdWebServicesObserver> m_observers = new List<IAdWebServicesObserver>();
        private bool m_loggedIn;

        public static AdWebServicesBase GetInstance() { return s_instance; }

        public bool IsLoggedIn() { return m_loggedIn; }

        /// <summary>A login here never expires; a logout ends it.</summary>
        public bool IsLoginExpired() { return false; }

        public void AddObserver(IAdWebServicesObserver observer)
        {
            if (observer != null && !m_observers.Contains(observer))
                m_observers.Add(observer);
        }

        /// <summary>Host's part: the user signs out.</summary>
        public void Logout() { SetLoggedIn(false); }

        internal void SetLoggedIn(bool value)
        {
            if (m_loggedIn == value)
                return;
            m_loggedIn = value;
            foreach (IAdWebServicesObserver o in m_observers.ToArray())
                o.OnLoginStateChanged(value);
        }
    }

    /// <summary>The sign-in dialog. Login() signs the user in.</summary>
    public class AdWebServicesBaseUI
    {
        private static readonly AdWebServicesBaseUI s_instance = new AdWebServicesBaseUI();

        public static AdWebServicesBaseUI GetInstance() { return s_instance; }

        public bool Login()
        {
            AdWebServicesBase.GetInstance().SetLoggedIn(true);
            return true;
        }
    }
}

namespace Autodesk.Revit.DB.Collaborate.Interface
{
    /// <summary>The licence check for P&amp;ID projects. The stand-in never grants access.</summary>
    public static class ManagementClientWrapper
    {
        public static Task<bool> HasProjectAccess()
        {
            return Task.FromResult(false);
        }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { ReadOnly }
    public enum RegenerationOption { Manual }
    public enum JournalingMode { UsingCommandData }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class JournalingAttribute : Attribute
    {
        public JournalingAttribute(JournalingMode mode) { }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public enum ProductType { MEP, OMP }

    /// <summary>The session: open documents and journal.</summary>
    public class Application
    {
        // A new session, made by `new UI.UIApplication()`.
        internal Application()
        {
            ControlledApplication = new ControlledApplication(this);
            Documents = new DocumentSet();
            VersionNumber = "2021";
            FamilyTemplatePath = string.Empty;
            JournalComments = new List<string>();
            ReportedExceptions = new List<Exception>();
        }

        public DocumentSet Documents { get; private set; }

        /// <summary>Host's part may set it.</summary>
        public string FamilyTemplatePath { get; set; }

        /// <summary>Host's part may set it.</summary>
        public string VersionNumber { get; set; }

        public void WriteJournalComment(string comment, bool timeStamp)
        {
            JournalComments.Add(comment);
        }

        internal ControlledApplication ControlledApplication { get; private set; }

        /// <summary>Host's part: what WriteJournalComment wrote.</summary>
        public List<string> JournalComments { get; private set; }

        /// <summary>Host's part: exceptions the host caught from add-in code (an updater: its transaction was rolled back; an external event handler).</summary>
        public List<Exception> ReportedExceptions { get; private set; }

        /// <summary>Host's part: opens a new, empty document in this session. No event is raised.</summary>
        public Document CreateDocument(string title, string pathName = "", bool isFamilyDocument = false)
        {
            Document doc = new Document(this, title, pathName, isFamilyDocument);
            Documents.Insert(doc);
            return doc;
        }
    }

    /// <summary>The application as seen during start-up; the document events are raised here.</summary>
    public class ControlledApplication
    {
        internal ControlledApplication(Application app) { Application = app; Product = ProductType.MEP; }

        internal Application Application { get; private set; }

        /// <summary>Host's part may set it.</summary>
        public ProductType Product { get; set; }

        public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized;
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
        public event EventHandler<DocumentCreatedEventArgs> DocumentCreated;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral;
        public event EventHandler<DocumentSynchronizingWithCentralEventArgs> DocumentSynchronizingWithCentral;
        public event EventHandler<FamilyLoadedIntoDocumentEventArgs> FamilyLoadedIntoDocument;
        public event EventHandler<FamilyLoadingIntoDocumentEventArgs> FamilyLoadingIntoDocument;

        internal void OnApplicationInitialized(object sender, ApplicationInitializedEventArgs e) { var h = ApplicationInitialized; if (h != null) h(sender, e); }
        internal void OnDocumentChanged(DocumentChangedEventArgs e) { var h = DocumentChanged; if (h != null) h(Application, e); }
        internal void OnDocumentCreated(DocumentCreatedEventArgs e) { var h = DocumentCreated; if (h != null) h(Application, e); }
        internal void OnDocumentOpened(DocumentOpenedEventArgs e) { var h = DocumentOpened; if (h != null) h(Application, e); }
        internal void OnSynchronized(DocumentSynchronizedWithCentralEventArgs e) { var h = DocumentSynchronizedWithCentral; if (h != null) h(Application, e); }
        internal void OnSynchronizing(DocumentSynchronizingWithCentralEventArgs e) { var h = DocumentSynchronizingWithCentral; if (h != null) h(Application, e); }
        internal void OnFamilyLoaded(FamilyLoadedIntoDocumentEventArgs e) { var h = FamilyLoadedIntoDocument; if (h != null) h(Application, e); }
        internal void OnFamilyLoading(FamilyLoadingIntoDocumentEventArgs e) { var h = FamilyLoadingIntoDocument; if (h != null) h(Application, e); }
    }

    /// <summary>The open documents, in opening order.</summary>
    public class DocumentSet : IEnumerable
    {
        private readonly List<Document> m_docs = new List<Document>();

        public int Size { get { return m_docs.Count; } }

        public IEnumerator GetEnumerator() { return m_docs.ToArray().GetEnumerator(); }

        internal void Insert(Document doc) { if (!m_docs.Contains(doc)) m_docs.Add(doc); }
    }
}

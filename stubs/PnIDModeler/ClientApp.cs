// Stand-in for the PnIDModeler namespace of the P&ID client library: the library's entry
// point (ClientApp) and the host interface it calls back (IHostApp), property comparison
// (PnIdRevitPropertyMapping), project files (CloudDocumentService, Utils), the drawing search
// text and the drawing selection's background work. No WPF type is used here.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Autodesk.ProcessPower.P360.Data;
using Autodesk.ProcessPower.ProjectManagerUI;
using PnIDModeler.ViewModels;
using PnIDModeler.Web;

// The tests read how often a part's status was cleared (StatusClearCount) and make ProjectInfo
// values through internal members.
[assembly: InternalsVisibleTo("RevitModelingHost.Tests")]

namespace PnIDModeler
{
    /// <summary>What the library asks of the application that hosts it.</summary>
    public interface IHostApp
    {
        void ReportError(string mainInstruction, string mainContent = "");

        void UpdateInstanceMappingStorage(int docHash);

        /// <summary>Asks the user to switch the document to another project; true means switch.</summary>
        bool SwitchPnIDProject(string projectId, string projectName);

        bool HasEntitlement();

        /// <summary>The hash of the host's active document (0 when none).</summary>
        int getCurrentRevitDocHashCode();
    }

    /// <summary>The library's application state.</summary>
    public static class ClientApp
    {

        public static IHostApp HostApp { get; set; }

        public static ModelingViewModel ModelerViewModel { get; set; }

        public static P360OpenProjectDialogViewModel ProjectSelectionViewModel { get; set; }

        /// <summary>Asks the panel to redraw: cheap, and harmless when there is no panel.</summary>
        public static void InvalidateView()
        {
            ModelingViewModel model = ModelerViewModel;
            if (model != null)
            {
                model.InvalidateView();
                if (model.CurrentPage != null)
                    model.CurrentPage.InvalidateView();
            }
        }
    }

    /// <summary>How a Revit value is compared with the expected values.</summary>
    public enum CompareType
    {
        /// <summary>The Revit value must equal one of the expected values exactly.</summary>
        eCompareEqual,
        /// <summary>The Revit value, as text, must be one of the expected strings (trimmed, case ignored).</summary>
        eConvertRevitToStrings,
    }

    /// <summary>One P&amp;ID property compared with a Revit parameter of a mapped element.</summary>
    public class PnIdRevitPropertyMapping
    {
        private readonly List<string> m_expectedValues;
        private readonly CompareType m_compareType;

        public PnIdRevitPropertyMapping(string revitBuiltInParamId, string pnIDPropertyName, List<string> expectedValues, string pnIDPropertyValue, CompareType compareType)
        {
            RevitBuiltInParamId = revitBuiltInParamId;
            PnIDPropertyName = pnIDPropertyName;
            m_expectedValues = expectedValues == null ? new List<string>() : new List<string>(expectedValues);
            PnIDPropertyValue = pnIDPropertyValue;
            m_compareType = compareType;
        }

        /// <summary>A shared parameter GUID or a BuiltInParameter name (later the parameter's display name).</summary>
        public string RevitBuiltInParamId { get; set; }

        public string RevitBuiltInParamActualValue { get; set; }

        public string PnIDPropertyName { get; private set; }

        public string PnIDPropertyValue { get; set; }

        public bool PropertyMismatch { get; set; }

        /// <summary>Whether the actual Revit value is one of the expected values.</summary>
        public bool isRevitValueMatch()
        {
            string actual = RevitBuiltInParamActualValue;
            if (m_compareType == CompareType.eCompareEqual)
                return m_expectedValues.Any(v => string.Equals(v, actual, StringComparison.Ordinal));
            if (actual == null)
                return false;
            return m_expectedValues.Any(v => v != null && string.Equals(v.Trim(), actual.Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Small helpers of the library.</summary>
    public static class Utils
    {
        /// <summary>Tolerance for lengths in Revit internal units (feet).</summary>
        private const double Tolerance = 1e-6;

        public static bool AlmostEqual(double a, double b)
        {
            return Math.Abs(a - b) <= Tolerance;
        }

        /// <summary>The local copy of the project's symbol substitution file, under the temp folder.</summary>
        public static string getSubstitutionFileName(string projectId)
        {
            string folder = projectId ?? "";
            foreach (char c in Path.GetInvalidFileNameChars())
                folder = folder.Replace(c, '_');
            return Path.Combine(Path.GetTempPath(), "PnIDModeler", folder, CloudDocumentService.SYMBOLFILENAME);
        }
    }

    /// <summary>Project items on the project server.</summary>
    public static class CloudDocumentService
    {
        /// <summary>The item type of plain files.</summary>
        public static string FILEITEM => "FileItem";

        /// <summary>The name of the project's symbol substitution file.</summary>
        public static string SYMBOLFILENAME => "SymbolSubstitution.xml";

        /// <summary>The project's items with their sequence numbers, or null for an unknown project.</summary>
        public static ObservableCollection<ProjectItemInfo> GetPlantItemInfo(string projectId)
        {
            ProjectData project = ProjectServer.GetProject(projectId);
            if (project == null)
                return null;
            return new ObservableCollection<ProjectItemInfo>(project.Items.Select(MakeItem));
        }

        /// <summary>The project's item of that type and name, or null.</summary>
        public static ProjectItemInfo GetProjectItem(string projectId, string itemType, string name)
        {
            ProjectData project = ProjectServer.GetProject(projectId);
            if (project == null)
                return null;
            ItemData item = project.Items.FirstOrDefault(i =>
                string.Equals(i.Type, itemType, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
            return item == null ? null : MakeItem(item);
        }

        /// <summary>
        /// Writes the item's content to localFileName. An existing file is replaced only when
        /// overwrite is true; the folder is made when createFolder is true.
        /// </summary>
        public static void DownloadPlantItem(ProjectInfo project, ProjectItemInfo item, string localFileName, bool overwrite, bool createFolder)
        {
            if (project == null) throw new ArgumentNullException(nameof(project));
            if (item == null) throw new ArgumentNullException(nameof(item));
            if (File.Exists(localFileName) && !overwrite)
                return;
            string folder = Path.GetDirectoryName(localFileName);
            if (createFolder && !string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            File.WriteAllText(localFileName, item.Content ?? "");
        }

        private static ProjectItemInfo MakeItem(ItemData item)
        {
            return new ProjectItemInfo(item.Id, item.Sequence, item.Name, item.Content);
        }
    }

    /// <summary>The drawing search box of the panel, which the stand-in does not draw.</summary>
    public static class SearchText
    {
        /// <summary>The current search text; null when none.</summary>
        public static string getSearchText()
        {
            return null;
        }
    }

    /// <summary>The drawing selection's background work (thumbnail loading).</summary>
    public static class ESW_DrawingSelection
    {
        /// <summary>Cancelled when the host closes, to stop the background work.</summary>
        public static CancellationTokenSource cancelThreadCancellation { get; } = new CancellationTokenSource();
    }
}

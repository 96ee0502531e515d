// Stand-in for PnIDModeler.ViewModels of the P&ID client library: the view models of the P&ID
// browser panel (pages, panels, drawings, lines, parts), their XML exporters, the row type and
// part status enums, and RelayCommand. No WPF type is used here: these run under Mono.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Autodesk.ProcessPower.P360.Data;
using PnIDModeler.Models;

namespace PnIDModeler.ViewModels
{
    /// <summary>
    /// The kind of a P&amp;ID row. Names the add-in uses for the same kind share one value:
    /// lines/pipes, pipe accessories (valves, fittings), equipment, reducers, and none.
    /// </summary>
    public enum PartRowType
    {
        Invalid = -1,
        None = 0,
        eNoneType = None,
        Line = 1,
        Pipe = Line,
        PipePart = Line,
        eMultiPipeType = Line,
        Valve = 2,
        Fitting = Valve,
        PipeFitting = Valve,
        ePipeAccessory = Valve,
        Equipment = 3,
        eMechanical = Equipment,
        ReducerFitting = 4,
        eReducer = ReducerFitting,
        Instrument = 5,
        Nozzle = 6,
    }

    /// <summary>Placement status of a part, as the host reports it.</summary>
    public enum PartStatus
    {
        eNotPlaced,
        eIgnored,
        ePlacedAndMapped,
        eHasMisMatchedProperty,
    }

    /// <summary>Base of the panel view models: change notification.</summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        internal void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>Tells the view that every property may have changed.</summary>
        public void InvalidateView()
        {
            OnPropertyChanged(string.Empty);
        }

        /// <summary>The context of the active document, which the panels show.</summary>
        internal static PnIdModelerContext Context => PnIdModelerContext.getPnIdModelerContext();

        internal static string ContextProjectName
        {
            get
            {
                PnIdModelerContext context = Context;
                return context != null && context.SelectedProject != null ? context.SelectedProject.Name : null;
            }
        }

        internal static ObservableCollection<LineInfoViewModel> LinesOf(PnIdModelerContext context, DrawingInfoViewModel drawing)
        {
            if (context == null || context.SelectedProject == null || drawing == null)
                return null;
            return context.getLineInfoList(new PnIDKey(context.SelectedProject.Id, drawing.DrawingId, null, null, null));
        }
    }

    /// <summary>
    /// The panel's page holder. Pages: 0 drawing selection, 1 viewer (lines or parts), 2 no
    /// project / select a project / error, 3 project sync in progress.
    /// </summary>
    public class ModelingViewModel : ViewModelBase
    {
        private readonly ViewModelBase[] m_pages = new ViewModelBase[4];
        private ViewModelBase m_currentPage;
        private ProjectInfo m_selectedProject;

        public ProjectInfo SelectedProject
        {
            get { return m_selectedProject; }
            set { m_selectedProject = value; OnPropertyChanged(nameof(SelectedProject)); OnPropertyChanged(nameof(ProjectName)); }
        }

        /// <summary>The shown page, null until a page is chosen.</summary>
        public ViewModelBase CurrentPage => m_currentPage;

        public string ProjectName => m_selectedProject != null ? m_selectedProject.Name : ContextProjectName;

        /// <summary>Shows page 0..3; each page keeps its view model while this holder lives.</summary>
        public void SetCurrentPageByIndex(int index)
        {
            if (index < 0 || index >= m_pages.Length)
                throw new ArgumentOutOfRangeException(nameof(index));
            if (m_pages[index] == null)
            {
                switch (index)
                {
                    case 0: m_pages[0] = new DrawingSelectionViewModel(); break;
                    case 1: m_pages[1] = new ViewerPanelViewModel(); break;
                    case 2: m_pages[2] = new NoProjectViewModel(); break;
                    default: m_pages[3] = new PnIdProjectSyncViewModel(); break;
                }
            }
            m_currentPage = m_pages[index];
            OnPropertyChanged(nameof(CurrentPage));
        }
    }

    /// <summary>The view model of the panel's main page.</summary>
    public class ESWViewModel : ModelingViewModel
    {
        public ESWViewModel()
        {
        }
    }

    /// <summary>Page 2: no project linked, project selection or error.</summary>
    internal sealed class NoProjectViewModel : ViewModelBase
    {
    }

    /// <summary>Page 3: the project is being synced.</summary>
    public class PnIdProjectSyncViewModel : ViewModelBase
    {
        private int m_syncProgress;

        internal PnIdProjectSyncViewModel()
        {
        }

        /// <summary>0..100.</summary>
        public int SyncProgress
        {
            get { return m_syncProgress; }
            set { m_syncProgress = Math.Max(0, Math.Min(100, value)); OnPropertyChanged(nameof(SyncProgress)); }
        }
    }

    /// <summary>Page 0: the project's drawings, filtered by the search text.</summary>
    public class DrawingSelectionViewModel : ViewModelBase
    {
        internal DrawingSelectionViewModel()
        {
        }

        public string ProjectName => ContextProjectName;

        private static IEnumerable<DrawingInfoViewModel> Drawings(PnIdModelerContext context)
        {
            if (context == null || context.SelectedProject == null)
                return Enumerable.Empty<DrawingInfoViewModel>();
            return (IEnumerable<DrawingInfoViewModel>)context.getDrawingInfoList(PnIDKey.NewProjectIdKey(context.SelectedProject.Id))
                ?? Enumerable.Empty<DrawingInfoViewModel>();
        }

        private static bool Matches(string text, string search)
        {
            return string.IsNullOrEmpty(search) ||
                   (text != null && text.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0);
        }

        private static bool Matches(LineInfoViewModel line, string search)
        {
            return Matches(line.LineTag, search) || Matches(line.Service, search);
        }

        /// <summary>Every drawing of the project.</summary>
        public ObservableCollection<DrawingInfoViewModelExporter> DrawingsListExporter
        {
            get { return new ObservableCollection<DrawingInfoViewModelExporter>(Drawings(Context).Select(d => new DrawingInfoViewModelExporter(d))); }
        }

        /// <summary>The drawings whose name matches the search text or that hold a matching line.</summary>
        public ObservableCollection<DrawingInfoViewModelExporter> DrawingCollectionExporter
        {
            get
            {
                PnIdModelerContext context = Context;
                string search = SearchText.getSearchText();
                var result = new ObservableCollection<DrawingInfoViewModelExporter>();
                foreach (DrawingInfoViewModel d in Drawings(context))
                {
                    IEnumerable<LineInfoViewModel> lines = (IEnumerable<LineInfoViewModel>)LinesOf(context, d) ?? Enumerable.Empty<LineInfoViewModel>();
                    if (Matches(d.DrawingName, search) || lines.Any(l => Matches(l, search)))
                        result.Add(new DrawingInfoViewModelExporter(d));
                }
                return result;
            }
        }

        /// <summary>The cached lines of all drawings whose tag or service matches the search text.</summary>
        public ObservableCollection<LineInfoViewModelExporter> LineCollectionExporter
        {
            get
            {
                PnIdModelerContext context = Context;
                string search = SearchText.getSearchText();
                var result = new ObservableCollection<LineInfoViewModelExporter>();
                foreach (DrawingInfoViewModel d in Drawings(context))
                {
                    ObservableCollection<LineInfoViewModel> lines = LinesOf(context, d);
                    if (lines == null)
                        continue;
                    foreach (LineInfoViewModel l in lines.Where(l => Matches(l, search)))
                        result.Add(new LineInfoViewModelExporter(l, d));
                }
                return result;
            }
        }
    }

    /// <summary>Page 1: the viewer, with the line list (panel 0) or the parts list (panel 1).</summary>
    public class ViewerPanelViewModel : ViewModelBase
    {
        private readonly ViewModelBase[] m_panels = { new LineSelectionViewModel(), new PartsListViewModel() };
        private int m_panelIndex;

        internal ViewerPanelViewModel()
        {
        }

        public ViewModelBase CurrentPanel => m_panels[m_panelIndex];

        public void SetCurrentPanelByIndex(int index)
        {
            if (index < 0 || index >= m_panels.Length)
                throw new ArgumentOutOfRangeException(nameof(index));
            m_panelIndex = index;
            OnPropertyChanged(nameof(CurrentPanel));
        }
    }

    /// <summary>The lines of the selected drawing.</summary>
    public class LineSelectionViewModel : ViewModelBase
    {
        internal LineSelectionViewModel()
        {
        }

        public string ProjectName => ContextProjectName;

        public DrawingInfoViewModel SelectedDrawing
        {
            get { PnIdModelerContext context = Context; return context == null ? null : context.SelectedDrawing; }
        }

        /// <summary>The cached lines of the selected drawing (empty when none).</summary>
        public ObservableCollection<LineInfoViewModel> LinesList
        {
            get
            {
                PnIdModelerContext context = Context;
                return LinesOf(context, context == null ? null : context.SelectedDrawing) ?? new ObservableCollection<LineInfoViewModel>();
            }
        }

        public ObservableCollection<LineInfoViewModelExporter> LineCollectionExporter
        {
            get
            {
                DrawingInfoViewModel drawing = SelectedDrawing;
                return new ObservableCollection<LineInfoViewModelExporter>(LinesList.Select(l => new LineInfoViewModelExporter(l, drawing)));
            }
        }

        public void RaiseDrawingProgressChanged()
        {
            OnPropertyChanged(nameof(SelectedDrawing));
            OnPropertyChanged(nameof(LinesList));
        }
    }

    /// <summary>The parts of the selected line: start part, inline parts, end part.</summary>
    public class PartsListViewModel : ViewModelBase
    {
        internal PartsListViewModel()
        {
        }

        public string ProjectName => ContextProjectName;

        public DrawingInfoViewModel SelectedDrawing
        {
            get { PnIdModelerContext context = Context; return context == null ? null : context.SelectedDrawing; }
        }

        public LineInfoViewModel SelectedLine
        {
            get { PnIdModelerContext context = Context; return context == null ? null : context.SelectedLineInfo; }
        }

        public ObservableCollection<PartInfoViewModelExporter> PartsListExporter
        {
            get
            {
                var result = new ObservableCollection<PartInfoViewModelExporter>();
                PnIdModelerContext context = Context;
                DrawingInfoViewModel drawing = SelectedDrawing;
                LineInfoViewModel line = SelectedLine;
                if (context == null || context.SelectedProject == null || drawing == null || line == null)
                    return result;
                var key = new PnIDKey(context.SelectedProject.Id, drawing.DrawingId, line.LineId, null, null);
                PartInfoViewModel start = context.getStartPart(key);
                if (start != null)
                    result.Add(new PartInfoViewModelExporter(start));
                ObservableCollection<PartInfoViewModel> inline = context.getInlinePartList(key);
                if (inline != null)
                {
                    foreach (PartInfoViewModel p in inline)
                        result.Add(new PartInfoViewModelExporter(p));
                }
                PartInfoViewModel end = context.getEndPart(key);
                if (end != null)
                    result.Add(new PartInfoViewModelExporter(end));
                return result;
            }
        }
    }

    /// <summary>A drawing of the project.</summary>
    public class DrawingInfoViewModel : ViewModelBase
    {
        internal DrawingInfoViewModel(string drawingId, string drawingName, string thumbnailImageString)
        {
            DrawingId = drawingId;
            DrawingName = drawingName;
            ThumbnailImageString = thumbnailImageString;
        }

        public string DrawingId { get; private set; }

        public string DrawingName { get; private set; }

        /// <summary>The drawing's thumbnail, a base64 image.</summary>
        public string ThumbnailImageString { get; private set; }
    }

    /// <summary>A line (line group) of a drawing.</summary>
    public class LineInfoViewModel : ViewModelBase
    {
        internal LineInfoViewModel(string lineId, string lineTag, string service, string drawingId)
        {
            LineId = lineId;
            LineTag = lineTag;
            Service = service;
            DrawingId = drawingId;
        }

        public string LineId { get; private set; }

        public string LineTag { get; private set; }

        /// <summary>The line's service, e.g. "Process Water".</summary>
        public string Service { get; private set; }

        internal string DrawingId { get; private set; }

        /// <summary>Tells the view to refresh the line's placement progress.</summary>
        public void RaiseLineProgressChange()
        {
            InvalidateView();
        }
    }

    /// <summary>
    /// A part row of a line. The context hands out one instance per row, so instances can be
    /// compared by reference and used as dictionary keys.
    /// </summary>
    public class PartInfoViewModel : ViewModelBase
    {
        /// <summary>Where the part sits on its line; stored as an int in documents.</summary>
        public enum PartEndType
        {
            None = 0,
            Start = 1,
            End = 2,
            ANY = 3,
        }

        internal PartInfoViewModel(Row partRow, PartRowType rowType, PartEndType endType, string lineId, string partTag, int index, bool isBranch)
        {
            PartRow = partRow;
            RowType = rowType;
            EndType = endType;
            LineId = lineId;
            PartTag = partTag;
            Index = index;
            IsBranch = isBranch;
        }

        public Row PartRow { get; private set; }

        public PartRowType RowType { get; private set; }

        public PartEndType EndType { get; private set; }

        public string PartId => PartRow.Id;

        public string LineId { get; private set; }

        public string PartTag { get; private set; }

        /// <summary>The index of the row among the rows sharing its part id (segments of one pipe run).</summary>
        public int Index { get; private set; }

        public bool IsBranch { get; private set; }

        /// <summary>How many times the status was cleared; the view asks the host again after each.</summary>
        internal int StatusClearCount { get; private set; }

        /// <summary>Drops the shown status, so the view asks the host for it again.</summary>
        public void clearMappingStatus()
        {
            StatusClearCount++;
            InvalidateView();
        }
    }

    /// <summary>A drawing as written to the XML export.</summary>
    public class DrawingInfoViewModelExporter
    {
        public DrawingInfoViewModelExporter()
        {
        }

        internal DrawingInfoViewModelExporter(DrawingInfoViewModel drawing)
        {
            DrawingId = drawing.DrawingId;
            DrawingName = drawing.DrawingName;
        }

        public string DrawingId { get; set; }

        public string DrawingName { get; set; }
    }

    /// <summary>A line as written to the XML export.</summary>
    public class LineInfoViewModelExporter
    {
        public LineInfoViewModelExporter()
        {
        }

        internal LineInfoViewModelExporter(LineInfoViewModel line, DrawingInfoViewModel drawing)
        {
            LineId = line.LineId;
            LineTag = line.LineTag;
            Service = line.Service;
            DrawingName = drawing == null ? null : drawing.DrawingName;
        }

        public string LineId { get; set; }

        public string LineTag { get; set; }

        public string Service { get; set; }

        public string DrawingName { get; set; }
    }

    /// <summary>A part as written to the XML export.</summary>
    public class PartInfoViewModelExporter
    {
        public PartInfoViewModelExporter()
        {
        }

        internal PartInfoViewModelExporter(PartInfoViewModel part)
        {
            PartId = part.PartId;
            PartTag = part.PartTag;
            LineId = part.LineId;
            RowType = RowTypeName(part.RowType);
            EndType = part.EndType.ToString();
            Index = part.Index;
            object value;
            if (part.PartRow.Properties.TryGetValue("PnPClassName", out value))
                ClassName = value as string;
            if (part.PartRow.Properties.TryGetValue("Size", out value))
                Size = value as string;
        }

        /// <summary>One name per kind of row (the enum has several names for one value).</summary>
        internal static string RowTypeName(PartRowType rowType)
        {
            switch (rowType)
            {
                case PartRowType.Invalid: return "Invalid";
                case PartRowType.Line: return "Line";
                case PartRowType.Valve: return "Valve";
                case PartRowType.Equipment: return "Equipment";
                case PartRowType.ReducerFitting: return "ReducerFitting";
                case PartRowType.Instrument: return "Instrument";
                case PartRowType.Nozzle: return "Nozzle";
                default: return "None";
            }
        }

        public string PartId { get; set; }

        public string PartTag { get; set; }

        public string LineId { get; set; }

        public string RowType { get; set; }

        public string EndType { get; set; }

        public int Index { get; set; }

        public string ClassName { get; set; }

        public string Size { get; set; }
    }

    /// <summary>A command that runs an action; it can always execute.</summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> m_execute;

        public RelayCommand(Action<object> execute)
        {
            m_execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            m_execute(parameter);
        }
    }
}

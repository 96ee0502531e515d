// Stand-in for PnIDModeler.Models of the P&ID client library: the key that names a project,
// drawing, line or part (PnIDKey), the per-document store of project data
// (PnIdModelerContext) and the usage-data waypoints (PnIDWaypoint).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.ProcessPower.P360.Data;
using MC3DotNetWrapper;
using PnIDModeler.ViewModels;
using PnIDModeler.Web;

namespace PnIDModeler.Models
{
    /// <summary>
    /// Names a project, a drawing, a line or a part. Two keys are equal when all their ids are
    /// equal (ordinal). Stored as JSON in the documents, hence the settable properties.
    /// </summary>
    public class PnIDKey : IEquatable<PnIDKey>
    {
        public PnIDKey()
        {
        }

        /// <summary>systemIndex is the index of a system within a line; the add-in passes null.</summary>
        public PnIDKey(string projectId, string drawingId, string lineId, string partId, string systemIndex)
        {
            ProjectId = projectId;
            DrawingId = drawingId;
            LineId = lineId;
            PartId = partId;
            SystemIndex = systemIndex;
        }

        public string ProjectId { get; set; }

        public string DrawingId { get; set; }

        public string LineId { get; set; }

        public string PartId { get; set; }

        internal string SystemIndex { get; set; }

        /// <summary>The key of a project; without an id, the id of the context's project.</summary>
        public static PnIDKey NewProjectIdKey(string projectId, PnIdModelerContext context = null)
        {
            if (projectId == null && context != null && context.SelectedProject != null)
                projectId = context.SelectedProject.Id;
            return new PnIDKey(projectId, null, null, null, null);
        }

        /// <summary>The key of a line group: only its line id.</summary>
        public static PnIDKey NewLineIdKey(string lineId)
        {
            return new PnIDKey(null, null, lineId, null, null);
        }

        /// <summary>The key of a part: its id, and the context's project id when a context is given.</summary>
        public static PnIDKey NewPartIdKey(string partId, PnIdModelerContext context = null)
        {
            string projectId = null;
            if (context != null && context.SelectedProject != null)
                projectId = context.SelectedProject.Id;
            return new PnIDKey(projectId, null, null, partId, null);
        }

        public bool Equals(PnIDKey other)
        {
            if (ReferenceEquals(other, null))
                return false;
            return string.Equals(ProjectId, other.ProjectId, StringComparison.Ordinal)
                && string.Equals(DrawingId, other.DrawingId, StringComparison.Ordinal)
                && string.Equals(LineId, other.LineId, StringComparison.Ordinal)
                && string.Equals(PartId, other.PartId, StringComparison.Ordinal)
                && string.Equals(SystemIndex, other.SystemIndex, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as PnIDKey);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                foreach (string s in new[] { ProjectId, DrawingId, LineId, PartId, SystemIndex })
                    hash = hash * 31 + (s == null ? 0 : StringComparer.Ordinal.GetHashCode(s));
                return hash;
            }
        }

        public static bool operator ==(PnIDKey a, PnIDKey b)
        {
            if (ReferenceEquals(a, null))
                return ReferenceEquals(b, null);
            return a.Equals(b);
        }

        public static bool operator !=(PnIDKey a, PnIDKey b)
        {
            return !(a == b);
        }

        /// <summary>Deterministic: "project/drawing/line/part", an unset id left empty.</summary>
        public override string ToString()
        {
            string s = (ProjectId ?? "") + "/" + (DrawingId ?? "") + "/" + (LineId ?? "") + "/" + (PartId ?? "");
            if (SystemIndex != null)
                s += "/" + SystemIndex;
            return s;
        }
    }

    /// <summary>
    /// The P&amp;ID data of one document: the selected project, drawing, line and part, and the
    /// drawing, line and part caches filled from the project server. Contexts are kept per
    /// document hash. The create* methods read the server; the get* methods only read the caches.
    /// Safe to use from worker threads.
    /// </summary>
    public class PnIdModelerContext
    {
        private static readonly object s_storeLock = new object();
        private static readonly Dictionary<int, PnIdModelerContext> s_contexts = new Dictionary<int, PnIdModelerContext>();

        public static PnIdModelerContext getPnIDModelerContext(int docHash)
        {
            lock (s_storeLock)
            {
                PnIdModelerContext context;
                return s_contexts.TryGetValue(docHash, out context) ? context : null;
            }
        }

        /// <summary>Makes an empty context for the document, replacing any it had, and returns it.</summary>
        public static PnIdModelerContext createPnIDModelerContext(int docHash)
        {
            var context = new PnIdModelerContext();
            lock (s_storeLock)
                s_contexts[docHash] = context;
            return context;
        }

        /// <summary>Sets the document's context; null removes it.</summary>
        public static void setPnIDModelerContext(int docHash, PnIdModelerContext context)
        {
            lock (s_storeLock)
            {
                if (context == null)
                    s_contexts.Remove(docHash);
                else
                    s_contexts[docHash] = context;
            }
        }

        public static void removePnIDModelerContext(int docHash)
        {
            lock (s_storeLock)
                s_contexts.Remove(docHash);
        }

        /// <summary>The context of the host's active document, or null.</summary>
        public static PnIdModelerContext getPnIdModelerContext()
        {
            IHostApp host = ClientApp.HostApp;
            if (host == null)
                return null;
            return getPnIDModelerContext(host.getCurrentRevitDocHashCode());
        }

        /// <summary>The parts of one line: start part, inline parts in order, end part.</summary>
        private class LineParts
        {
            public PnIDKey Key;
            public PartInfoViewModel Start;
            public ObservableCollection<PartInfoViewModel> Inline;
            public PartInfoViewModel End;

            public IEnumerable<PartInfoViewModel> All(bool onlyInline)
            {
                if (!onlyInline && Start != null)
                    yield return Start;
                foreach (PartInfoViewModel p in Inline)
                    yield return p;
                if (!onlyInline && End != null)
                    yield return End;
            }
        }

        private readonly object m_lock = new object();
        private readonly Dictionary<PnIDKey, ObservableCollection<DrawingInfoViewModel>> m_drawings = new Dictionary<PnIDKey, ObservableCollection<DrawingInfoViewModel>>();
        private readonly Dictionary<PnIDKey, ObservableCollection<LineInfoViewModel>> m_lines = new Dictionary<PnIDKey, ObservableCollection<LineInfoViewModel>>();
        // In the order the caches were made, so lookups by part or line id are deterministic.
        private readonly List<LineParts> m_parts = new List<LineParts>();
        private Dictionary<string, ClassData> m_tables;
        private ProjectInfo m_selectedProject;
        private ObservableCollection<ProjectItemInfo> m_projectInfos;

        public ProjectInfo SelectedProject
        {
            get { lock (m_lock) return m_selectedProject; }
            set
            {
                lock (m_lock)
                {
                    // The class tables belong to the project: another project reads its own.
                    if (m_selectedProject == null || value == null || m_selectedProject.Id != value.Id)
                        m_tables = null;
                    m_selectedProject = value;
                }
            }
        }

        public DrawingInfoViewModel SelectedDrawing { get; set; }

        public LineInfoViewModel SelectedLineInfo { get; set; }

        public PartInfoViewModel SelectedPart { get; set; }

        /// <summary>The project's items as last read from the server.</summary>
        public ObservableCollection<ProjectItemInfo> ProjectInfos
        {
            get { lock (m_lock) return m_projectInfos; }
            set { lock (m_lock) m_projectInfos = value; }
        }

        /// <summary>Every property name of the cached parts, sorted; the same instance throughout.</summary>
        public ObservableCollection<string> AvailablePnIDPropertyNames { get; } = new ObservableCollection<string>();

        /// <summary>The class tables of the project (table id, display name), read with its drawings; the same instance throughout.</summary>
        public ObservableCollection<KeyValuePair<string, string>> AvailablePnIDClasses { get; } = new ObservableCollection<KeyValuePair<string, string>>();

        /// <summary>Drops all server data (drawings, lines, parts, class tables); the selections stay.</summary>
        public void reset()
        {
            lock (m_lock)
            {
                m_drawings.Clear();
                m_lines.Clear();
                m_parts.Clear();
                m_tables = null;
                AvailablePnIDPropertyNames.Clear();
                AvailablePnIDClasses.Clear();
            }
        }

        private static PnIDKey ProjectKey(PnIDKey key)
        {
            return new PnIDKey(key.ProjectId, null, null, null, null);
        }

        private static PnIDKey DrawingKey(PnIDKey key)
        {
            return new PnIDKey(key.ProjectId, key.DrawingId, null, null, null);
        }

        private static PnIDKey LineKey(PnIDKey key)
        {
            return new PnIDKey(key.ProjectId, key.DrawingId, key.LineId, null, null);
        }

        public ObservableCollection<DrawingInfoViewModel> getDrawingInfoList(PnIDKey projectKey)
        {
            lock (m_lock)
            {
                ObservableCollection<DrawingInfoViewModel> list;
                return m_drawings.TryGetValue(ProjectKey(projectKey), out list) ? list : null;
            }
        }

        /// <summary>Reads the project's drawings from the server, caches and returns them.</summary>
        public ObservableCollection<DrawingInfoViewModel> createDrawingInfoListCache(PnIDKey projectKey)
        {
            ProjectData project = ProjectServer.RequireProject(projectKey.ProjectId);
            var list = new ObservableCollection<DrawingInfoViewModel>(
                project.Drawings.Select(d => new DrawingInfoViewModel(d.Id, d.Name, d.Thumbnail)));
            lock (m_lock)
            {
                m_drawings[ProjectKey(projectKey)] = list;
                AvailablePnIDClasses.Clear();
                foreach (ClassData c in project.Classes)
                    AvailablePnIDClasses.Add(new KeyValuePair<string, string>(c.Id, c.DisplayName));
            }
            return list;
        }

        public ObservableCollection<LineInfoViewModel> getLineInfoList(PnIDKey drawingKey)
        {
            lock (m_lock)
            {
                ObservableCollection<LineInfoViewModel> list;
                return m_lines.TryGetValue(DrawingKey(drawingKey), out list) ? list : null;
            }
        }

        /// <summary>Reads the lines of the key's drawing from the server, caches and returns them.</summary>
        public ObservableCollection<LineInfoViewModel> createLineInfoListCache(PnIDKey drawingKey)
        {
            ProjectData project = ProjectServer.RequireProject(drawingKey.ProjectId);
            var list = new ObservableCollection<LineInfoViewModel>(
                project.Lines.Where(l => l.DrawingId == drawingKey.DrawingId)
                             .Select(l => new LineInfoViewModel(l.Id, l.Tag, l.Service, l.DrawingId)));
            lock (m_lock)
                m_lines[DrawingKey(drawingKey)] = list;
            return list;
        }

        /// <summary>The inline parts of the key's line in flow order, or null when not cached.</summary>
        public ObservableCollection<PartInfoViewModel> getInlinePartList(PnIDKey lineKey)
        {
            lock (m_lock)
            {
                LineParts parts = FindLine(LineKey(lineKey));
                return parts == null ? null : parts.Inline;
            }
        }

        /// <summary>Reads the parts of the key's line from the server and caches them; returns the inline parts.</summary>
        public ObservableCollection<PartInfoViewModel> createPartListCache(PnIDKey lineKey)
        {
            PnIDKey key = LineKey(lineKey);
            ProjectData project = ProjectServer.RequireProject(key.ProjectId);
            LineData line = project.Lines.FirstOrDefault(l => l.Id == key.LineId && l.DrawingId == key.DrawingId);
            var parts = new LineParts { Key = key, Inline = new ObservableCollection<PartInfoViewModel>() };
            if (line != null)
            {
                parts.Start = MakePart(line.StartPart, line.Id, PartInfoViewModel.PartEndType.Start);
                foreach (PartData p in line.InlineParts)
                    parts.Inline.Add(MakePart(p, line.Id, PartInfoViewModel.PartEndType.None));
                parts.End = MakePart(line.EndPart, line.Id, PartInfoViewModel.PartEndType.End);
            }
            lock (m_lock)
            {
                m_parts.RemoveAll(lp => lp.Key == key);
                m_parts.Add(parts);
                foreach (PartInfoViewModel p in parts.All(false))
                {
                    foreach (string name in p.PartRow.Properties.Keys)
                        AddPropertyName(name);
                }
            }
            return parts.Inline;
        }

        private static PartInfoViewModel MakePart(PartData data, string lineId, PartInfoViewModel.PartEndType defaultEndType)
        {
            if (data == null)
                return null;
            PartRowType rowType = (PartRowType)Enum.Parse(typeof(PartRowType), data.RowType ?? "None", true);
            PartInfoViewModel.PartEndType endType = data.EndType == null ? defaultEndType
                : (PartInfoViewModel.PartEndType)Enum.Parse(typeof(PartInfoViewModel.PartEndType), data.EndType, true);
            var properties = new Dictionary<string, object>();
            foreach (KeyValuePair<string, string> kv in data.Properties)
                properties[kv.Key] = kv.Value;
            string tag = data.Tag;
            object tagProperty;
            if (tag == null && properties.TryGetValue("Tag", out tagProperty))
                tag = tagProperty as string;
            return new PartInfoViewModel(new Row(data.Id, properties), rowType, endType, lineId, tag, data.Index, data.IsBranch);
        }

        private void AddPropertyName(string name)
        {
            ObservableCollection<string> names = AvailablePnIDPropertyNames;
            if (names.Contains(name))
                return;
            int at = 0;
            while (at < names.Count && string.CompareOrdinal(names[at], name) < 0)
                at++;
            names.Insert(at, name);
        }

        private LineParts FindLine(PnIDKey lineKey)
        {
            return m_parts.FirstOrDefault(lp => lp.Key == lineKey);
        }

        /// <summary>
        /// Every part of the project (start, inline and end parts of each line), or null while the
        /// drawing, line or part caches of the project are not all made.
        /// </summary>
        public ObservableCollection<PartInfoViewModel> getAllPartsByProject(PnIDKey projectKey)
        {
            lock (m_lock)
            {
                ObservableCollection<DrawingInfoViewModel> drawings;
                if (!m_drawings.TryGetValue(ProjectKey(projectKey), out drawings))
                    return null;
                var all = new ObservableCollection<PartInfoViewModel>();
                foreach (DrawingInfoViewModel drawing in drawings)
                {
                    ObservableCollection<LineInfoViewModel> lines;
                    if (!m_lines.TryGetValue(new PnIDKey(projectKey.ProjectId, drawing.DrawingId, null, null, null), out lines))
                        return null;
                    foreach (LineInfoViewModel line in lines)
                    {
                        LineParts parts = FindLine(new PnIDKey(projectKey.ProjectId, drawing.DrawingId, line.LineId, null, null));
                        if (parts == null)
                            return null;
                        foreach (PartInfoViewModel p in parts.All(false))
                            all.Add(p);
                    }
                }
                return all;
            }
        }

        public PartInfoViewModel getStartPart(PnIDKey lineKey)
        {
            lock (m_lock)
            {
                LineParts parts = FindLine(LineKey(lineKey));
                return parts == null ? null : parts.Start;
            }
        }

        public PartInfoViewModel getEndPart(PnIDKey lineKey)
        {
            lock (m_lock)
            {
                LineParts parts = FindLine(LineKey(lineKey));
                return parts == null ? null : parts.End;
            }
        }

        /// <summary>Every cached line's start part with that part id (a part may start several lines).</summary>
        public IEnumerable<PartInfoViewModel> getStartPart(string partId)
        {
            lock (m_lock)
                return m_parts.Where(lp => lp.Start != null && lp.Start.PartId == partId).Select(lp => lp.Start).ToList();
        }

        /// <summary>Every cached line's end part with that part id.</summary>
        public IEnumerable<PartInfoViewModel> getEndPart(string partId)
        {
            lock (m_lock)
                return m_parts.Where(lp => lp.End != null && lp.End.PartId == partId).Select(lp => lp.End).ToList();
        }

        /// <summary>The parts of every cached line with the key's line id (only the inline ones when onlyInline).</summary>
        public IEnumerable<PartInfoViewModel> getAllPartsByLineGroup(PnIDKey lineKey, bool onlyInline)
        {
            lock (m_lock)
            {
                return m_parts.Where(lp => lp.Key.LineId == lineKey.LineId &&
                                           (lineKey.ProjectId == null || lp.Key.ProjectId == lineKey.ProjectId))
                              .SelectMany(lp => lp.All(onlyInline)).ToList();
            }
        }

        /// <summary>The key (project, drawing, line) of the cached line that holds this part instance, or null.</summary>
        public PnIDKey getBranchKeyByPartInfo(PartInfoViewModel part)
        {
            if (part == null)
                return null;
            lock (m_lock)
            {
                LineParts parts = m_parts.FirstOrDefault(lp => lp.All(false).Any(p => ReferenceEquals(p, part)))
                    ?? m_parts.FirstOrDefault(lp => lp.Key.LineId == part.LineId && lp.All(false).Any(p => p.PartId == part.PartId));
                return parts == null ? null : new PnIDKey(parts.Key.ProjectId, parts.Key.DrawingId, parts.Key.LineId, null, null);
            }
        }

        /// <summary>The line the part lies on, from the cached line lists, or null.</summary>
        public LineInfoViewModel getLineInfo(PartInfoViewModel part)
        {
            if (part == null)
                return null;
            PnIDKey key = getBranchKeyByPartInfo(part);
            lock (m_lock)
            {
                if (key != null)
                {
                    ObservableCollection<LineInfoViewModel> lines;
                    if (m_lines.TryGetValue(DrawingKey(key), out lines))
                        return lines.FirstOrDefault(l => l.LineId == key.LineId);
                }
                return m_lines.Values.SelectMany(l => l).FirstOrDefault(l => l.LineId == part.LineId);
            }
        }

        /// <summary>
        /// Completes a key that holds only a part id: the key NewPartIdKey(partId, this) with the
        /// line id of the line the part lies on (the selected line first, else the first cached
        /// line that holds it; null when no cached line does).
        /// </summary>
        public PnIDKey compositPartListKey(PnIDKey keyWithOnlyPartId)
        {
            PnIDKey key = PnIDKey.NewPartIdKey(keyWithOnlyPartId.PartId, this);
            key.LineId = keyWithOnlyPartId.LineId;
            if (key.LineId != null)
                return key;
            lock (m_lock)
            {
                LineInfoViewModel selected = SelectedLineInfo;
                LineParts parts = null;
                if (selected != null)
                    parts = m_parts.FirstOrDefault(lp => lp.Key.LineId == selected.LineId && lp.All(false).Any(p => p.PartId == key.PartId));
                if (parts == null)
                    parts = m_parts.FirstOrDefault(lp => lp.All(false).Any(p => p.PartId == key.PartId));
                if (parts != null)
                    key.LineId = parts.Key.LineId;
            }
            return key;
        }

        private Dictionary<string, ClassData> Tables()
        {
            lock (m_lock)
            {
                if (m_tables == null)
                {
                    ProjectInfo project = m_selectedProject;
                    if (project == null)
                        return new Dictionary<string, ClassData>();
                    ProjectData data = ProjectServer.GetProject(project.Id);
                    m_tables = new Dictionary<string, ClassData>(StringComparer.Ordinal);
                    if (data != null)
                    {
                        foreach (ClassData c in data.Classes)
                            m_tables[c.Id] = c;
                    }
                }
                return m_tables;
            }
        }

        /// <summary>The class table of the selected project with that class name, or null.</summary>
        public Table GetTable(string className)
        {
            ClassData data;
            if (className == null || !Tables().TryGetValue(className, out data))
                return null;
            return new Table(data.Id, string.IsNullOrEmpty(data.BaseTable) ? null : data.BaseTable);
        }

        /// <summary>The display name of a class table, or null when unknown.</summary>
        public string GetDisplayNameByTableId(string tableId)
        {
            ClassData data;
            if (tableId == null || !Tables().TryGetValue(tableId, out data))
                return null;
            return data.DisplayName;
        }
    }

    /// <summary>
    /// Usage-data waypoints: the state and attribute names the add-in reports, and the sink the
    /// reports go to (kept in memory).
    /// </summary>
    public static class PnIDWaypoint
    {
        public static string state_Generic => "PnIDModeler.Generic";
        public static string att_settingDialogOpenTS => "settingDialogOpenTS";
        public static string att_settingDialogCloseTS => "settingDialogCloseTS";
        public static string att_mapToExistingCommand => "mapToExistingCommand";
        public static string att_placePartCommand => "placePartCommand";
        public static string att_downloadPnidDataStartTS => "downloadPnidDataStartTS";
        public static string att_downloadPnidDataEndTS => "downloadPnidDataEndTS";
        public static string att_downloadPnidError => "downloadPnidError";
        public static string att_pnidProjectName => "pnidProjectName";
        public static string att_revitProjectName => "revitProjectName";
        public static string att_pnidDrawingCount => "pnidDrawingCount";
        public static string att_pnidLineGroupCount => "pnidLineGroupCount";
        public static string att_pipeAccessoryCount => "pipeAccessoryCount";
        public static string att_mechanicalEquipmentgCount => "mechanicalEquipmentCount";
        public static string att_reducerCount => "reducerCount";
        public static string att_transferProjectStandard => "transferProjectStandard";
        public static string att_objectMappingSetting => "objectMappingSetting";
        public static string att_clearMappingCommand => "clearMappingCommand";
        public static string att_ignorePartCommand => "ignorePartCommand";

        /// <summary>Hands the state to the usage-data service, which the stand-in does not have.</summary>
        public static void collectADPData(mgMLState state)
        {
        }

        /// <summary>"tag,category" for a part, e.g. "V-101,PipeAccessory".</summary>
        public static string getPartCategory(PartInfoViewModel part)
        {
            if (part == null)
                return "";
            string category;
            switch (part.RowType)
            {
                case PartRowType.Line: category = "Pipe"; break;
                case PartRowType.Valve: category = "PipeAccessory"; break;
                case PartRowType.Equipment: category = "MechanicalEquipment"; break;
                case PartRowType.ReducerFitting: category = "Reducer"; break;
                case PartRowType.Instrument: category = "Instrument"; break;
                case PartRowType.Nozzle: category = "Nozzle"; break;
                default: category = "None"; break;
            }
            return (part.PartTag ?? "") + "," + category;
        }
    }
}

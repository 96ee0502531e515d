// Stand-in for the P&ID project server (the cloud service behind PnIDModeler.Web) and for the
// web request the add-in sends to it for the line ends of a project.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.ProcessPower.P360.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PnIDModeler.Web
{
    /// <summary>
    /// The project server: it reads projects from a folder of JSON files, one file per project,
    /// named <c>&lt;Root&gt;/&lt;projectId&gt;.json</c>. The folder is <see cref="Root"/>, which
    /// the host part sets, or else the environment variable PNID_PROJECT_SERVER_ROOT. Without
    /// either, the server knows no project. Files are read again on every request, so a change on
    /// disk (a new item sequence, say) is seen by the next request.
    ///
    /// File format (property names are matched without regard to case):
    /// <code>
    /// {
    ///   "id": "proj-1", "name": "Sample Plant",
    ///   "items":    [ { "id": "...", "sequence": 3, "type": "FileItem", "name": "...", "content": "text written by DownloadPlantItem" } ],
    ///   "classes":  [ { "id": "GateValve", "baseTable": "Valve", "displayName": "Gate Valve" } ],
    ///   "drawings": [ { "id": "dwg-1", "name": "PID-001", "thumbnail": "base64 image" } ],
    ///   "lines": [ {
    ///       "id": "101", "tag": "PW-101", "service": "Process Water", "drawingId": "dwg-1",
    ///       "startPart":   { part },
    ///       "inlineParts": [ { part }, ... ],      (in flow order)
    ///       "endPart":     { part } } ],
    ///   "lineEnds": [ { "id": "le-1", "connectedPart": 1001, "pipeLineGroup": 101 } ]
    /// }
    /// part = { "id": "1001", "rowType": "Equipment", "endType": "Start", "tag": "P-101",
    ///          "index": 0, "isBranch": false, "properties": { "Tag": "P-101", "PnPClassName": "Pump", ... } }
    /// </code>
    /// rowType and endType are names of PartRowType and PartInfoViewModel.PartEndType. endType
    /// may be left out: it is then Start for the start part, End for the end part and None for
    /// inline parts. A part's tag defaults to its "Tag" property. Several inline rows may share one
    /// id (the segments of one pipe run), told apart by index.
    /// </summary>
    public static class ProjectServer
    {
        internal const string RootVariable = "PNID_PROJECT_SERVER_ROOT";

        private static string s_root;

        /// <summary>The folder of project files; when null, PNID_PROJECT_SERVER_ROOT is used.</summary>
        public static string Root
        {
            get { return s_root ?? Environment.GetEnvironmentVariable(RootVariable); }
            set { s_root = value; }
        }

        /// <summary>The project with that id, or null when the server has no such project.</summary>
        internal static ProjectData GetProject(string projectId)
        {
            string root = Root;
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(projectId) ||
                projectId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return null;
            string file = Path.Combine(root, projectId + ".json");
            if (!File.Exists(file))
                return null;
            ProjectData project = JsonConvert.DeserializeObject<ProjectData>(File.ReadAllText(file));
            // The file name is the id the project is asked by; a file holding another id is not it.
            if (project == null || project.Id != projectId)
                return null;
            return project;
        }

        /// <summary>Every project on the server, ordered by name.</summary>
        internal static List<ProjectInfo> GetProjects()
        {
            var result = new List<ProjectInfo>();
            string root = Root;
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                return result;
            foreach (string file in Directory.GetFiles(root, "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                ProjectData project = GetProject(Path.GetFileNameWithoutExtension(file));
                if (project != null)
                    result.Add(new ProjectInfo(project.Id, project.Name));
            }
            return result.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        internal static ProjectInfo GetProjectInfo(string projectId)
        {
            ProjectData project = GetProject(projectId);
            return project == null ? null : new ProjectInfo(project.Id, project.Name);
        }

        /// <summary>The project data, or an exception as a failed server call gives.</summary>
        internal static ProjectData RequireProject(string projectId)
        {
            ProjectData project = GetProject(projectId);
            if (project == null)
                throw new InvalidOperationException("The P&ID project server has no project '" + projectId + "' (root: '" + Root + "').");
            return project;
        }
    }

    internal class ProjectData
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public List<ItemData> Items { get; set; } = new List<ItemData>();
        public List<ClassData> Classes { get; set; } = new List<ClassData>();
        public List<DrawingData> Drawings { get; set; } = new List<DrawingData>();
        public List<LineData> Lines { get; set; } = new List<LineData>();
        public List<LineEndData> LineEnds { get; set; } = new List<LineEndData>();
    }

    internal class ItemData
    {
        public string Id { get; set; }
        public long Sequence { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public string Content { get; set; }
    }

    internal class ClassData
    {
        public string Id { get; set; }
        public string BaseTable { get; set; }
        public string DisplayName { get; set; }
    }

    internal class DrawingData
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Thumbnail { get; set; }
    }

    internal class LineData
    {
        public string Id { get; set; }
        public string Tag { get; set; }
        public string Service { get; set; }
        public string DrawingId { get; set; }
        public PartData StartPart { get; set; }
        public List<PartData> InlineParts { get; set; } = new List<PartData>();
        public PartData EndPart { get; set; }
    }

    internal class PartData
    {
        public string Id { get; set; }
        public string RowType { get; set; }
        public string EndType { get; set; }
        public string Tag { get; set; }
        public int Index { get; set; }
        public bool IsBranch { get; set; }
        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
    }

    internal class LineEndData
    {
        public string Id { get; set; }
        public int? ConnectedPart { get; set; }
        public int? PipeLineGroup { get; set; }
    }

    /// <summary>Asks the server for every line group and line-end part of a project.</summary>
    public class GetAllLineGroupsAndEndPartsRequest
    {
        private readonly string m_projectId;

        public GetAllLineGroupsAndEndPartsRequest(string projectId)
        {
            m_projectId = projectId;
        }

        /// <summary>
        /// A GetAllLineGroupsAndEndPartsResponse, or null when the server has no such project.
        /// </summary>
        public object GetResponse()
        {
            ProjectData project = ProjectServer.GetProject(m_projectId);
            if (project == null)
                return null;
            // Every end carries both keys, null when unset: readers index them directly.
            var ends = new JArray();
            foreach (LineEndData end in project.LineEnds)
            {
                ends.Add(new JObject
                {
                    ["Id"] = end.Id,
                    ["Properties"] = new JObject
                    {
                        ["ConnectedPart"] = end.ConnectedPart,
                        ["PipeLineGroup"] = end.PipeLineGroup,
                    },
                });
            }
            return new GetAllLineGroupsAndEndPartsResponse(ends.ToString(Formatting.None));
        }
    }

    public class GetAllLineGroupsAndEndPartsResponse
    {
        internal GetAllLineGroupsAndEndPartsResponse(string jsonResult)
        {
            JsonResult = jsonResult;
        }

        /// <summary>JSON array of { "Id": string, "Properties": { "ConnectedPart": int?, "PipeLineGroup": int? } }.</summary>
        public string JsonResult { get; private set; }
    }
}

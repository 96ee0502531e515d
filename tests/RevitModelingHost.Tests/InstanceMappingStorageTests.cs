using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using PnIDModeler.ViewModels;
using Xunit;

namespace RevitModelingHost.Tests
{
    public class InstanceMappingStorageTests
    {
        [Fact]
        public void MappedPartIsReadBackFromTheDocumentStorage()
        {
            TestHost host = new TestHost();
            PipeType pipeType = host.Doc.AddPipeType("Standard");
            Pipe first = host.Doc.AddPipe(pipeType, 2.0 / 12);
            Pipe second = host.Doc.AddPipe(pipeType, 2.0 / 12);
            PartInfoViewModel pipePart = host.Part("1002");

            using (Transaction t = new Transaction(host.Doc, "Map"))
            {
                t.Start();
                DocumentInstancemappingData data = new DocumentInstancemappingData(host.Doc);
                PnIdRevitMappingRow row = data.getOrCreateSelectedMappingRow(pipePart);
                row.ElementIds.Add(first.Id);
                row.ElementIds.Add(second.Id);
                data.saveData();
                t.Commit();
            }

            PnIdRevitMappingRow stored = new DocumentInstancemappingData(host.Doc).getMappingRowByPartInfo(pipePart);
            Assert.NotNull(stored);
            Assert.Equal(new[] { first.Id, second.Id }.OrderBy(id => id.IntegerValue), stored.ElementIds.OrderBy(id => id.IntegerValue));
            Assert.Equal("PW-101-1", stored.PnIDTag);
        }
    }
}

 /*
  * Decides which Revit elements may be picked for the part row held in PartInfo. An element passes
  * only if two things hold. First, its category matches the row type. Second, it is either
  * unmapped or mapped to a different P&ID part key. The row-type-to-category table is static and
  * built on first use, so all filter instances share it. If PartInfo is unset, every element is
  * rejected.
  */
 namespace RevitModelingHost
{
  using Autodesk.Revit.DB;
  using Autodesk.Revit.UI;
  using System.Collections;
  using System.Collections.Generic;
  using Autodesk.Revit.UI.Selection;
  using PnIDModeler;
  using PnIDModeler.ViewModels;
  using RevitHelpers;
  using Resources;
  using PnIDModeler.Models;
  /// <summary>
  /// Selection filter that allows picking elements which can be mapped to the part row
  /// </summary>
  public class MappingElementSelectionFilter : ISelectionFilter
  {
    /// <summary>
    /// Filled on the first AllowElement call that has a PartInfo and a categorized element. Any row
    /// type missing from it, such as Invalid, rejects every element.
    /// </summary>
    static IDictionary<PartRowType, BuiltInCategory> s_rowTypeAndCategory = null;
    public PartInfoViewModel PartInfo { get; set; }
    Document m_doc = null;
    public MappingElementSelectionFilter(Document doc)
    {
      this.m_doc = doc;
    }

    public bool AllowElement(Element elem)
    {
      if (PartInfo != null && elem != null && elem.Category != null)
      {
        if(s_rowTypeAndCategory==null)
        {
          s_rowTypeAndCategory = new Dictionary<PartRowType, BuiltInCategory>();
          s_rowTypeAndCategory.Add(PartRowType.Line, BuiltInCategory.OST_PipeCurves);
          s_rowTypeAndCategory.Add(PartRowType.PipeFitting, BuiltInCategory.OST_PipeAccessory);
          s_rowTypeAndCategory.Add(PartRowType.Equipment, BuiltInCategory.OST_MechanicalEquipment);
          s_rowTypeAndCategory.Add(PartRowType.ReducerFitting, BuiltInCategory.OST_PipeFitting);
        }

        PartRowType rowType = PartInfo.RowType;
        ElementId categoryId = elem.Category.Id;
        BuiltInCategory bic = BuiltInCategory.INVALID;
        if(s_rowTypeAndCategory.TryGetValue(rowType,out bic))
        {
          // Line rows also accept pipe fittings, the category otherwise used for ReducerFitting
          // rows. For example, a Line row with an OST_PipeFitting element passes this check.
          if (categoryId.IntegerValue == (int)bic || (rowType == PartRowType.Line && categoryId.IntegerValue == (int)BuiltInCategory.OST_PipeFitting))
          {
            
            Document doc = m_doc;
            // Mapping data is built anew for each element being tested, so it reflects the current
            // document state.
            DocumentInstancemappingData mappingData = new DocumentInstancemappingData(doc);
            if (doc == null || mappingData.getData() == null)
              return false;

            PnIdRevitMappingRow existMapping = mappingData.GetMappingRowByRevitInstanceId(elem.Id);
            PnIDKey pledgedKey = PnIDKey.NewPartIdKey(PartInfo.PartRow.Id,PnIdModelerContext.getPnIdModelerContext());
            pledgedKey.LineId = PartInfo.LineId;
            // Elements mapped to another key pass, so the picking code can offer to remap them.
            // Elements already mapped to this same key fall through and are rejected.
            if (existMapping != null && existMapping.PnIDKey != pledgedKey)
            {
              return true;
            }
            else if (existMapping == null)
            {
              return true;
            }
          }
        }
        
      }

      return false;
    }

    /// <summary>
    /// Every reference is allowed; filtering happens only at the element level.
    /// </summary>
    public bool AllowReference(Reference refer, XYZ point)
    {
      return true;
    }

  }
}

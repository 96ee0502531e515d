// Stand-in for the Revit host API (Autodesk.Revit.DB.Plumbing): pipes, pipe types, piping systems.
using System.Linq;

namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve
    {
        internal Pipe() { }
        internal PipeType m_pipeType;

        /// <summary>
        /// Read-only in this stub; in the Revit API a pipe's type can also be changed by setting
        /// this property.
        /// </summary>
        public PipeType PipeType { get { return m_pipeType; } }

        internal override Parameter ComputedParameter(BuiltInParameter bip)
        {
            if (bip == BuiltInParameter.ALL_MODEL_TYPE_NAME) return Computed(bip, "Type Name", ParameterType.Text, () => m_pipeType == null ? null : m_pipeType.Name);
            if (bip == BuiltInParameter.ALL_MODEL_FAMILY_NAME) return Computed(bip, "Family Name", ParameterType.Text, () => m_pipeType == null ? null : m_pipeType.FamilyName);
            return null;
        }
    }

    public class PipeType : ElementType
    {
        internal PipeType() { }
        internal override string FamilyName { get { return "Pipe Types"; } }
    }

    public class PipingSystem : MEPSystem
    {
        internal PipingSystem() { }

        public ElementSet PipingNetwork { get { return Elements; } }
    }

    public class PipingSystemType : MEPSystemType
    {
        internal PipingSystemType() { }
    }

    /// <summary>The document's single pipe settings element.</summary>
    public class PipeSettings : Element
    {
        internal PipeSettings() { }

        public static PipeSettings GetPipeSettings(Document document)
        {
            return document.AllElements().OfType<PipeSettings>().First();
        }
    }
}

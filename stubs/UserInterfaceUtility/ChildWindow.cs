// Stand-in for the host's UserInterfaceUtility assembly: the base window of the host's dialogs.
namespace Autodesk.Revit.WPFFramework
{
    public class ChildWindow : System.Windows.Window
    {
    }
}

using WeifenLuo.WinFormsUI.Docking;

namespace JalriNia.Dashboard
{
    /// <summary>
    /// Debug explorer view. The dashboard only names its type, to map it to the Developer Tools tab group; no view
    /// opens one.
    /// </summary>
    public class DebugExplorer : DockContent
    {
    }
}

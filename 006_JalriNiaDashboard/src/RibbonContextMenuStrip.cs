using System.ComponentModel;
using System.Windows.Forms;

namespace JalriNia.Dashboard
{
    /// <summary>
    /// Context menu of a view that opens the ribbon's context popup (a context map of the ribbon markup) at the
    /// mouse instead of a menu of its own.
    /// </summary>
    public class RibbonContextMenuStrip : ContextMenuStrip
    {
        private readonly RibbonLib.Ribbon _ribbon;
        private readonly uint _contextPopupId;

        public RibbonContextMenuStrip(RibbonLib.Ribbon ribbon, uint contextPopupId)
        {
            _ribbon = ribbon;
            _contextPopupId = contextPopupId;
        }

        protected override void OnOpening(CancelEventArgs e)
        {
            e.Cancel = true;
            _ribbon.ShowContextPopup(_contextPopupId, Cursor.Position.X, Cursor.Position.Y);
        }
    }
}

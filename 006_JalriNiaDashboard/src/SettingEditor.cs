using System.Windows.Forms;
using JalriNia.Dashboard.Ribbon;
using JalriNia.Settings;
using WeifenLuo.WinFormsUI.Docking;

namespace JalriNia.Dashboard
{
    /// <summary>
    /// Docked editor of the dashboard settings: a property grid over them. Each change goes into the settings'
    /// appSettings, which are written to the dashboard's .config file when the settings are disposed (at close).
    /// </summary>
    public class SettingEditor : DockContent
    {
        private readonly PropertyGrid _grid = new PropertyGrid { Dock = DockStyle.Fill };

        public SettingEditor(DashboardSettings appSettings)
        {
            Text = "Setting";
            ShowHint = DockState.Document;
            HideOnClose = true;
            Controls.Add(_grid);
        }

        /// <summary>
        /// Shows the settings as they stand now, titled with the application mode.
        /// </summary>
        public void Load(DashboardSettings appSettings, OverviewRibbonAppMode appMode)
        {
            Text = "Setting (" + appMode + ")";
            _grid.SelectedObject = appSettings;
            _grid.Refresh();
        }
    }
}

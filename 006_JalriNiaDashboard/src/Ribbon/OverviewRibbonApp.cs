/*
 * Enums describing the dashboard's working modes, the views it can show, the categories grouping
 * those views, and the numeric ribbon command IDs. Each OverviewRibbonView member carries one
 * category attribute and one or more mode attributes, so a view's metadata lists every mode it
 * belongs to. The DefaultValue on each of the first three enums names that enum's zero member,
 * which matches the language default for the type. Command IDs are explicit uint values laid out
 * in blocks of a hundred by ribbon area.
 */
using System;
using System.ComponentModel;

using log4net;
using System.Windows.Forms;

namespace JalriNia.Dashboard.Ribbon
{
    #region Enum Public Code

    #region OverviewRibbonAppMode

    /// <summary>
    /// Defines the mode in which the Application is working, modify which matching view will be appear in the Overview view
    /// </summary>
    [DefaultValue(OverviewRibbonAppMode.Basic)]
    public enum OverviewRibbonAppMode
    {
        Basic,
        Advanced,
        Developer,
        /// <summary>
        /// Views tagged with this mode carry no other mode attribute: Performance, LogAnalyzer,
        /// ReportAnalyzer, Service and Tenant.
        /// </summary>
        NotImlemented
    }

    #endregion

    #region OverviewRibbonView

    /// <summary>
    /// The main application screens that is visible in the DockPanel
    /// </summary>
    [DefaultValue(OverviewRibbonView.LogViewer)]
    public enum OverviewRibbonView
    {
        /// <summary>
        /// The only view tagged with all three working modes: Basic, Advanced and Developer.
        /// </summary>
        [OverviewRibbonViewCategory(OverviewRibbonViewCategory.Monitoring)]
        [OverviewRibbonAppMode(OverviewRibbonAppMode.Basic)]
        [OverviewRibbonAppMode(OverviewRibbonAppMode.Advanced)]
        [OverviewRibbonAppMode(OverviewRibbonAppMode.Developer)]
        LogViewer,

        [OverviewRibbonViewCategory(OverviewRibbonViewCategory.Monitoring)]
        [OverviewRibbonAppMode(OverviewRibbonAppMode.NotImlemented)]
        Performance,

        /// <summary>
        /// Tagged for Developer mode alone.
        /// </summary>
        [OverviewRibbonViewCategory(OverviewRibbonViewCategory.Development)]
        [OverviewRibbonAppMode(OverviewRibbonAppMode.Developer)]
        Debug,

        [OverviewRibbonViewCategory(OverviewRibbonViewCategory.Development)]
        [OverviewRibbonAppMode(OverviewRibbonAppMode.NotImlemented)]
        LogAnalyzer,

        [OverviewRibbonViewCategory(OverviewRibbonViewCategory.Development)]
        [OverviewRibbonAppMode(OverviewRibbonAppMode.NotImlemented)]
        ReportAnalyzer,

        /// <summary>
        /// Tagged for Advanced and Developer, but not Basic.
        /// </summary>
        [OverviewRibbonViewCategory(OverviewRibbonViewCategory.Configuration)]
        [OverviewRibbonAppMode(OverviewRibbonAppMode.Advanced)]
        [OverviewRibbonAppMode(OverviewRibbonAppMode.Developer)]
        Setting,

        [OverviewRibbonViewCategory(OverviewRibbonViewCategory.Management)]
        [OverviewRibbonAppMode(OverviewRibbonAppMode.NotImlemented)]
        Service,

        [OverviewRibbonViewCategory(OverviewRibbonViewCategory.Management)]
        [OverviewRibbonAppMode(OverviewRibbonAppMode.NotImlemented)]
        Tenant
    }

    #endregion

    #region OverviewRibbonViewCategory

    /// <summary>
    /// To use with `OverviewRibbonViewCategoryAttribute`, to group logically
    /// </summary>
    [DefaultValue(OverviewRibbonViewCategory.Monitoring)]
    public enum OverviewRibbonViewCategory
    {
        Monitoring,
        Management,
        Development,
        Configuration
    }

    #endregion
    
    #region OverviewRibbonCommand

    /// <summary>
    /// Defines the IDs of the ribbon commands
    /// </summary>
    public enum OverviewRibbonCommand : uint
    {
        /// <summary>
        /// Values are explicit, so reordering or inserting members leaves existing IDs unchanged;
        /// two members given one value could not be told apart.
        /// </summary>
        ApplicationMenu = 1000,
        RecentItems = 1001,

        /// <summary>
        /// The three mode toggles sit at 1010 to 1012, one for each working mode other than
        /// NotImlemented.
        /// </summary>
        cmdToggleBasicMode = 1010,
        cmdToggleAdvancedMode = 1011,
        cmdToggleDeveloperMode = 1012,

        cmdExit = 1020,

        /// <summary>
        /// Management tools span 1100 to 1299: the tab group at 1100, the service tab at 1110 with
        /// groups at 1111 and 1120, and the tenant tab at 1210 with groups at 1211 and 1213.
        /// </summary>
        TabGroupManagementTools = 1100,
        TabService = 1110,
        GroupServiceControl = 1111,
        cmdServiceRestart = 1112,
        cmdServiceStart = 1113,
        cmdServiceStop = 1114,
        GroupServiceSetting = 1120,
        cmdServiceConfigure = 1121,
        TabTenants = 1210,
        GroupTenantControl = 1211,
        cmdTenantAdd = 1212,
        GroupTenantsSetting = 1213,
        cmdTenantConfigure = 1214,

        /// <summary>
        /// Configuration tools use the 1300s: editing tab 1310, file group 1311 with save, cancel
        /// and close, and clipboard group 1320 with undo, redo, copy and paste.
        /// </summary>
        TabGroupConfigurationTools = 1300,
        TabEditing = 1310,
        GroupEditingFile = 1311,
        cmdEditingSave = 1312,
        cmdEditingCancel = 1313,
        cmdEditingClose = 1314,
        GroupEditingClipboard = 1320,
        cmdEditingUndo = 1321,
        cmdEditingRedo = 1322,
        cmdEditingCopy = 1323,
        cmdEditingPaste = 1324,

        /// <summary>
        /// The main tab at 1400 holds one views group whose commands run from 1411 to 1417.
        /// </summary>
        TabMain = 1400,
        GroupViews = 1410,
        cmdViews = 1411,
        cmdViewLog = 1412,
        cmdViewService = 1413,
        cmdViewTenant = 1414,
        cmdViewMonitoring = 1415,
        cmdViewTestXML = 1416,
        cmdViewSetting = 1417,

        /// <summary>
        /// Developer tools use the 1500s: debugging tab 1510, report debug group 1511 and analyser
        /// group 1520.
        /// </summary>
        TabGroupDeveloperTools = 1500,
        TabDebuging = 1510,
        GroupDebugReport = 1511,
        cmdCleanLogViewer = 1512,
        cmdDebugRun = 1513,
        cmdDebugStop = 1514,

        GroupAnalyser = 1520,
        cmdLogSearch = 1521,
        cmdReportSearch = 1522,
        
        cmdQAT = 1600,
        cmdCustomizeQAT = 1601,

        /// <summary>
        /// Toolbar and context map IDs come in basic and advanced pairs at 1700 to 1703.
        /// </summary>
        cmdBasicEditToolbarMap = 1700,
        cmdAdvancedEditToolbarMap = 1701,
        cmdBasicEditContextMap = 1702,
        cmdAdvancedEditContextMap = 1703
    }

    #endregion

    #endregion

}

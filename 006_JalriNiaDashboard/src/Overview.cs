/*
 * Main dashboard window that pairs a ribbon with a docking panel and opens tool views in it. The
 * constructor first builds the designer controls, then the docking hook, then the ribbon command
 * wrappers, because the wrappers need _ribbon to exist. The views gallery is filled from the image
 * list and filtered by the current application mode. Picking a gallery item turns its label back
 * into an OverviewRibbonView, then creates the matching view once and docks it. Docking events
 * then show or activate the contextual tab group for that view's type. _appMode and _AppSettings
 * are shared by every path, and the settings are disposed when the form closes.
 */
using log4net;
using RibbonLib;
using RibbonLib.Controls;
using RibbonLib.Controls.Events;
using RibbonLib.Interop;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using JalriNia.Dashboard.Ribbon;
using JalriNia.Settings;
using JalriNia.ThreadHelper;
using JalriNia.Utility;
using WeifenLuo.WinFormsUI.Docking;
namespace JalriNia.Dashboard
{
    public class Overview : Form
    {
        /// <summary>
        /// Provide log management
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private RibbonApplicationMenu _ribbonApplicationMenu;
        private RibbonRecentItems _ribbonRecentItems;
        /// <summary>
        /// Backing list for the recent items control. It stays null until InitRecentItems runs, and
        /// its positions are the indexes the ribbon reports back in _recentItems_ExecuteEvent.
        /// </summary>
        private List<RibbonLib.RecentItemsPropertySet> _recentItems;
        /// <summary>
        /// Starts at the enum's default value. If a later request equals it, SetApplicationMode
        /// does nothing.
        /// </summary>
        private OverviewRibbonAppMode _appMode;
        private RibbonButton _buttonBasicMode;
        private RibbonButton _buttonAdvancedMode;
        private RibbonButton _buttonDeveloperMode;
        /// <summary>
        /// Defers closing the form after the Exit command. It is owned by components, so Dispose
        /// releases it.
        /// </summary>
        private Timer _exitTimer;
        private RibbonButton _ribbonButtonExit;
        private RibbonTabGroup _ribbonTabGroupManagementTools;
        private RibbonTab _ribbonTabService;
        private RibbonGroup _ribbonGroupServiceControl;
        private RibbonButton _ribbonButtonServiceRestart;
        private RibbonButton _ribbonButtonServiceStart;
        private RibbonButton _ribbonButtonServiceStop;
        private RibbonGroup _ribbonGroupServiceSetting;
        private RibbonButton _ribbonButtonServiceConfigure;
        private RibbonTab _ribbonTabTenants;
        private RibbonGroup _ribbonGroupTenantControl;
        private RibbonButton _ribbonButtonTenantAdd;
        private RibbonGroup _ribbonGroupTenantSetting;
        private RibbonButton _ribbonButtonTenantConfigure;
        private RibbonTabGroup _ribbonTabGroupConfigurationTools;
        private RibbonTab _ribbonTabEditing;
        private RibbonGroup _ribbonGroupEditingFile;
        private RibbonButton _ribbonButtonEditingSave;
        private RibbonButton _ribbonButtonEditingCancel;
        private RibbonButton _ribbonButtonEditingClose;
        private RibbonGroup _ribbonGroupEditingClipboard;
        private RibbonButton _ribbonButtonEditingUndo;
        private RibbonButton _ribbonButtonEditingRedo;
        private RibbonButton _ribbonButtonEditingCopy;
        private RibbonButton _ribbonButtonEditingPaste;
        private RibbonTabGroup _ribbonTabGroupDeveloperTools;
        private RibbonTab _ribbonTabDebuging;
        private RibbonGroup _ribbonGroupDebugReport;
        private RibbonButton _ribbonButtonCleanLogViewer;
        private RibbonButton _ribbonButtonDebugerRun;
        private RibbonButton _ribbonButtonDebugStop;
        private RibbonGroup _ribbonGroupAnalyser;
        private RibbonButton _ribbonButtonLogSearch;
        private RibbonButton _ribbonButtonReportSearch;
        private RibbonTab _ribbonTabMain;
        private RibbonGroup _ribbonGroupViews;
        private RibbonInRibbonGallery _inRibbonViewsGallery;
        private RibbonQuickAccessToolbar _ribbonQuickAccessToolbar;
        private System.ComponentModel.IContainer components;
        private RibbonLib.Ribbon _ribbon;
        private DockPanel _dockPanel;
        private VS2012LightTheme _vS2012LightTheme;
        /// <summary>
        /// Each image key is also a view name: with its spaces removed it must parse as an
        /// OverviewRibbonView member, or the gallery code throws.
        /// </summary>
        private ImageList imgAdvancedViews;
        /// <summary>
        /// Each view field is created on first selection and reused afterwards.
        /// </summary>
        private BasicTester _controlRoom;
        private LogViewer _logView;
        private SettingEditor _settingEditorView;
        /// <summary>
        /// Passed to every view and to SettingEditor.Load, and disposed in Overview_FormClosing.
        /// </summary>
        private DashboardSettings _AppSettings;

        #region Ribbon Designer Component

        /// <summary>
        /// Initializes the ribbon.
        /// </summary>
        private void InitializeComponentRibbon()
        {
            // Application menu
            {
                // Each wrapper binds to the command with the given ID in the ribbon markup named
                // by _ribbon.ResourceName. An ID that the markup lacks gives a wrapper that never
                // fires.
                _ribbonApplicationMenu = new RibbonApplicationMenu(_ribbon, 1000u)
                {
                    TooltipTitle = "Menu",
                    TooltipDescription = "Application main menu",
                };
            }

            // Recent items
            {
                // Wired to _recentItems_ExecuteEvent, which handles both pin changes and item
                // picks.
                _ribbonRecentItems = new RibbonRecentItems(_ribbon, 1001u);
                _ribbonRecentItems.ExecuteEvent += _recentItems_ExecuteEvent;
            }

            // Application mode
            {
                _buttonBasicMode = new RibbonButton(_ribbon, 1010u);
                _buttonBasicMode.ExecuteEvent += _buttonBasicMode_ExecuteEvent;

                _buttonAdvancedMode = new RibbonButton(_ribbon, 1011u);
                _buttonAdvancedMode.ExecuteEvent += _buttonAdvancedMode_ExecuteEvent;

                _buttonDeveloperMode = new RibbonButton(_ribbon, 1012u);
                _buttonDeveloperMode.ExecuteEvent += _buttonDeveloperMode_ExecuteEvent;

                // Interval is in milliseconds, so the form closes about one second after Exit.
                _exitTimer = new Timer(this.components);
                _exitTimer.Interval = 1000;
                _exitTimer.Tick += _exitTimer_Tick;
                _ribbonButtonExit = new RibbonButton(_ribbon, 1020u);
                _ribbonButtonExit.ExecuteEvent += _buttonExit_ExecuteEvent;
            }

            // Service Tools
            _ribbonTabGroupManagementTools = new RibbonTabGroup(_ribbon, 1100u);

            _ribbonTabService = new RibbonTab(_ribbon, 1110u);
            {
                // Service command
                _ribbonGroupServiceControl = new RibbonGroup(_ribbon, 1111u);
                {
                    _ribbonButtonServiceRestart = new RibbonButton(_ribbon, 1112u);
                    _ribbonButtonServiceRestart.ExecuteEvent += _ribbonButtonServiceRestart_ExecuteEvent;
                    // Every button in this group starts disabled, so clicking it cannot raise its
                    // ExecuteEvent until Enabled is set to true.
                    _ribbonButtonServiceRestart.Enabled = false;

                    _ribbonButtonServiceStart = new RibbonButton(_ribbon, 1113u);
                    _ribbonButtonServiceStart.ExecuteEvent += _ribbonButtonServiceStart_ExecuteEvent;
                    _ribbonButtonServiceStart.Enabled = false;

                    _ribbonButtonServiceStop = new RibbonButton(_ribbon, 1114u);
                    _ribbonButtonServiceStop.ExecuteEvent += _ribbonButtonServiceStop_ExecuteEvent;
                    _ribbonButtonServiceStop.Enabled = false;

                }

                // Service setting
                _ribbonGroupServiceSetting = new RibbonGroup(_ribbon, 1120u);
                {
                    _ribbonButtonServiceConfigure = new RibbonButton(_ribbon, 1121u);
                    _ribbonButtonServiceConfigure.ExecuteEvent += _ribbonButtonServiceConfigure_ExecuteEvent;
                    _ribbonButtonServiceConfigure.Enabled = false;
                }
            }

            // Tenant Tools
            _ribbonTabTenants = new RibbonTab(_ribbon, 1210u);
            {
                // Tenant command
                _ribbonGroupTenantControl = new RibbonGroup(_ribbon, 1211u);
                {
                    _ribbonButtonTenantAdd = new RibbonButton(_ribbon, 1212u);
                    _ribbonButtonTenantAdd.ExecuteEvent += _ribbonButtonTenantAdd_ExecuteEvent;

                }

                // Tenant setting
                _ribbonGroupTenantSetting = new RibbonGroup(_ribbon, 1213u);
                {
                    _ribbonButtonTenantConfigure = new RibbonButton(_ribbon, 1214u);
                    _ribbonButtonTenantConfigure.ExecuteEvent += _ribbonButtonTenantConfigure_ExecuteEvent;
                    _ribbonButtonTenantConfigure.Enabled = false;
                }
            }


            // Configure Tools
            _ribbonTabGroupConfigurationTools = new RibbonTabGroup(_ribbon, 1300u);

            // Tabs are created separately from their tab groups. The group wrappers only control
            // visibility through ContextAvailable.
            _ribbonTabEditing = new RibbonTab(_ribbon, 1310u);
            {
                // Editing file group
                _ribbonGroupEditingFile = new RibbonGroup(_ribbon, 1311u);
                {
                    _ribbonButtonEditingSave = new RibbonButton(_ribbon, 1312u);
                    _ribbonButtonEditingSave.ExecuteEvent += _ribbonButtonEditingSave_ExecuteEvent;
                    _ribbonButtonEditingSave.Enabled = false;

                    _ribbonButtonEditingCancel = new RibbonButton(_ribbon, 1313u);
                    _ribbonButtonEditingCancel.ExecuteEvent += _ribbonButtonEditingCancel_ExecuteEvent;
                    _ribbonButtonEditingCancel.Enabled = false;

                    _ribbonButtonEditingClose = new RibbonButton(_ribbon, 1314u);
                    _ribbonButtonEditingClose.ExecuteEvent += _ribbonButtonEditingClose_ExecuteEvent;
                    _ribbonButtonEditingClose.Enabled = false;
                }

                // Editing Clipboard group
                _ribbonGroupEditingClipboard = new RibbonGroup(_ribbon, 1320u);
                {
                    _ribbonButtonEditingUndo = new RibbonButton(_ribbon, 1321u);
                    _ribbonButtonEditingUndo.ExecuteEvent += _ribbonButtonEditingUndo_ExecuteEvent;
                    _ribbonButtonEditingUndo.Enabled = false;

                    _ribbonButtonEditingRedo = new RibbonButton(_ribbon, 1322u);
                    _ribbonButtonEditingRedo.ExecuteEvent += _ribbonButtonEditingRedo_ExecuteEvent;
                    _ribbonButtonEditingRedo.Enabled = false;

                    _ribbonButtonEditingCopy = new RibbonButton(_ribbon, 1323u);
                    _ribbonButtonEditingCopy.ExecuteEvent += _ribbonButtonEditingCopy_ExecuteEvent;
                    _ribbonButtonEditingCopy.Enabled = false;

                    _ribbonButtonEditingPaste = new RibbonButton(_ribbon, 1324u);
                    _ribbonButtonEditingPaste.ExecuteEvent += _ribbonButtonEditingPaste_ExecuteEvent;
                    _ribbonButtonEditingPaste.Enabled = false;
                }
            }

            // Developer Tools
            _ribbonTabGroupDeveloperTools = new RibbonTabGroup(_ribbon, 1500u);

            _ribbonTabDebuging = new RibbonTab(_ribbon, 1510u);
            {
                // Debuging group
                _ribbonGroupDebugReport = new RibbonGroup(_ribbon, 1511u);
                {
                    _ribbonButtonCleanLogViewer = new RibbonButton(_ribbon, 1512u);
                    _ribbonButtonCleanLogViewer.ExecuteEvent += _ribbonButtonCleanLogViewer_ExecuteEvent;
                    _ribbonButtonCleanLogViewer.Enabled = false;

                    _ribbonButtonDebugerRun = new RibbonButton(_ribbon, 1513u);
                    _ribbonButtonDebugerRun.ExecuteEvent += _ribbonButtonDebugRun_ExecuteEvent;
                    _ribbonButtonDebugerRun.Enabled = false;

                    _ribbonButtonDebugStop = new RibbonButton(_ribbon, 1514u);
                    _ribbonButtonDebugStop.ExecuteEvent += _ribbonButtonDebugStop_ExecuteEvent;
                    _ribbonButtonDebugStop.Enabled = false;
                }

                // Analyser group
                _ribbonGroupAnalyser = new RibbonGroup(_ribbon, 1520u);
                {
                    _ribbonButtonLogSearch = new RibbonButton(_ribbon, 1521u);
                    _ribbonButtonLogSearch.ExecuteEvent += _ribbonButtonLogSearch_ExecuteEvent;
                    _ribbonButtonLogSearch.Enabled = false;

                    _ribbonButtonReportSearch = new RibbonButton(_ribbon, 1522u);
                    _ribbonButtonReportSearch.ExecuteEvent += _ribbonButtonReportSearch_ExecuteEvent;
                    _ribbonButtonReportSearch.Enabled = false;
                }
            }

            // Management Tools
            _ribbonTabMain = new RibbonTab(_ribbon, 1400u);
            {
                // Views group
                _ribbonGroupViews = new RibbonGroup(_ribbon, 1410u);
                {
                    // The ribbon raises CategoriesReady and ItemsSourceReady when it asks for
                    // gallery content. Both rebuild from the current _appMode.
                    _inRibbonViewsGallery = new RibbonInRibbonGallery(_ribbon, 1411u);
                    _inRibbonViewsGallery.CategoriesReady += _inRibbonViewsGallery_CategoriesReady;
                    _inRibbonViewsGallery.ItemsSourceReady += _ribbonButtonViews_ItemsSourceReady;
                    _inRibbonViewsGallery.ExecuteEvent += _ribbonButtonViews_ExecuteEvent;
                }
            }

            // QuickBar
            {
                // The quick access toolbar wrapper takes two command IDs, unlike the single-ID
                // controls above.
                _ribbonQuickAccessToolbar = new RibbonQuickAccessToolbar(_ribbon, 1600u, 1601u);
                _ribbonQuickAccessToolbar.ExecuteEvent += _ribbonQuickAccessToolbar_ExecuteEvent;
            }
        }

        /// <summary>
        /// Gives the ribbon an empty recent items list. Until this runs, _recentItems is null.
        /// </summary>
        private void InitRecentItems()
        {
            _recentItems = new List<RibbonLib.RecentItemsPropertySet>();
            _ribbonRecentItems.RecentItems = _recentItems;
        }

        /// <summary>
        /// Handles two kinds of recent items execution, told apart by the property key. Any other
        /// key falls through without action.
        /// </summary>
        private void _recentItems_ExecuteEvent(object sender, ExecuteEventArgs e)
        {
            #region Recent items list
            // The ribbon sends back the whole list as an array of property sets in display order.
            // Element i is matched to _recentItems[i], and only Pinned is copied back.
            if (e.Key.PropertyKey == RibbonProperties.RecentItems)
            {
                // The PropVariant holds an object array. Elements that are not
                // IUISimplePropertySet are skipped.
                var items = (object[])e.CurrentValue.PropVariant.Value;
                for (var i = 0; i < items.Length; i++)
                {
                    var pvi = items[i] as IUISimplePropertySet;
                    if (pvi != null)
                    {
                        // Retrieve values
                        PropVariant pvLabel, pvLabelDescription, pvPinned;
                        pvi.GetValue(ref RibbonProperties.Label, out pvLabel);
                        string label = (string)pvLabel.Value;
                        pvi.GetValue(ref RibbonProperties.LabelDescription, out pvLabelDescription);
                        string labelDescription = (string)pvLabelDescription.Value;
                        pvi.GetValue(ref RibbonProperties.Pinned, out pvPinned);
                        bool pinned = (bool)pvPinned.Value;

                        // Update value
                        _recentItems[i].Pinned = pinned;
                    }
                }
                // Returning here keeps the SelectedItem branch from being checked for the same
                // event.
                return;
            }
            #endregion

            #region Current selected recent item
            // The value is the index of the clicked item. Its label, description and pin state
            // come from CommandExecutionProperties rather than from _recentItems.
            if (e.Key.PropertyKey == RibbonProperties.SelectedItem)
            {
                var index = (uint)e.CurrentValue.PropVariant.Value;

                // Retrieve values
                PropVariant pvLabel, pvLabelDescription, pvPinned;
                e.CommandExecutionProperties.GetValue(ref RibbonProperties.Label, out pvLabel);
                string label = (string)pvLabel.Value;
                e.CommandExecutionProperties.GetValue(ref RibbonProperties.LabelDescription, out pvLabelDescription);
                string labelDescription = (string)pvLabelDescription.Value;
                e.CommandExecutionProperties.GetValue(ref RibbonProperties.Pinned, out pvPinned);
                bool pinned = (bool)pvPinned.Value;

                return;
            }
            #endregion
        }
        #region Home : Mode
        /// <summary>
        /// The three mode buttons differ only in the mode they pass to SetApplicationMode.
        /// </summary>
        private void _buttonBasicMode_ExecuteEvent(object sender, ExecuteEventArgs e)
        {
            this.SetApplicationMode(OverviewRibbonAppMode.Basic);
        }
        private void _buttonAdvancedMode_ExecuteEvent(object sender, ExecuteEventArgs e)
        {
            this.SetApplicationMode(OverviewRibbonAppMode.Advanced);
        }
        private void _buttonDeveloperMode_ExecuteEvent(object sender, ExecuteEventArgs e)
        {
            this.SetApplicationMode(OverviewRibbonAppMode.Developer);
        }

        /// <summary>
        /// Switches the ribbon to a new application mode and does nothing when the mode is
        /// unchanged. It stores the mode, tells the ribbon, rebuilds the gallery items for that
        /// mode, and hides all three contextual tab groups. A view that stays open gets its group
        /// back only when docking events fire again. For example, after switching from Developer to
        /// Basic while SettingEditor is active, Configuration Tools stays hidden until the active
        /// content changes.
        /// </summary>
        private void SetApplicationMode(OverviewRibbonAppMode mode)
        {
            if (mode != _appMode)
            {
                // Application mode changed
                this._appMode = mode;

                // The enum value is sent as a single ribbon mode number, so it must fit in a byte
                // and match a mode the markup defines.
                _ribbon.SetModes(new byte[] { (byte)this._appMode });
                // Items are rebuilt here because which views are listed depends on the mode.
                this._ribbonButtonViews_RefreshViewsItems(this._appMode);

                // Force reset all context tabs
                _ribbonTabGroupConfigurationTools.ContextAvailable = ContextAvailability.NotAvailable;
                _ribbonTabGroupManagementTools.ContextAvailable = ContextAvailability.NotAvailable;
                _ribbonTabGroupDeveloperTools.ContextAvailable = ContextAvailability.NotAvailable;

                // Iterate through mode
                switch (mode)
                {
                    case OverviewRibbonAppMode.Basic:
                        break;
                    case OverviewRibbonAppMode.Advanced:
                        break;
                    case OverviewRibbonAppMode.Developer:
                        break;
                    default:
                        break;
                }
            }
        }
        #endregion

        #region Home : Application
        /// <summary>
        /// Stopping first makes each Exit click produce exactly one Close.
        /// </summary>
        private void _exitTimer_Tick(object sender, EventArgs e)
        {
            Timer t = (Timer)sender;
            t.Stop();

            this.Close();
        }
        /// <summary>
        /// The close happens from the timer tick, about one second later, rather than inside this
        /// ribbon callback.
        /// </summary>
        private void _buttonExit_ExecuteEvent(object sender, ExecuteEventArgs e)
        {
            _exitTimer.Start();
        }
        #endregion

        #region Service Tools

        private void _ribbonButtonServiceRestart_ExecuteEvent(object sender, ExecuteEventArgs e)
        {
        }
        private void _ribbonButtonServiceStart_ExecuteEvent(object sender, ExecuteEventArgs e)
        {
        }
        private void _ribbonButtonServiceStop_ExecuteEvent(object sender, ExecuteEventArgs e)
        {
        }
        private void _ribbonButtonServiceConfigure_ExecuteEvent(object sender, ExecuteEventArgs e)
        {
        }

        #endregion

        #region Tenant Tools

        private void _ribbonButtonTenantAdd_ExecuteEvent(object sender, ExecuteEventArgs e)
        {

        }
        private void _ribbonButtonTenantConfigure_ExecuteEvent(object sender, ExecuteEventArgs e)
        {
        }
        #endregion

        #region Configuration Tools
        private void _ribbonButtonEditingSave_ExecuteEvent(object sender, ExecuteEventArgs e)
        {
        }
        private void _ribbonButtonEditingCancel_ExecuteEvent(object sender, ExecuteEventArgs e)
        {
        }
        private void _ribbonButtonEditingClose_ExecuteEvent(object sender, ExecuteEventArgs e)
        {
        }

        private void _ribbonButtonEditingUndo_ExecuteEvent(object sender, ExecuteEventArgs e)
        {
        }
        private void _ribbonButtonEditingRedo_ExecuteEvent(object sender, ExecuteEventArgs e)
        {
        }
        private void _ribbonButtonEditingCopy_ExecuteEvent(object sender, ExecuteEventArgs e)
        {
        }
        private void _ribbonButtonEditingPaste_ExecuteEvent(object sender, ExecuteEventArgs e)
        {
        }
        #endregion

        #region Developer Tools

        private void _ribbonButtonCleanLogViewer_ExecuteEvent(object sender, ExecuteEventArgs e)
        {
        }
        private void _ribbonButtonDebugRun_ExecuteEvent(object sender, ExecuteEventArgs e)
        {
        }
        private void _ribbonButtonDebugStop_ExecuteEvent(object sender, ExecuteEventArgs e)
        {
        }

        private void _ribbonButtonLogSearch_ExecuteEvent(object sender, ExecuteEventArgs e)
        {
        }
        private void _ribbonButtonReportSearch_ExecuteEvent(object sender, ExecuteEventArgs e)
        {
        }
        #endregion

        /// <summary>
        /// Rebuilds categories with the current mode. The category list itself does not depend on
        /// the mode.
        /// </summary>
        private void _inRibbonViewsGallery_CategoriesReady(object sender, EventArgs e)
        {
            _ribbonButtonViews_RefreshViewsCategories(_appMode);
        }
        private void _ribbonButtonViews_RefreshViewsCategories(OverviewRibbonAppMode appMode)
        {
            // After calling Clear() all items have been destroyed (including labels, images, etc).
            IUICollection categories = _inRibbonViewsGallery.Categories;
            // Clearing first keeps repeated readiness events from duplicating categories.
            categories.Clear();
            // One category per OverviewRibbonViewCategory member. The label is the member name and
            // the ID is its numeric value, the same value that items set as CategoryID.
            EnumLoop<OverviewRibbonViewCategory>.ForEach((cat) =>
            {
                categories.Add(new GalleryItemPropertySet() { Label = cat.ToString(), CategoryID = (uint)cat });
            });
        }

        private void _ribbonButtonViews_ItemsSourceReady(object sender, EventArgs e)
        {
            _ribbonButtonViews_RefreshViewsItems(_appMode);
        }
        /// <summary>
        /// Rebuilds the gallery items from the image list, one candidate per image. Take a key such
        /// as "Log Analyzer": removing spaces gives "LogAnalyzer", which is parsed to the enum. The
        /// view is kept only if the mode check passes for appMode, and it is filed under the
        /// category given by its category attribute. A key that names no member makes Enum.Parse
        /// throw here, and nothing in this method catches it.
        /// </summary>
        private void _ribbonButtonViews_RefreshViewsItems(OverviewRibbonAppMode appMode)
        {
            // After calling Clear() all items have been destroyed (including labels, images, etc).
            IUICollection items = _inRibbonViewsGallery.ItemsSource;
            // Clear destroys existing items, so the list is always rebuilt in full, never patched.
            items.Clear();
            for (int i = 0; i < imgAdvancedViews.Images.Count; i++)
            {
                // Get the view enumeration value
                OverviewRibbonView view = (OverviewRibbonView)Enum.Parse(typeof(OverviewRibbonView), imgAdvancedViews.Images.Keys[i].Replace(" ", ""));
                // The view is listed only when this check of its mode attribute against appMode
                // returns true.
                if (EnumExtension.GetAttributeEnumValue<OverviewRibbonView, OverviewRibbonAppModeAttribute, OverviewRibbonAppMode>(view, e => e == appMode))
                {
                    // Get the view category
                    OverviewRibbonViewCategory cat = EnumExtension.GetAttributeEnumValue<OverviewRibbonView, OverviewRibbonViewCategoryAttribute, OverviewRibbonViewCategory>(view);
                    // The label keeps the spaced key so _ribbonButtonViews_ExecuteEvent can parse
                    // it the same way. The image must be a Bitmap for the cast to succeed.
                    items.Add(new GalleryItemPropertySet() { ItemImage = _ribbon.ConvertToUIImage((Bitmap)imgAdvancedViews.Images[i]), Label = imgAdvancedViews.Images.Keys[i], CategoryID = (uint)cat });
                }
            }
        }

        /// <summary>
        /// Turns a gallery click into a docked view. Any exception from the cast, the parse or the
        /// view creation is caught and logged, so a bad item never reaches the caller.
        /// </summary>
        private void _ribbonButtonViews_ExecuteEvent(object sender, ExecuteEventArgs e)
        {
            try
            {
                // A null property set skips the work. A non-null object of another type makes the
                // cast throw into the catch below.
                GalleryItemPropertySet item = (GalleryItemPropertySet)e.CommandExecutionProperties;
                if (item != null)
                {
                    // Find the view through the label
                    OverviewRibbonView view = (OverviewRibbonView)Enum.Parse(typeof(OverviewRibbonView), item.Label.Replace(" ", ""));
                    _ribbonButtonViews_SelectView(view);
                }
            }
            catch
            {
                // Logs the gallery's selected index, since the failing label may not be available.
                log.ErrorFormat("Dashboard.Overview : Could not locate the item index {0} in the views gallery.", _inRibbonViewsGallery.SelectedItem); ;
            }

        }

        /// <summary>
        /// Shows the view for a gallery choice, creating it with _AppSettings on first use. The
        /// first Show adds the view to the dock panel, which raises ContentAdded and makes its
        /// contextual tab group available. Views with empty cases, and unlisted ones, do nothing.
        /// </summary>
        private void _ribbonButtonViews_SelectView(OverviewRibbonView view)
        {

            switch (view)
            {
                default:
                    break;
                case OverviewRibbonView.LogViewer:
                    if (_logView == null)
                    {
                        _logView = new LogViewer(this._AppSettings);
                    }
                    _logView.Show(_dockPanel);
                    break;
                case OverviewRibbonView.Debug:
                    if (_controlRoom == null)
                    {
                        _controlRoom = new BasicTester(this._AppSettings);
                    }
                    _controlRoom.Show(_dockPanel);
                    break;
                case OverviewRibbonView.Setting:
                    if (_settingEditorView == null)
                    {
                        _settingEditorView = new SettingEditor(this._AppSettings);
                        // The context menu ID is fixed when the editor is first created. It
                        // depends on the ContextMenu setting and the mode at that moment: Minibar
                        // gives 1701 in Advanced or Developer, else 1700. Any other setting gives
                        // 1703 or 1702. Later mode changes do not alter it.
                        _settingEditorView.ContextMenuStrip = new RibbonContextMenuStrip(_ribbon, _AppSettings.ContextMenu == DashboardContextMenuEnum.Minibar ?
                            (_appMode == OverviewRibbonAppMode.Advanced || _appMode == OverviewRibbonAppMode.Developer ? 1701u : 1700u) :
                            (_appMode == OverviewRibbonAppMode.Advanced || _appMode == OverviewRibbonAppMode.Developer ? 1703u : 1702u));
                    }

                    // SettingEditor is shown and then loaded on every selection, so each pick
                    // reloads the settings with the mode current at that time.
                    _settingEditorView.Show(_dockPanel);
                    _settingEditorView.Load(this._AppSettings, this._appMode);
                    break;
                case OverviewRibbonView.Performance:
                    break;
                case OverviewRibbonView.LogAnalyzer:
                    break;
                case OverviewRibbonView.ReportAnalyzer:
                    break;
                case OverviewRibbonView.Service:
                    break;
                case OverviewRibbonView.Tenant:
                    break;
            }
        }

        private void _ribbonQuickAccessToolbar_ExecuteEvent(object sender, ExecuteEventArgs e)
        {
            // Only a message box; the toolbar customization command has no other effect.
            MessageBox.Show("Quick Toolbar customization not yet implemented.\n\nYou will be able to save and reload ribbon templates to match:\n\t* The current Application mode,\n\t* Yours preferences.");
        }
        #endregion


        /// <summary>
        /// On a right click, converts the click point to screen coordinates and opens ribbon popup
        /// 1702 there. It uses that ID whatever the mode or ContextMenu setting.
        /// </summary>
        private void _settingEditorView_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                var pt = _settingEditorView.PointToScreen(e.Location);
                _ribbon.ShowContextPopup(1702, pt.X, pt.Y);

            }
        }

        #region UI designer components
        /// <summary>
        /// components owns the image list and the exit timer, so both are released here along with
        /// the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer setup: creates the ribbon from its embedded markup and shortcut resources, the
        /// themed dock panel, and the image list whose key names drive the views gallery. It hooks
        /// ContentAdded, ContentRemoved, Load and FormClosing. It must run before the ribbon and
        /// docking setup, because those use the objects created here.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            DockPanelSkin dockPanelSkin1 = new DockPanelSkin();
            AutoHideStripSkin autoHideStripSkin1 = new AutoHideStripSkin();
            DockPanelGradient dockPanelGradient1 = new DockPanelGradient();
            TabGradient tabGradient1 = new TabGradient();
            DockPaneStripSkin dockPaneStripSkin1 = new DockPaneStripSkin();
            DockPaneStripGradient dockPaneStripGradient1 = new DockPaneStripGradient();
            TabGradient tabGradient2 = new TabGradient();
            DockPanelGradient dockPanelGradient2 = new DockPanelGradient();
            TabGradient tabGradient3 = new TabGradient();
            DockPaneStripToolWindowGradient dockPaneStripToolWindowGradient1 = new DockPaneStripToolWindowGradient();
            TabGradient tabGradient4 = new TabGradient();
            TabGradient tabGradient5 = new TabGradient();
            DockPanelGradient dockPanelGradient3 = new DockPanelGradient();
            TabGradient tabGradient6 = new TabGradient();
            TabGradient tabGradient7 = new TabGradient();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Overview));
            this._ribbon = new RibbonLib.Ribbon();
            this._dockPanel = new WeifenLuo.WinFormsUI.Docking.DockPanel();
            this._vS2012LightTheme = new WeifenLuo.WinFormsUI.Docking.VS2012LightTheme();
            this.imgAdvancedViews = new System.Windows.Forms.ImageList(this.components);
            this.SuspendLayout();
            // 
            // _ribbon
            // 
            this._ribbon.Location = new System.Drawing.Point(0, 0);
            this._ribbon.Minimized = false;
            this._ribbon.Name = "_ribbon";
            this._ribbon.ResourceName = "JalriNia.Dashboard.Ribbon.OverviewRibbon.ribbon";
            this._ribbon.ShortcutTableResourceName = "JalriNia.Dashboard.Ribbon.OverviewRibbon.shortcuts";
            this._ribbon.Size = new System.Drawing.Size(1362, 52);
            this._ribbon.TabIndex = 6;
            // 
            // _dockPanel
            // 
            this._dockPanel.AutoSize = true;
            this._dockPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this._dockPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this._dockPanel.Location = new System.Drawing.Point(0, 52);
            this._dockPanel.Name = "_dockPanel";
            this._dockPanel.Size = new System.Drawing.Size(1362, 800);
            dockPanelGradient1.EndColor = System.Drawing.SystemColors.ControlLight;
            dockPanelGradient1.StartColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(122)))), ((int)(((byte)(204)))));
            autoHideStripSkin1.DockStripGradient = dockPanelGradient1;
            tabGradient1.EndColor = System.Drawing.SystemColors.Control;
            tabGradient1.StartColor = System.Drawing.SystemColors.Control;
            tabGradient1.TextColor = System.Drawing.SystemColors.ControlDarkDark;
            autoHideStripSkin1.TabGradient = tabGradient1;
            autoHideStripSkin1.TextFont = new System.Drawing.Font("Segoe UI", 9F);
            dockPanelSkin1.AutoHideStripSkin = autoHideStripSkin1;
            tabGradient2.EndColor = System.Drawing.Color.FromArgb(((int)(((byte)(204)))), ((int)(((byte)(206)))), ((int)(((byte)(219)))));
            tabGradient2.StartColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(122)))), ((int)(((byte)(204)))));
            tabGradient2.TextColor = System.Drawing.Color.White;
            dockPaneStripGradient1.ActiveTabGradient = tabGradient2;
            dockPanelGradient2.EndColor = System.Drawing.SystemColors.Control;
            dockPanelGradient2.StartColor = System.Drawing.SystemColors.Control;
            dockPaneStripGradient1.DockStripGradient = dockPanelGradient2;
            tabGradient3.EndColor = System.Drawing.Color.FromArgb(((int)(((byte)(28)))), ((int)(((byte)(151)))), ((int)(((byte)(234)))));
            tabGradient3.StartColor = System.Drawing.SystemColors.Control;
            tabGradient3.TextColor = System.Drawing.Color.Black;
            dockPaneStripGradient1.InactiveTabGradient = tabGradient3;
            dockPaneStripSkin1.DocumentGradient = dockPaneStripGradient1;
            dockPaneStripSkin1.TextFont = new System.Drawing.Font("Segoe UI", 9F);
            tabGradient4.EndColor = System.Drawing.Color.FromArgb(((int)(((byte)(80)))), ((int)(((byte)(170)))), ((int)(((byte)(220)))));
            tabGradient4.LinearGradientMode = System.Drawing.Drawing2D.LinearGradientMode.Vertical;
            tabGradient4.StartColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(122)))), ((int)(((byte)(204)))));
            tabGradient4.TextColor = System.Drawing.Color.White;
            dockPaneStripToolWindowGradient1.ActiveCaptionGradient = tabGradient4;
            tabGradient5.EndColor = System.Drawing.SystemColors.ControlLightLight;
            tabGradient5.StartColor = System.Drawing.SystemColors.ControlLightLight;
            tabGradient5.TextColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(122)))), ((int)(((byte)(204)))));
            dockPaneStripToolWindowGradient1.ActiveTabGradient = tabGradient5;
            dockPanelGradient3.EndColor = System.Drawing.SystemColors.Control;
            dockPanelGradient3.StartColor = System.Drawing.SystemColors.Control;
            dockPaneStripToolWindowGradient1.DockStripGradient = dockPanelGradient3;
            tabGradient6.EndColor = System.Drawing.SystemColors.ControlDark;
            tabGradient6.LinearGradientMode = System.Drawing.Drawing2D.LinearGradientMode.Vertical;
            tabGradient6.StartColor = System.Drawing.SystemColors.Control;
            tabGradient6.TextColor = System.Drawing.SystemColors.GrayText;
            dockPaneStripToolWindowGradient1.InactiveCaptionGradient = tabGradient6;
            tabGradient7.EndColor = System.Drawing.SystemColors.Control;
            tabGradient7.StartColor = System.Drawing.SystemColors.Control;
            tabGradient7.TextColor = System.Drawing.SystemColors.GrayText;
            dockPaneStripToolWindowGradient1.InactiveTabGradient = tabGradient7;
            dockPaneStripSkin1.ToolWindowGradient = dockPaneStripToolWindowGradient1;
            dockPanelSkin1.DockPaneStripSkin = dockPaneStripSkin1;
            this._vS2012LightTheme.Skin = dockPanelSkin1;
            this._dockPanel.TabIndex = 8;
            this._dockPanel.Theme = this._vS2012LightTheme;
            this._dockPanel.ContentAdded += new System.EventHandler<WeifenLuo.WinFormsUI.Docking.DockContentEventArgs>(this._dockPanel_ContentAdded);
            this._dockPanel.ContentRemoved += new System.EventHandler<WeifenLuo.WinFormsUI.Docking.DockContentEventArgs>(this._dockPanel_ContentRemoved);
            // 
            // imgAdvancedViews
            // 
            this.imgAdvancedViews.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imgAdvancedViews.ImageStream")));
            this.imgAdvancedViews.TransparentColor = System.Drawing.Color.Transparent;
            this.imgAdvancedViews.Images.SetKeyName(0, "Performance");
            this.imgAdvancedViews.Images.SetKeyName(1, "Log Viewer");
            this.imgAdvancedViews.Images.SetKeyName(2, "Debug");
            this.imgAdvancedViews.Images.SetKeyName(3, "Log Analyzer");
            this.imgAdvancedViews.Images.SetKeyName(4, "Report Analyzer");
            this.imgAdvancedViews.Images.SetKeyName(5, "Setting");
            this.imgAdvancedViews.Images.SetKeyName(6, "Service");
            this.imgAdvancedViews.Images.SetKeyName(7, "Tenant");
            // 
            // Overview
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1362, 852);
            this.Controls.Add(this._dockPanel);
            this.Controls.Add(this._ribbon);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.IsMdiContainer = true;
            this.Name = "Overview";
            this.Text = "Midalin JALVORO Dashboard";
            this.Load += new System.EventHandler(this.Overview_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Overview_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// Active content changes are hooked here rather than in the designer code.
        /// </summary>
        private void InitializeComponentDocking()
        {
            _dockPanel.ActiveContentChanged += _dockPanel_SelectionChanged;
        }

        /// <summary>
        /// A view added to the panel makes its tab group Available but not Active.
        /// </summary>
        private void _dockPanel_ContentAdded(object sender, DockContentEventArgs e)
        {
            if (e.Content != null)
                dockPanel2ribbonTab(e.Content.GetType(), false);
        }

        private void _dockPanel_ContentRemoved(object sender, DockContentEventArgs e)
        {
        }
        /// <summary>
        /// Only a DockPanel sender with active content is handled. The active view's tab group is
        /// made Active.
        /// </summary>
        private void _dockPanel_SelectionChanged(object sender, EventArgs e)
        {
            DockPanel panel = sender as DockPanel;
            if (panel != null && panel.ActiveContent != null)
                dockPanel2ribbonTab(panel.ActiveContent.GetType(), true);
        }

        /// <summary>
        /// Maps a docked content type to its contextual tab group. Adding a view makes the group
        /// Available; activating one makes it Active. The match is by exact type, so a subclass
        /// matches nothing. LogViewer and unknown types leave every group unchanged. Example:
        /// activating SettingEditor sets Configuration Tools to Active, and adding BasicTester sets
        /// Developer Tools to Available.
        /// </summary>
        private void dockPanel2ribbonTab(Type dockContentType, bool activate)
        {
            ContextAvailability context = activate ? ContextAvailability.Active : ContextAvailability.Available;
            if (dockContentType.Equals(typeof(LogViewer)))
            {

            }
            else if (dockContentType.Equals(typeof(BasicTester)))
            {
                _ribbonTabGroupDeveloperTools.ContextAvailable = context;
            }
            else if (dockContentType.Equals(typeof(DebugExplorer)))
            {
                _ribbonTabGroupDeveloperTools.ContextAvailable = context;
            }
            else if (dockContentType.Equals(typeof(SettingEditor)))
            {
                _ribbonTabGroupConfigurationTools.ContextAvailable = context;
            }
        }

        /// <summary>
        /// Settings are stored before InitializeComponent so later setup and views can use them.
        /// The three initializers must keep this order.
        /// </summary>
        public Overview(DashboardSettings appSettings)
            : base()
        {
            _AppSettings = appSettings;
            InitializeComponent();
            InitializeComponentDocking();
            InitializeComponentRibbon();
        }

        /// <summary>
        /// Views are created and shown before JALVOROFramework.Initialize, so their constructors run
        /// before the framework exists.
        /// </summary>
        private void Overview_Load(object sender, EventArgs e)
        {
            // Setup tool ribbon bar
            _ribbon.Minimized = true;
            // The Developer mode command is enabled only when the global config is in debug.
            _buttonDeveloperMode.Enabled = Config.Instance.Global().IsDebug;
            // Debug starts in Developer mode with recent items and the Debug view. Otherwise it
            // starts in Basic mode, and recent items stay uninitialized.
            if (Config.Instance.Global().IsDebug)
            {
                SetApplicationMode(OverviewRibbonAppMode.Developer);

                // Init Recent items
                InitRecentItems();

                _ribbonButtonViews_SelectView(OverviewRibbonView.Debug);
            }
            else
            {
                SetApplicationMode(OverviewRibbonAppMode.Basic);
            }

            // The log viewer is shown in both branches, after the Debug view when that one was
            // opened.
            _ribbonButtonViews_SelectView(OverviewRibbonView.LogViewer);
            // Create the framework objects
            JALVOROFramework.Initialize();
        }
        /// <summary>
        /// Disposes the shared settings when present, then shuts the framework down. Views still
        /// hold references to these settings.
        /// </summary>
        private void Overview_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_AppSettings != null)
                _AppSettings.Dispose();
            JALVOROFramework.Shutdown();
        }
    }
}

/*
 * A dockable tester panel that queues report-generation messages and shows queue and database
 * status. On load it fills in a default report id, reveals the queue labels, starts a one-second
 * timer and shows the configured database source and user. Each tick counts down a shared seconds
 * field. When the count expires, the tick reads the message counts of the input and processing
 * queues and restarts the countdown from the settings' refresh rate. The test button splits the id
 * box on commas and sends one Generate message per id to the input queue, and closing the panel
 * stops and detaches the timer.
 */
using log4net;
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Messaging;
using System.Reflection;
using System.Windows.Forms;

using WeifenLuo.WinFormsUI.Docking;
using JalriNia.Helper;
using JalriNia.Domain;
using JalriNia.Settings;

namespace JalriNia.Dashboard
{
    public class BasicTester : DockContent
    {
        /// <summary>
        /// Logger named after this class's type, resolved once through reflection.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Private Fields

        /// <summary>
        /// A WinForms timer raises Tick on the UI thread (Mono serves a WPF dispatcher timer only under a
        /// WPF dispatcher loop), so Timer_Tick can set the status labels directly.
        /// </summary>
        private Timer _Timer = new Timer();
        /// <summary>
        /// Set only by the settings constructor; Timer_Tick reads MSMQLRefreshRate from it each
        /// time the countdown expires.
        /// </summary>
        private DashboardSettings _AppSettings;
        /// <summary>
        /// Seconds left before the next queue refresh; it starts at 0, so the first tick refreshes
        /// at once.
        /// </summary>
        private int _secondToRefresh;

        private enum OptionOnOffEnum { Off = 0, On = 1 };

        #endregion

        #region Designer Fields

        private IContainer components;
        private FolderBrowserDialog flBrowserJALVOROConfig;
        private ToolTip toolTipManager;
        private ImageList imageList;
        private ToolStripStatusLabel statusDBLbl;
        private ToolStripStatusLabel statusDB;
        private ToolStripStatusLabel statusDBUserLbl;
        private ToolStripStatusLabel statusDBUser;
        private ToolStripStatusLabel statusMsmqRendererLbl;
        private ToolStripStatusLabel statusMsmqRenderer;
        private ToolStripStatusLabel statusMsmqProcessiingLbl;
        private ToolStripStatusLabel statusMsmqProcessiing;
        private ToolStripStatusLabel statusFiller;
        private ToolStripStatusLabel statusRefreshingInLbl;
        private ToolStripStatusLabel statusLastRefreshed;
        private StatusStrip status;
        private Button OldRunTest;
        private TextBox OldReportIDTxt;
        private Label OldReportIdLbl;

        #endregion

        #region Constructor & Initialize

        public BasicTester()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to the parameterless constructor so the designer controls exist before the
        /// settings are stored.
        /// </summary>
        public BasicTester(DashboardSettings appSettings) : this()
        {
            _AppSettings = appSettings;
        }

        private void BasicTester_Load(object sender, EventArgs e)
        {
            OldReportIDTxt.Text = Convert.ToString(57210);
            
            MSMQListenerStatus(true);

            _Timer.Tick += new EventHandler(Timer_Tick);
            // The interval is in milliseconds, so each tick is one second of the countdown.
            _Timer.Interval = 1000;
            _Timer.Start();

            statusDB.Text = Config.Instance.Global().DRAROVIODbDataSource;
            statusDBUser.Text = Config.Instance.Global().DRAROVIODbUserID;

        }

        private void BasicTester_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The null check makes a later FormClosing do nothing once the timer has been
            // released.
            if (_Timer != null)
            {
                _Timer.Stop();
                _Timer.Tick -= new EventHandler(Timer_Tick);
                _Timer = null;
            }
        }

        #endregion

        private void btnTest_Click(object sender, EventArgs e)
        {
            try
            {
                this.Cursor = Cursors.WaitCursor;
                // "12,34" becomes two ids; an empty or non-numeric piece makes Int32.Parse throw,
                // ids sent before it stay queued, and the finally block still restores the cursor.
                string[] arrReportID = OldReportIDTxt.Text.Split(new char[] { ',' });

                // When the input queue is missing, nothing is sent and nothing is shown.
                if (MSMQHelper.CheckIfQueueExists("InQueueName"))
                {
                    for (int i = 0; i < arrReportID.Length; i++)
                    {
                        MSMQHelper.SendMessageToQueue("InQueueName", new ReportMsg(CommonConstants.MessageType.Generate, SettingsConstants.MasterTenancyId, SettingsConstants.MasterTenancyCode, Int32.Parse(arrReportID[i]), 2,1, 0, true));
                    }
                }

            }
            finally { this.Cursor = Cursors.Default; }
        }

        private void DebugModeXmlDataStyleFileView_DoubleClick(object sender, EventArgs e)
        {
            ListView lv = (ListView)sender;
            // An empty list ends the handler before the cursor changes.
            if (lv.Items.Count <= 0) return;

            try
            {
                this.Cursor = Cursors.WaitCursor;
                string[] arrReportID = OldReportIDTxt.Text.Split(new char[] { ',' });

                if (MSMQHelper.CheckIfQueueExists("InQueueName"))
                {
                    MessageBox.Show("Implement sending message for Render or Conversion");
                }

            }
            finally { this.Cursor = Cursors.Default; }
        }


        #region StatusBar Helper

        /// <summary>
        /// Load passes true, undoing the hidden state the designer gives these four labels.
        /// </summary>
        private void MSMQListenerStatus(bool ticked)
        {
            statusMsmqRendererLbl.Visible = ticked;
            statusMsmqRenderer.Visible = ticked;
            statusMsmqProcessiingLbl.Visible = ticked;
            statusMsmqProcessiing.Visible = ticked;
        }

        /// <summary>
        /// Returns the queue's message count as text; if reading throws, it reports "&lt;empty&gt;"
        /// when the queue still exists and "NOT FOUND" otherwise.
        /// </summary>
        private string getMsmqStatus(string queueName)
        {
            string result;
            try
            {
                result = JalriNia.Helper.MSMQHelper.GetQueueRef(queueName).GetAllMessages().Length.ToString();
            }
            catch
            {
                if (JalriNia.Helper.MSMQHelper.CheckIfQueueExists(queueName)) result = "<empty>";
                else result = "NOT FOUND";
                
            }
            return result;
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // With a refresh rate of 5, tick 1 drops 0 to -1, refreshes and resets to 5, ticks 2
            // to 5 show 4s down to 1s, and tick 6 reaches 0 and refreshes again, so the queues are
            // read every 5 seconds; a rate of 0 or below refreshes on every tick.
            _secondToRefresh--;
            if (_secondToRefresh <= 0)
            {
                statusMsmqRenderer.Text = getMsmqStatus("InQueueName");
                statusMsmqProcessiing.Text = getMsmqStatus("ProcessingQueueName");
                _secondToRefresh = _AppSettings.MSMQLRefreshRate;
            }
            // Written after any reset, so a refreshing tick shows the full rate.
            statusLastRefreshed.Text = _secondToRefresh + "s";
        }
        
        #endregion

        #region Designer

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout; the queue labels, id box and id label start hidden, and the Load,
        /// FormClosing and button Click handlers are wired here.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(BasicTester));
            this.imageList = new ImageList(this.components);
            this.flBrowserJALVOROConfig = new FolderBrowserDialog();
            this.toolTipManager = new ToolTip(this.components);
            this.OldReportIDTxt = new TextBox();
            this.statusDBLbl = new ToolStripStatusLabel();
            this.statusDB = new ToolStripStatusLabel();
            this.statusDBUserLbl = new ToolStripStatusLabel();
            this.statusDBUser = new ToolStripStatusLabel();
            this.statusMsmqRendererLbl = new ToolStripStatusLabel();
            this.statusMsmqRenderer = new ToolStripStatusLabel();
            this.statusMsmqProcessiingLbl = new ToolStripStatusLabel();
            this.statusMsmqProcessiing = new ToolStripStatusLabel();
            this.statusFiller = new ToolStripStatusLabel();
            this.statusRefreshingInLbl = new ToolStripStatusLabel();
            this.statusLastRefreshed = new ToolStripStatusLabel();
            this.status = new StatusStrip();
            this.OldRunTest = new Button();
            this.OldReportIdLbl = new Label();
            this.status.SuspendLayout();
            this.SuspendLayout();
            // 
            // imageList
            // 
            this.imageList.ImageStream = ((ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
            this.imageList.TransparentColor = Color.Transparent;
            this.imageList.Images.SetKeyName(0, "debug");
            this.imageList.Images.SetKeyName(1, "error");
            this.imageList.Images.SetKeyName(2, "info");
            this.imageList.Images.SetKeyName(3, "warn");
            this.imageList.Images.SetKeyName(4, "off");
            this.imageList.Images.SetKeyName(5, "on");
            this.imageList.Images.SetKeyName(6, "eraser");
            this.imageList.Images.SetKeyName(7, "preferences");
            // 
            // flBrowserJALVOROConfig
            // 
            this.flBrowserJALVOROConfig.Description = "Folder where is located the JALVORO Configuration file";
            this.flBrowserJALVOROConfig.RootFolder = Environment.SpecialFolder.MyComputer;
            this.flBrowserJALVOROConfig.SelectedPath = "C:\\JALVOROConfig";
            this.flBrowserJALVOROConfig.ShowNewFolderButton = false;
            // 
            // OldReportIDTxt
            // 
            this.OldReportIDTxt.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.OldReportIDTxt.Location = new Point(232, 12);
            this.OldReportIDTxt.Name = "OldReportIDTxt";
            this.OldReportIDTxt.Size = new Size(96, 20);
            this.OldReportIDTxt.TabIndex = 62;
            this.toolTipManager.SetToolTip(this.OldReportIDTxt, resources.GetString("OldReportIDTxt.ToolTip"));
            this.OldReportIDTxt.Visible = false;
            // 
            // statusDBLbl
            // 
            this.statusDBLbl.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            this.statusDBLbl.Name = "statusDBLbl";
            this.statusDBLbl.Size = new Size(27, 19);
            this.statusDBLbl.Text = "DB:";
            // 
            // statusDB
            // 
            this.statusDB.Name = "statusDB";
            this.statusDB.Size = new Size(50, 19);
            this.statusDB.Text = "<none>";
            // 
            // statusDBUserLbl
            // 
            this.statusDBUserLbl.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            this.statusDBUserLbl.Name = "statusDBUserLbl";
            this.statusDBUserLbl.Size = new Size(56, 19);
            this.statusDBUserLbl.Text = "DB User:";
            // 
            // statusDBUser
            // 
            this.statusDBUser.Name = "statusDBUser";
            this.statusDBUser.Size = new Size(50, 19);
            this.statusDBUser.Text = "<none>";
            // 
            // statusMsmqRendererLbl
            // 
            this.statusMsmqRendererLbl.BorderSides = ToolStripStatusLabelBorderSides.Left;
            this.statusMsmqRendererLbl.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            this.statusMsmqRendererLbl.Name = "statusMsmqRendererLbl";
            this.statusMsmqRendererLbl.Size = new Size(107, 19);
            this.statusMsmqRendererLbl.Text = "Renderer Queue:";
            this.statusMsmqRendererLbl.Visible = false;
            // 
            // statusMsmqRenderer
            // 
            this.statusMsmqRenderer.Name = "statusMsmqRenderer";
            this.statusMsmqRenderer.Size = new Size(57, 19);
            this.statusMsmqRenderer.Text = "<empty>";
            this.statusMsmqRenderer.Visible = false;
            // 
            // statusMsmqProcessiingLbl
            // 
            this.statusMsmqProcessiingLbl.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            this.statusMsmqProcessiingLbl.Name = "statusMsmqProcessiingLbl";
            this.statusMsmqProcessiingLbl.Size = new Size(109, 19);
            this.statusMsmqProcessiingLbl.Text = "Processing Queue:";
            this.statusMsmqProcessiingLbl.Visible = false;
            // 
            // statusMsmqProcessiing
            // 
            this.statusMsmqProcessiing.Name = "statusMsmqProcessiing";
            this.statusMsmqProcessiing.Size = new Size(57, 19);
            this.statusMsmqProcessiing.Text = "<empty>";
            this.statusMsmqProcessiing.Visible = false;
            // 
            // statusFiller
            // 
            this.statusFiller.Name = "statusFiller";
            this.statusFiller.Size = new Size(525, 19);
            this.statusFiller.Spring = true;
            // 
            // statusRefreshingInLbl
            // 
            this.statusRefreshingInLbl.BorderSides = ToolStripStatusLabelBorderSides.Left;
            this.statusRefreshingInLbl.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            this.statusRefreshingInLbl.Name = "statusRefreshingInLbl";
            this.statusRefreshingInLbl.Size = new Size(85, 19);
            this.statusRefreshingInLbl.Text = "Refreshing in";
            this.statusRefreshingInLbl.TextAlign = ContentAlignment.MiddleRight;
            // 
            // statusLastRefreshed
            // 
            this.statusLastRefreshed.Name = "statusLastRefreshed";
            this.statusLastRefreshed.Size = new Size(50, 19);
            this.statusLastRefreshed.Text = "<none>";
            // 
            // status
            // 
            this.status.Items.AddRange(new ToolStripItem[] {
                this.statusDBLbl,
                this.statusDB,
                this.statusDBUserLbl,
                this.statusDBUser,
                this.statusMsmqRendererLbl,
                this.statusMsmqRenderer,
                this.statusMsmqProcessiingLbl,
                this.statusMsmqProcessiing,
                this.statusFiller,
                this.statusRefreshingInLbl,
                this.statusLastRefreshed});
            this.status.Location = new Point(0, 48);
            this.status.Name = "status";
            this.status.Size = new Size(858, 24);
            this.status.SizingGrip = false;
            this.status.TabIndex = 66;
            // 
            // OldRunTest
            // 
            this.OldRunTest.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.OldRunTest.Location = new Point(12, 6);
            this.OldRunTest.Name = "OldRunTest";
            this.OldRunTest.Size = new Size(96, 32);
            this.OldRunTest.TabIndex = 60;
            this.OldRunTest.Text = "Test Rendering";
            this.OldRunTest.Click += new EventHandler(this.btnTest_Click);
            // 
            // OldReportIdLbl
            // 
            this.OldReportIdLbl.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.OldReportIdLbl.Location = new Point(173, 16);
            this.OldReportIdLbl.Name = "OldReportIdLbl";
            this.OldReportIdLbl.Size = new Size(53, 16);
            this.OldReportIdLbl.TabIndex = 61;
            this.OldReportIdLbl.Text = "Report Id";
            this.OldReportIdLbl.Visible = false;
            // 
            // BasicTester
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.BackColor = SystemColors.Window;
            this.CausesValidation = false;
            this.ClientSize = new Size(858, 72);
            this.ControlBox = false;
            this.Controls.Add(this.OldReportIDTxt);
            this.Controls.Add(this.status);
            this.Controls.Add(this.OldReportIdLbl);
            this.Controls.Add(this.OldRunTest);
            this.DockAreas = DockAreas.DockTop | DockAreas.DockBottom;
            this.DoubleBuffered = true;
            this.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.HideOnClose = true;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "BasicTester";
            this.ShowHint = DockState.DockBottom;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Basic Tester";
            this.Load += new EventHandler(this.BasicTester_Load);
            this.FormClosing += new FormClosingEventHandler(this.BasicTester_FormClosing);
            this.status.ResumeLayout(false);
            this.status.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

    }

}

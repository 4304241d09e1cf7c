/*
 * Drives the dashboard's WinForms forms without showing them: private fields are read and private
 * event handlers invoked through reflection. The tester test points the queue helper at a
 * temporary root through JALRINIA_MSMQ_ROOT, creates a directory per queue, and restores the
 * variable afterwards. The overview test walks the ribbon's tool strip, including nested
 * drop-downs, to switch on advanced mode and open the settings editor. The last test maps
 * DashboardSettings onto a temporary app config and checks that disposing leaves its keys in the
 * file.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using JalriNia.Dashboard;
using JalriNia.Domain;
using JalriNia.Helper;
using JalriNia.Settings;
using WeifenLuo.WinFormsUI.Docking;
using Xunit;

namespace JalriNia.Tests
{
    /// <summary>
    /// The dashboard's forms, driven through their own handlers. WinForms needs an X display: DISPLAY names the
    /// Xvfb that .ci/run starts.
    /// </summary>
    [Collection("ConfigPath")]
    public class DashboardTests
    {
        private static object Field(object o, string name)
        {
            // GetField returns null for an unknown name, so a misspelt field fails here with a
            // NullReferenceException.
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        private static void Call(object o, string name)
        {
            // Passes a null sender and EventArgs.Empty, matching an (object, EventArgs) handler
            // signature.
            o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, new object[] { null, EventArgs.Empty });
        }

        /// <summary>
        /// Depth first, each item before its drop-down children, so nested menu entries can be
        /// found by text.
        /// </summary>
        private static IEnumerable<ToolStripItem> Items(ToolStripItemCollection items)
        {
            foreach (ToolStripItem i in items)
            {
                yield return i;
                var d = i as ToolStripDropDownItem;
                if (d != null) foreach (ToolStripItem k in Items(d.DropDownItems)) yield return k;
            }
        }

        [Fact]
        public void BasicTesterQueuesTestRendersAndCountsTheQueues()
        {
            // A fresh root per run keeps queue contents from earlier runs out of the counts.
            string cfg = SampleConfig.Use(), root = Path.Combine(Path.GetTempPath(), "msmq-" + Guid.NewGuid().ToString("N"));
            string oldRoot = Environment.GetEnvironmentVariable("JALRINIA_MSMQ_ROOT");
            Environment.SetEnvironmentVariable("JALRINIA_MSMQ_ROOT", root);
            try
            {
                // The dashboard reads the configuration through Config, so Config must also point
                // at the sample copy.
                Config.Instance.ConfigPath = cfg;
                // Creating the two queue folders makes both queues exist, and both start empty.
                Directory.CreateDirectory(Path.Combine(root, MSMQHelper.GetQueueRef("InQueueName").QueueName));
                Directory.CreateDirectory(Path.Combine(root, MSMQHelper.GetQueueRef("ProcessingQueueName").QueueName));
                using (var tester = new BasicTester(new DashboardSettings()))
                {
                    Call(tester, "BasicTester_Load");
                    // The status bar shows the sample configuration's database data source.
                    Assert.Equal("127.0.0.1,14330", ((ToolStripStatusLabel)Field(tester, "statusDB")).Text);
                    ((TextBox)Field(tester, "OldReportIDTxt")).Text = "101,102";
                    // The click queues one message per id in "101,102". The following tick then
                    // refreshes the counters, so the tick must come after the click.
                    Call(tester, "btnTest_Click");
                    Call(tester, "Timer_Tick");
                    // The renderer counter shows the two queued messages, and the processing
                    // counter stays at 0.
                    Assert.Equal("2", ((ToolStripStatusLabel)Field(tester, "statusMsmqRenderer")).Text);
                    Assert.Equal("0", ((ToolStripStatusLabel)Field(tester, "statusMsmqProcessiing")).Text);
                }
                // The first queued message is of type RG for report 101, the first id typed.
                ReportMsg msg = ReportMsg.FromString((string)MSMQHelper.GetQueueRef("InQueueName").GetAllMessages()[0].Body);
                Assert.Equal("RG", msg.MsgType);
                Assert.Equal(101, msg.ReportID);
            }
            finally
            {
                Environment.SetEnvironmentVariable("JALRINIA_MSMQ_ROOT", oldRoot);
            }
        }

        [Fact]
        public void AdvancedModeOffersTheSettingViewThatDocksTheSettingsEditor()
        {
            SampleConfig.Use();
            var settings = new DashboardSettings();
            using (var overview = new Overview(settings))
            {
                // The ribbon's first child control is the tool strip that holds its items.
                var strip = (ToolStrip)((Control)Field(overview, "_ribbon")).Controls[0];
                // Before advanced mode, no item of any depth is named Setting.
                Assert.DoesNotContain(Items(strip.Items), i => i.Text == "Setting");

                Items(strip.Items).Single(i => i.Text == "Advanced mode").PerformClick();
                string[] views = strip.Items.OfType<ToolStripButton>().Select(i => i.Text).ToArray();
                // Only the top-level buttons are compared, in strip order.
                Assert.Equal(new[] { "Log Viewer", "Setting" }, views);

                strip.Items.OfType<ToolStripButton>().Single(i => i.Text == "Setting").PerformClick();
                // Clicking Setting docks exactly one SettingEditor in the dock panel.
                var editor = ((DockPanel)Field(overview, "_dockPanel")).Contents.OfType<SettingEditor>().Single();
                Assert.Equal("Setting (Advanced)", editor.Text);
                // The editor's grid edits the dashboard's own settings object, the same instance,
                // not a copy.
                Assert.Same(settings, editor.Controls.OfType<PropertyGrid>().Single().SelectedObject);
                // Opening the editor also makes the configuration tools tab group available.
                Assert.Equal(RibbonLib.Interop.ContextAvailability.Available,
                    ((RibbonLib.Controls.RibbonTabGroup)Field(overview, "_ribbonTabGroupConfigurationTools")).ContextAvailable);
            }
        }

        [Fact]
        public void ClosingTheDashboardKeepsItsSettingsFile()
        {
            // Overview_FormClosing disposes the settings, which saves them; an unchanged appSettings must stay.
            string file = Path.GetTempFileName();
            // A minimal appSettings section with the two keys the test reads back.
            File.WriteAllText(file, "<configuration><appSettings><add key=\"JALVOROConfigPath\" value=\"cfg\" /><add key=\"MSMQRefreshRate\" value=\"5\" /></appSettings></configuration>");
            var settings = new DashboardSettings();
            // AppConfig and AppSetting are static, so setting them after construction still
            // affects this instance's read of MSMQLRefreshRate.
            DashboardSettings.AppConfig = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = file }, ConfigurationUserLevel.None);
            DashboardSettings.AppSetting = (AppSettingsSection)DashboardSettings.AppConfig.GetSection("appSettings");
            Assert.Equal(5, settings.MSMQLRefreshRate);
            // Dispose saves the settings. The unchanged JALVOROConfigPath entry must still be in
            // the file afterwards.
            settings.Dispose();
            Assert.Contains("\"JALVOROConfigPath\" value=\"cfg\"", File.ReadAllText(file));
        }
    }
}

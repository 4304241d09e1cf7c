using System;
using System.Windows.Forms;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using JalriNia.Settings;
using WeifenLuo.WinFormsUI.Docking;

namespace JalriNia.Dashboard
{
    /// <summary>
    /// Docked view of the JALVORO log. With the "Log watcher" setting on, every log4net event of the process at or
    /// above the "Log Level" setting is added to the view.
    /// </summary>
    public class LogViewer : DockContent
    {
        private readonly TextBox _text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };

        public LogViewer(DashboardSettings appSettings)
        {
            Text = "Log Viewer";
            ShowHint = DockState.Document;
            HideOnClose = true;
            Controls.Add(_text);
            if (appSettings.JALVOROLogWatcher)
                BasicConfigurator.Configure(new ViewAppender(this) { Threshold = appSettings.JALVOROLogLevel, Layout = new PatternLayout("%date %-5level %logger - %message%newline") });
        }

        private class ViewAppender : AppenderSkeleton
        {
            private readonly LogViewer _view;

            public ViewAppender(LogViewer view) { _view = view; }

            protected override void Append(LoggingEvent loggingEvent)
            {
                string line = RenderLoggingEvent(loggingEvent);
                if (_view.IsHandleCreated) _view.BeginInvoke((Action)(() => _view._text.AppendText(line)));
                else lock (_view) _view._text.AppendText(line);
            }
        }
    }
}

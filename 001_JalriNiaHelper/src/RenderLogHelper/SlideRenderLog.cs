using System.Linq;
using JalriNia.Domain.RD;

namespace JalriNia.Helper.RenderLogHelper
{
    /// <summary>The entries that go on one slide, with the section the slide belongs to.</summary>
    public class SlideRenderLog
    {
        public RenderLog renderLog;
        public DRAROVIOSection drarovioSection;
        public long footerHeightTwips;

        /// <summary>A reportlet slide is copied whole from its source file instead of being drawn.</summary>
        public bool IsPPTReportletLog()
        {
            return renderLog != null && renderLog.GetLogCount() > 0 && renderLog.GetEntry(0).Type == RenderType.PPTREPORTLET;
        }
    }
}

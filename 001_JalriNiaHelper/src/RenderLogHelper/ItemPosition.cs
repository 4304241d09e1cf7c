namespace JalriNia.Helper.RenderLogHelper
{
    /// <summary>
    /// Where a logged item sits on its page, in twips; -1 means not yet known (FillRenderLog
    /// measures those from the document). indentTwips and leftOffsetTwips are added to x when
    /// the item is placed on a slide.
    /// </summary>
    public class ItemPosition
    {
        public double xTwips = -1, yTwips = -1, hTwips = -1, wTwips = -1, indentTwips, leftOffsetTwips;

        public ItemPosition() { }

        public ItemPosition(double x, double y, double h, double w)
        {
            xTwips = x; yTwips = y; hTwips = h; wTwips = w;
        }

        public ItemPosition(ItemPosition pos)
            : this(pos.xTwips, pos.yTwips, pos.hTwips, pos.wTwips)
        {
            indentTwips = pos.indentTwips; leftOffsetTwips = pos.leftOffsetTwips;
        }
    }
}

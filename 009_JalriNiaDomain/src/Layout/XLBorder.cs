/*
 * Holds a line type, colour and weight for each of the four edges of a border, and gives value
 * equality over all of them. Equals compares all twelve fields, and GetHashCode combines only the
 * eight string fields.
 */
namespace JalriNia.Domain.Layout
{
  public class XLBorder
  {
    public string LType { get; set; }
    public string LColour { get; set; }
    public double LWt { get; set; }
    public string RType { get; set; }
    public string RColour { get; set; }
    public double RWt { get; set; }
    public string TType { get; set; }
    public string TColour { get; set; }
    public double TWt { get; set; }
    public string BType { get; set; }
    public string BColour { get; set; }
    public double BWt { get; set; }

    public override bool Equals(object obj)
    {
      if (obj == null)
        return false;
      else if (!(obj is XLBorder))
        return false;

      XLBorder x = obj as XLBorder;
      // Weights are compared with plain == on doubles, so 0.5 and 0.50000001 count as different
      // borders.
      return this.LType == x.LType && this.LColour == x.LColour && this.LWt == x.LWt &&
        this.RType == x.RType && this.RColour == x.RColour && this.RWt == x.RWt &&
        this.TType == x.TType && this.TColour == x.TColour && this.TWt == x.TWt &&
        this.BType == x.BType && this.BColour == x.BColour && this.BWt == x.BWt;
    }

    /// <summary>
    /// Returns the hash code for this XLBorder.
    /// </summary>
    /// <returns>
    /// A 32-bit signed integer that is the hash code for this XLBorder.
    /// </returns>
    /// <filterpriority>2</filterpriority>
    public override int GetHashCode()
    {
      // Null strings hash as empty so unset edges do not throw. The weights are left out, which
      // keeps the hash consistent with Equals, because equal borders still share every string
      // field.
      return (this.LType ?? string.Empty).GetHashCode() ^ (this.LColour ?? string.Empty).GetHashCode() ^ (this.RType ?? string.Empty).GetHashCode() ^
        (this.RColour ?? string.Empty).GetHashCode() ^ (this.TType ?? string.Empty).GetHashCode() ^ (this.TColour ?? string.Empty).GetHashCode() ^ 
        (this.BType ?? string.Empty).GetHashCode() ^ (this.BColour ?? string.Empty).GetHashCode();
    }

  }
}

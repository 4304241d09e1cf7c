/*
 * Compares fills by value, so two instances with the same Colour string are equal.
 */
namespace JalriNia.Domain.Layout
{
    public class XLFill
    {
        private string m_Colour;

        public string Colour {
            get { return m_Colour; }
            set { m_Colour = value; }
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            XLFill xlf = obj as XLFill;
            if (xlf == null)
                return false;

            // String equality is ordinal, and two fills whose Colour is null also count as equal.
            if (this.Colour == xlf.Colour)
                return true;
            else
                return false;
        }

        public override int GetHashCode()
        {
            // Matches Equals: a null Colour hashes to 0, so equal fills always share a hash code.
            return this.Colour == null ? 0 : this.Colour.GetHashCode();
        }
    }
}

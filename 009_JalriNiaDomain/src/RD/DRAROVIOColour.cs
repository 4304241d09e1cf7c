/*
 * Holds a colour as RGB bytes plus a picture string, a pattern index and a flag. It is filled from
 * parse callbacks, by copying another colour, or from a hex string. It converts back to six-digit
 * hex text and, implicitly, to an OpenXML HexBinaryValue or a System.Drawing.Color. Picture values
 * read during parsing are also registered in the report's image list.
 */
using System;
using System.Linq;
using DocumentFormat.OpenXml;

namespace JalriNia.Domain.RD
{
    [Serializable]
    public class DRAROVIOColour : RDObject
    {
        public string U; // Hex pictures
        public int P; // idx for a pattern
        public bool A;
        public byte R;
        public byte G;
        public byte B;

        public DRAROVIOColour(RDObject parent, string topTag) : base(parent, topTag){}

        /// <summary>
        /// The copy and hex constructors pass a null parent and top tag, so these colours are not
        /// tied into a parsed tree.
        /// </summary>
        public DRAROVIOColour(DRAROVIOColour drarovioColour) : base(null, null)
        {
            this.U = drarovioColour.U;
            this.P = drarovioColour.P;
            this.A = drarovioColour.A;
            this.R = drarovioColour.R;
            this.G = drarovioColour.G;
            this.B = drarovioColour.B;
        }

        public DRAROVIOColour(string hexColour): base(null, null)
        {
            HexToRGB(hexColour);
        }

        public override void ValueTag(string value)
        {
            if (value != null && value.Length > 0)
            {
                switch (_currentTag)
                {
                    case "U":
                    case "Pic":
                        U = value;
                        // Each non-empty picture not containing "NoPicture" is appended to the
                        // report's ImageList once per occurrence. The top object must be a
                        // DRAROVIOReport.
                        if (!U.Equals("") && !U.Contains("NoPicture"))
                        {
                            ((DRAROVIOReport)this._topObject).ImageList.Add(U);
                        }
                        break;
                    case "P":
                    case "Pat":
                        // int.Parse and Byte.Parse throw on non-numeric text. Byte.Parse also
                        // throws OverflowException for values outside 0 to 255, such as "256".
                        P = int.Parse(value);
                        break;
                    case "A":
                        this.A = (value.Equals("1") || value.Equals("Y"));
                        break;
                    case "R":
                        R = Byte.Parse(value);
                        break;
                    case "G":
                        G = Byte.Parse(value);
                        break;
                    case "B":
                        B = Byte.Parse(value);
                        break;
                }
            }
        }

        public string GetRGB()
        {
            // R=255, G=128, B=0 gives "FF8000". X2 pads to two upper-case digits, so 5 becomes
            // "05".
            return this.R.ToString("X2") + this.G.ToString("X2") + this.B.ToString("X2");
        }
 
        public void HexToRGB(string hex)
        {
            if (hex.StartsWith("#"))
            {
                hex = hex.Substring(1);
            }
            //Alpha is handled as a border "Clear" parameter.
            A = false;
            // For "#FF8000" the '#' is stripped, 0xFF8000 is parsed, and the masks give R=255,
            // G=128, B=0. Eight digits are accepted, but only the low 24 bits are used, so a
            // leading alpha byte is dropped. Non-hex text throws FormatException.
            int oldDecimal = (int)long.Parse(hex, System.Globalization.NumberStyles.HexNumber);
            
            R = (byte)((oldDecimal & 0xFF0000) >> 16);
            G = (byte)((oldDecimal & 0xFF00) >> 8);
            B = (byte)(oldDecimal & 0xFF);
        }

        // implicit conversion to a HexBinaryValue
        public static implicit operator HexBinaryValue(DRAROVIOColour vrsc)
        {
            byte[] rgb = new byte[] { vrsc.R, vrsc.G, vrsc.B };
            // BitConverter gives "FF-80-00", and removing the dashes yields the same form as
            // GetRGB.
            return new HexBinaryValue(BitConverter.ToString(rgb).Replace("-", "")); // A3D1 etc
        }

        // implicit conversion to a Color
        public static implicit operator System.Drawing.Color(DRAROVIOColour vrsc)
        {
            // FromArgb with three arguments yields a fully opaque colour, so A plays no part.
            return System.Drawing.Color.FromArgb((int)vrsc.R, (int)vrsc.G, (int)vrsc.B);
        }
    }
}

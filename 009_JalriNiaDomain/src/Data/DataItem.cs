/*
 * Holds one value of comparable data and turns raw text into either a plain item or a picture
 * item. Parse trims the text and looks for the first {## ... ##} block. If that block splits into
 * exactly six comma-separated parts, it returns a DataItemPicture with file name, title, style,
 * size in EMU, alt text and the text around the block. Otherwise it returns a DataItem holding the
 * trimmed string. FormattedValue renders Value by its runtime type, and equality, the == operator
 * and hashing all rest on Value's CompareTo and GetHashCode.
 */
using System;
using System.Text.RegularExpressions;
using log4net;
using log4net.Config;
using JalriNia.Utility;
using System.Linq;

namespace JalriNia.Domain.Data
{
    public class DataItem
    {
        /// <summary>
        /// A single logger named after the declaring type, shared by all instances. FormattedValue
        /// writes its warnings here and Parse writes its error here.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Contains obtained data as one of supported data classes, 
        /// The most common one is of string type
        /// </summary>
        public IComparable Value { get; set; }

        /// <summary>
        /// Nothing checks the value, so null is accepted; ToString and FormattedValue then return
        /// null.
        /// </summary>
        public DataItem(IComparable value)
        {
            Value = value;
        }

        public override bool Equals(object obj)
        {
            // Two items are equal when CompareTo reports 0, so the comparison follows Value's own
            // ordering rather than reference or exact equality.
            return obj is DataItem && 0 == Value.CompareTo((obj as DataItem).Value);
        }

        public override int GetHashCode()
        {
            // The hash comes from Value alone, because Equals looks at nothing else.
            return Value.GetHashCode();
        }

        public override string ToString()
        {
            // A missing value gives null rather than an empty string, so callers must handle null.
            if(Value == null)
            {
                return null;
            }
            else
            {
                return Value.ToString();
            }
        }

        /// <summary>
        /// The same reference, including two nulls, is equal. Exactly one null is unequal.
        /// Otherwise the result is the same CompareTo test that Equals uses.
        /// </summary>
        public static bool operator ==(DataItem a, DataItem b)
        {
            if (Object.ReferenceEquals(a, b))
                return true;

            if ((object)a == null || (object)b == null)
                return false;

            return 0 == a.Value.CompareTo(b.Value);
        }

        public static bool operator !=(DataItem a, DataItem b)
        {
            return !(a == b);
        }

        /// <summary>
        /// If other functionality is of no priority only one method (FormattedValue) should survive.
        /// It servers as an empty marker.
        /// </summary>
        /// <param name="format">
        /// String that defines data apereance.
        /// If empty string, formatted value is the same as orginal
        /// </param>
        /// <returns>
        /// String with formatted data below
        /// </returns>
        public string FormattedValue(string format)
        {
            // The branches are checked in order. A null Value gives null. A missing or empty
            // format strips HTML tags from the text of any type, for example "<b>5</b>" gives "5".
            // Doubles, Int32 values and DateTime values use .NET format strings. Strings have
            // their tags stripped. Any other type returns ToString unchanged. The tag pattern is
            // lazy, so each "<" is matched only up to the nearest ">": "a<br>b" gives "ab".
            string formattedData = null;

            if(Value == null)
            {
                formattedData = null;
            }
            else if (format == null || format == "")
            {
                //Strip HTML tags in any case if not formatting is applicable
                formattedData = Regex.Replace(Value.ToString(), "<(.|\\n)*?>", string.Empty);
            }
            else if (Value is double)
            {
                try
                {
                    // Uses the current culture. For example, 3.14159 with format "0.00" gives
                    // "3.14".
                    formattedData = ((double) Value).ToString(format);
                }    
                catch (Exception e)
                {
                    // An invalid format string throws, and the value is then returned unformatted,
                    // so a bad format never stops the caller.
                    log.Warn("Error formatting double data value " + Value + " with format " + format);
                    formattedData = Value.ToString(); //protective strategy
                }    
            }
            else if (Value is Int32)
            {
                try
                {
                    // For example, 42 with format "D4" gives "0042".
                    formattedData = ((Int32) Value).ToString(format);
                }
                catch (Exception e)
                {
                    log.Warn("Error formatting double data value " + Value + " with format " + format);
                    formattedData = Value.ToString(); //protective strategy
                }
            }
            else if (Value is DateTime)
            {
                try
                {
                    // A lower-case m becomes M, so "dd/mm/yyyy" is applied as "dd/MM/yyyy", except
                    // after an hour or before seconds, where it is minutes ("HH:mm", "mm:ss").
                    format = Regex.Replace(format, @"(?<![hH]\W?|m)(?>m+)(?!\W?s)", m => m.Value.ToUpper());
                    // For example, "dd/mm/yyyy HH:mm" becomes "dd/MM/yyyy HH:mm": the first "mm"
                    // is upper-cased, and the one after "H:" stays as minutes.
                    formattedData = ((DateTime)Value).ToString(format);
                }
                catch (Exception e)
                {
                    // The logged format is the one already rewritten by the month replacement.
                    log.Warn("Error formatting DateTime data value " + Value + " with format " + format);
                    formattedData = Value.ToString(); //protective strategy
                }
            }
            else if (Value is string)
            {
                //Strip HTML tags in this case
                formattedData = Regex.Replace(Value.ToString(), "<(.|\\n)*?>", string.Empty);
            }
            else
            {
                // Types such as long or decimal ignore the format here and are not tag-stripped.
                formattedData = Value.ToString();
            }

            return formattedData;
        }

        /// <summary>
        /// The input must not be null, because Trim is called first. Only the first "{##" and the
        /// first "##}" after it are examined.
        /// </summary>
        public static DataItem Parse(string value)
        {
            value = value.Trim();
            // Handle MAGIC TEXT PICTURE
            Boolean magicTextPicture = false;
            Boolean isInteger;
            String[] magicTextPictureParams = null;
            // These are kept outside the detection block because BeforeText and AfterText are cut
            // from them later.
            int pos1 = 0;
            int len = 0;

            /* Pattern {##hyperlink, title, style, height, width, alt##} */
            if (value.Contains("{##") && value.IndexOf("##}", value.IndexOf("{##", 0) + 3) >= 0)
            {
                // Worked example: "See {##a/b.png,T,S,10px,20px,Alt##} end" has "{##" at index 4,
                // so pos1 is 7. The closing "##}" is at 32, so len is 25.
                pos1 = value.IndexOf("{##", 0) + 3;
                len = value.IndexOf("##}", pos1) - pos1;
                var magicTextPictureParamsRaw = value.Substring(pos1, len);
                magicTextPictureParams = magicTextPictureParamsRaw.ToString().Split(',');
                // The parts are not trimmed. A comma inside the title or the alt text changes the
                // count, and the text is then treated as plain data.
                if (magicTextPictureParams.Count() == 6)
                    magicTextPicture = true;
                else
                    log.Error("The picture definition is incorrect. It should be: {##hyperlink, title, style, height, width, alt##}");
            }

            if (!magicTextPicture)
            {
                // A malformed block stays inside the plain item's text unchanged.
                return new DataItem(value);
            }
            else
            {
                // The picture item's Value is the whole trimmed text, block included.
                DataItemPicture dataItemPicture = new DataItemPicture(value);
                
                // The file name is the part after the last '/', or, if there is none, after the
                // last '\'. For example, "img/logo.png" gives "logo.png". With neither separator,
                // Filename is left unset.
                if (magicTextPictureParams[0].LastIndexOf('/') >= 0)
                {
                    dataItemPicture.Filename = magicTextPictureParams[0].Substring(magicTextPictureParams[0].LastIndexOf('/') + 1);
                }
                else if (magicTextPictureParams[0].LastIndexOf('\\') >= 0)
                {
                    dataItemPicture.Filename = magicTextPictureParams[0].Substring(magicTextPictureParams[0].LastIndexOf('\\') + 1);
                }

                // The word "null" in any letter case leaves Title, Style or Alt unset.
                if (!magicTextPictureParams[1].ToLower().Equals("null"))
                    dataItemPicture.Title = magicTextPictureParams[1];
                if (!magicTextPictureParams[2].ToLower().Equals("null"))
                    dataItemPicture.Style = magicTextPictureParams[2];

                // Height of picture 
                if (!String.IsNullOrEmpty(magicTextPictureParams[3]) && !magicTextPictureParams[3].ToLower().Equals("null"))
                {
                    // The suffix chooses the MeasureConverter conversion: pt, px, in or cm. A bare
                    // number counts as pixels. Text that does not parse leaves HeightEMU at 0. The
                    // cast to long drops any fraction, so "10px" gives the truncated result of
                    // PixelsToEMU(10).
                    var picHeight = magicTextPictureParams[3].ToLower();

                    if (picHeight.EndsWith("pt"))
                    {
                        picHeight = picHeight.Remove(picHeight.Length - 2);
                        double parsedHeight;
                        if (Double.TryParse(picHeight, out parsedHeight))
                            dataItemPicture.HeightEMU = (long)MeasureConverter.PointsToEMU(parsedHeight);
                    }
                    else if (picHeight.EndsWith("px"))
                    {
                        picHeight = picHeight.Remove(picHeight.Length - 2);
                        double parsedHeight;
                        if (Double.TryParse(picHeight, out parsedHeight))
                            dataItemPicture.HeightEMU = (long)MeasureConverter.PixelsToEMU(parsedHeight);
                    }
                    else if (picHeight.EndsWith("in"))
                    {
                        picHeight = picHeight.Remove(picHeight.Length - 2);
                        double parsedHeight;
                        if (Double.TryParse(picHeight, out parsedHeight))
                            dataItemPicture.HeightEMU = (long)MeasureConverter.InchesToEMU(parsedHeight);
                    }
                    else if (picHeight.EndsWith("cm"))
                    {
                        picHeight = picHeight.Remove(picHeight.Length - 2);
                        double parsedHeight;
                        if (Double.TryParse(picHeight, out parsedHeight))
                            dataItemPicture.HeightEMU = (long)MeasureConverter.CentimetersToEMU(parsedHeight);
                    }
                    else
                    {
                        double picHeightValue = 0;
                        isInteger = Double.TryParse(picHeight, out picHeightValue);
                        if (isInteger)
                        {
                            // The second parse cannot fail, because TryParse just succeeded on the
                            // same text.
                            dataItemPicture.HeightEMU = (long)MeasureConverter.PixelsToEMU(Double.Parse(picHeight));
                        }
                    }
                }

                // Width of picture 
                if (!String.IsNullOrEmpty(magicTextPictureParams[4]) && !magicTextPictureParams[4].ToLower().Equals("null"))
                {
                    // Width follows exactly the same suffix rules as height.
                    var picWidth = magicTextPictureParams[4].ToLower();

                    if (picWidth.EndsWith("pt"))
                    {
                        picWidth = picWidth.Remove(picWidth.Length - 2);
                        double parsedWidth;
                        if (Double.TryParse(picWidth, out parsedWidth))
                            dataItemPicture.WidthEMU = (long)MeasureConverter.PointsToEMU(parsedWidth);
                    }
                    else if (picWidth.EndsWith("px"))
                    {
                        picWidth = picWidth.Remove(picWidth.Length - 2);
                        double parsedWidth;
                        if (Double.TryParse(picWidth, out parsedWidth))
                            dataItemPicture.WidthEMU = (long)MeasureConverter.PixelsToEMU(parsedWidth);
                    }
                    else if (picWidth.EndsWith("in"))
                    {
                        picWidth = picWidth.Remove(picWidth.Length - 2);
                        double parsedWidth;
                        if (Double.TryParse(picWidth, out parsedWidth))
                            dataItemPicture.WidthEMU = (long)MeasureConverter.InchesToEMU(parsedWidth);
                    }
                    else if (picWidth.EndsWith("cm"))
                    {
                        picWidth = picWidth.Remove(picWidth.Length - 2);
                        double parsedWidth;
                        if (Double.TryParse(picWidth, out parsedWidth))
                            dataItemPicture.WidthEMU = (long)MeasureConverter.CentimetersToEMU(parsedWidth);
                    }
                    else
                    {
                        double picWidthValue = 0;
                        isInteger = Double.TryParse(picWidth, out picWidthValue);
                        if (isInteger)
                        {
                            dataItemPicture.WidthEMU = (long)MeasureConverter.PixelsToEMU(Double.Parse(picWidth));
                        }
                    }
                }


                if (!magicTextPictureParams[5].ToLower().Equals("null"))
                    dataItemPicture.Alt = magicTextPictureParams[5];
                // pos1 is always at least 3 here, so BeforeText is always set. It is empty when
                // the block starts the text; in the example above it is "See ".
                if (pos1 > 0)
                {
                    dataItemPicture.BeforeText = value.Substring(0,pos1-3);
                }
                // pos1 + len is the index of "##}", which always lies inside the text, so
                // AfterText is always set. It is empty when the block ends the text; in the
                // example above it is " end".
                if ((pos1 + len) < value.Length)
                {
                    dataItemPicture.AfterText = value.Substring(pos1 + len + 3);
                }

                return dataItemPicture;
            }
        }
    }
}

using System;
using JalriNia.Utility;

namespace JalriNia.Domain.Data
{
    /// <summary>
    /// A data item whose text held a picture definition. Value keeps the whole text, and the
    /// properties hold the parsed parts.
    /// </summary>
    public class DataItemPicture : DataItem
    {
        /// <summary>
        /// The shape DataItem.Parse expects: six comma-separated parts between {## and ##}.
        /// </summary>
        public const string Format = "{##hyperlink, title, style, height, width, alt##}";
        
         public String Filename { get; set; }             // path for embedded pictures and for built-in pictures too
         public String Title { get; set; }                // the tile of the picture
         public String Style { get; set; }                // the table style applied to table
         /// <summary>
         /// Stays 0 when no usable height was given.
         /// </summary>
         public long HeightEMU { get; set; }              // the height of picture in EMU
         /// <summary>
         /// Stays 0 when no usable width was given.
         /// </summary>
         public long WidthEMU { get; set; }               // the width of picture in EMU
         public String Alt { get; set; }                  // altertnative text for picture
         public String BeforeText { get; set; }           // text that stays before the picture in the data item
         public String AfterText { get; set; }           // text that stays after the picture in the data item


         public DataItemPicture(string value): base(value)
        {
        }
    }
}

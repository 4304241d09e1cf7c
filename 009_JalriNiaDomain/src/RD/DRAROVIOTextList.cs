/*
 * Holds one text list definition, such as a bullet or sequence style, read from value tags. It
 * records picture bullet addresses in the report's BulletList, and GetRGB turns the stored R, G
 * and B bytes into a hex colour.
 */
using System;

namespace JalriNia.Domain.RD
{
	[Serializable]
	public class DRAROVIOTextList : RDObject
	{
		private const string TOP_TAG  = "Lists";
		
		public string List;
		public string SeqStyle;
		public bool IsPic;
		public string U;
		public int Char;
		public string Font;
		public double Size;
		public byte R;
		public byte G;
		public byte B;

		public DRAROVIOTextList(DRAROVIOTextStyle parent) : base(parent, TOP_TAG)
		{}

		public override void ValueTag(string value)
		{
			if (value == null || value.Length <= 0)
			{
				return;
			}

			switch (_currentTag)
			{
				case "List":
					List = value;
					break;
				case "SeqStyle":
					SeqStyle = value;
					break;
				case "IsPic":
					IsPic = (value.Equals("1") || value.Equals("Y")) ? true : false;
					break;
				case "U":
					// IsPic must be read before U for the address to be recorded. An address is
					// added each time a U value arrives, even when the same address was added
					// before.
					U = value;
					//this covers TemplateData <List><IsPic> values case:156:1 where no valid images are given
					if (IsPic && !U.Equals("") && !U.Contains("NoPicture"))
					{
						//List of pictures used in report
						((DRAROVIOReport)_topObject).BulletList.Add(U);
					}
					break;
				case "Char":
					// Int32.Parse, Double.Parse and Byte.Parse throw on text that is not a number.
					// Byte.Parse also throws for values outside 0 to 255.
					Char = Int32.Parse(value);
					break;
				case "Font":
					Font = value;
					break;
				case "Size":
					Size = Double.Parse(value);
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

		public string GetRGB()
		{
			// Two upper-case hex digits per channel, for example R=255, G=128, B=0 gives "FF8000".
			return R.ToString("X2") + G.ToString("X2") + B.ToString("X2");
		}
	}
}

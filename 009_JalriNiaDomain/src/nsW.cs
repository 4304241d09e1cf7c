/*
 * Builds the XML names used to read and write WordprocessingML. Names in the main word namespace
 * are instance fields filled by the constructor from the namespace URI it is given, so one class
 * serves whichever namespace a document uses. Names in fixed namespaces, unqualified extension
 * attributes and Word 2010 names are static. Constructing an instance also rewrites the static
 * Word 2010 names into the 2010 namespace, so those are qualified only after at least one instance
 * has been built.
 */
using System.Xml.Linq;

namespace JalriNia.Domain {
	public class nsW {

		// Namespaces
		public XNamespace nsw;
		/// <summary>
		/// Fixed namespaces shared by all instances, independent of the URI passed to the
		/// constructor.
		/// </summary>
		public static XNamespace nswx = "http://schemas.microsoft.com/office/word/2003/auxHint";
		public static XNamespace nsv = "urn:schemas-microsoft-com:vml";
		public static XNamespace nso = "urn:schemas-microsoft-com:office:office";

		// Elements & Attributes
		public XName body;
		/// <summary>
		/// VML shape and image names and the office href attribute, which do not depend on the word
		/// namespace.
		/// </summary>
		public static XName shape = nsv + "shape";
		public static XName imagedata = nsv + "imagedata";
		public static XName href = nso + "href";

		/// <summary>
		/// Each of these is null until the constructor runs, which assigns every one of them.
		/// </summary>
		public XName sdt;
		public XName sdtPr;
		public XName tag;
		public XName val;
		public XName sdtContent;
		public XName tbl;
		public XName tblW;
		public XName tblInd;
		public XName tblLayout;
		public XName tblCellMar;
		public XName tblPr;
		public XName tr;
		public XName trPr;
		public XName tblPrEx;
		public XName start;
		public XName end;
		public XName insideH;
		public XName insideV;
		public XName hidden;
		public XName vanish;
		public XName trHeight;
		public XName tc;
		public XName tcStyle;
		public XName rStyle;
		public XName pStyle;
		public XName tcPr;
		public XName tcW;
		public XName w;
		public XName ind;
		public XName left;
		public XName right;
		public XName top;
		public XName bottom;
		public XName tblGrid;
		public XName gridCol;
		public XName p;
		public XName r;
		public XName t;
		public XName noBreakHyphen;
		public XName rPr;
		public XName rFonts;
		public XName ascii;
		public XName cs;
		public XName eastAsia;
		public XName highlight;
		public XName pPr;
		public XName spacing;
		public XName lineRule;
		public XName line;
		public XName before;
		public XName after;
		public XName hmerge;
		public XName vmerge;
		public XName vMerge;
		public XName gridSpan;
		public XName color;
		public XName sz;
		public XName szCs;
		public XName styles;
		public XName style;
		public XName styleId;
		public XName type;
		public XName noWrap;
		public XName vAlign;
		public XName shd;
		public XName tcMar;
		public XName tcBorders;
		public XName tblBorders;
		public XName jc;
		public XName pict;
		public XName textFlow;
		public XName textDirection;
		public XName autoSpaceDE;
		public XName autoSpaceDN;
		public XName name;
		public XName basedOn;
		public XName listPr;
		public XName b;
		public XName bCs;
		public XName i;
		public XName iCs;
		public XName ilvl;
		public XName ilfo;

		public XName h_ansi;
		public XName hAnsi;
		public XName h_rule;
		public XName hRule;
		public XName line_rule;
		/// <summary>
		/// XNamespace.Xml is the reserved xml namespace, so this names the xml:space attribute that
		/// controls whitespace handling; it is the same for every instance.
		/// </summary>
		public XName xmlSpace = XNamespace.Xml + "space";

		// Extended Attributes
		public static XName xstyle = "style";
		public static XName src = "src";
		public static XName alt = "alt";
		public static XName listType = "listType";
		public static XName seqType = "seqType";
		public static XName drarovioData = "drarovioData";
		public static XName drarovioCol = "drarovioCol";
		public static XName drarovioRow = "drarovioRow";
		// A real (typical) grid row is one that carries its drarovioRow number.
		public static XName IsTypicalRow = drarovioRow;
		public static XName drarovioRecNum = "drarovioRecNum";
		public static XName drarovioRecField = "drarovioRecField";
		public static XName drarovioRecData = "drarovioRecData";
		public static XName drarovioBreakable = "drarovioBreakable";
		public static XName drarovioGrpChLvl = "drarovioGrpChLvl";

		// Word 2010
		public static XName WordML = "WordML";
		/// <summary>
		/// Declared after the names below but not used by their initializers, so field order does
		/// not affect them.
		/// </summary>
		public static XNamespace nsw14 = "http://schemas.microsoft.com/office/word/2010/wordml";
		/// <summary>
		/// These start as unqualified names; each constructor call overwrites them with the same
		/// names qualified by nsw14, so code reading them before any nsW exists gets the
		/// unqualified form.
		/// </summary>
		public static XName ligatures = "ligatures";
		public static XName numForm = "numForm";
		public static XName numSpacing = "numSpacing";
		public static XName val14 = "val";
		public static XName stylisticSets = "stylisticSets";
		public static XName styleSet = "styleSet";
		public static XName id14 = "id";

		/// <summary>
		/// NSW is converted implicitly to an XNamespace, and the same URI always yields the same
		/// XNamespace object, so names from two instances built with one URI compare equal.
		/// </summary>
		public nsW(string NSW) {

			nsw = NSW;
			body = nsw + "body";
			sdt = nsw + "sdt";
			sdtPr = nsw + "sdtPr";
			tag = nsw + "tag";
			val = nsw + "val";
			sdtContent = nsw + "sdtContent";
			tbl = nsw + "tbl";
			tblW = nsw + "tblW";
			tblInd = nsw + "tblInd";
			tblLayout = nsw + "tblLayout";
			tblCellMar = nsw + "tblCellMar";
			tblPr = nsw + "tblPr";
			tr = nsw + "tr";
			trPr = nsw + "trPr";
			hidden = nsw + "hidden";
			vanish = nsw + "vanish";
			trHeight = nsw + "trHeight";
			tc = nsw + "tc";
			tcStyle = nsw + "tcStyle";
			rStyle = nsw + "rStyle";
			pStyle = nsw + "pStyle";
			tcPr = nsw + "tcPr";
			tcW = nsw + "tcW";
			w = nsw + "w";
			ind = nsw + "ind";
			left = nsw + "left";
			right = nsw + "right";
			top = nsw + "top";
			bottom = nsw + "bottom";
			tblGrid = nsw + "tblGrid";
			gridCol = nsw + "gridCol";
			p = nsw + "p";
			r = nsw + "r";
			t = nsw + "t";
			noBreakHyphen = nsw + "noBreakHyphen";
			rPr = nsw + "rPr";
			rFonts = nsw + "rFonts";
			ascii = nsw + "ascii";
			cs = nsw + "cs";
			eastAsia = nsw + "eastAsia";
			highlight = nsw + "highlight";
			pPr = nsw + "pPr";
			spacing = nsw + "spacing";
			lineRule = nsw + "lineRule";
			line = nsw + "line";
			before = nsw + "before";
			after = nsw + "after";
			hmerge = nsw + "hmerge";
			vmerge = nsw + "vmerge";
			// vmerge and vMerge are separate names; XName comparison is case-sensitive, so each
			// matches only its own spelling.
			vMerge = nsw + "vMerge";
			gridSpan = nsw + "gridSpan";
			color = nsw + "color";
			sz = nsw + "sz";
			szCs = nsw + "szCs";
			styles = nsw + "styles";
			style = nsw + "style";
			styleId = nsw + "styleId";
			type = nsw + "type";
			noWrap = nsw + "noWrap";
			vAlign = nsw + "vAlign";
			shd = nsw + "shd";
			tcMar = nsw + "tcMar";
			tcBorders = nsw + "tcBorders";
			tblBorders = nsw + "tblBorders";
			jc = nsw + "jc";
			pict = nsw + "pict";
			textFlow = nsw + "textFlow";
			textDirection = nsw + "textDirection";
			autoSpaceDE = nsw + "autoSpaceDE";
			autoSpaceDN = nsw + "autoSpaceDN";
			name = nsw + "name";
			basedOn = nsw + "basedOn";
			listPr = nsw + "listPr";
			ilvl = nsw + "ilvl";
			ilfo = nsw + "ilfo";
			b = nsw + "b";
			bCs = nsw + "bCs";
			i = nsw + "i";
			iCs = nsw + "iCs";

			// Hyphenated and camel-case forms are kept as separate names, since an XName matches
			// only its exact local name.
			h_ansi = nsw + "h-ansi";
			hAnsi = nsw + "hAnsi";
			h_rule = nsw + "h-rule";
			hRule = nsw + "hRule";
			line_rule = nsw + "line-rule";

			// These assignments change static fields shared by all instances; because nsw14 is
			// constant, every call writes equal values.
			ligatures = nsw14 + "ligatures";
			numForm = nsw14 + "numForm";
			numSpacing = nsw14 + "numSpacing";
			val14 = nsw14 + "val";
			stylisticSets = nsw14 + "stylisticSets";
			styleSet = nsw14 + "styleSet";
			id14 = nsw14 + "id";

			// Assigned last, but each depends only on nsw, so the order of the assignments here
			// does not matter.
			tblPrEx = nsw + "tblPrEx";
			start = nsw + "start";
			end = nsw + "end";
			insideH = nsw + "insideH";
			insideV = nsw + "insideV";
		}
	}

}

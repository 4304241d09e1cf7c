/*
 * Provides one shared WordML instance and an enum of paragraph property names.
 */
using System.Collections.Generic;

namespace JalriNia.Domain {
	public class WordML {
		Dictionary<string, int> pPrMap = new Dictionary<string,int>();

		// Private constructor
		private WordML() {}

		// Public readonly singleton instance
		public static WordML Instance {
			get {
				return _instance;
			}
		}

		/// <summary>
		/// Created by the static initializer, and the private constructor stops any other instance
		/// from being made.
		/// </summary>
		private static readonly WordML _instance = new WordML();

		/// <summary>
		/// Members take the values 0 upward in the order listed, so pStyle is 0 and keepNext is 1;
		/// reordering changes their numbers.
		/// </summary>
		public enum pPrList {
			// Paragraph Properties List
			pStyle, keepNext, keepLines, pageBreakBefore, framePr, widowControl, numPr,
			suppressLineNumbers, pBdr, shd, tabs, suppressAutoHyphens, kinsoku, wordWrap,
			overflowPunct, topLinePunct, autoSpaceDE, autoSpaceDN, bidi, adjustRightInd, snapToGrid,
			spacing, ind, contextualSpacing, mirrorIndents, suppressOverlap, jc, textDirection, textAlignment,
			textboxTightWrap, outlineLvl, divId, cnfStyle, rPr, sectPr, pPrChange
		}

	}
}

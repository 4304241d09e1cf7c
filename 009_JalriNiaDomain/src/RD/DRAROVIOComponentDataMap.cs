/*
 * Collects the Val and Pref text for each data map role (Sr, Pa, Sa, Gp, H, L, C) and copies the
 * pair into the parent component when that role's end tag arrives. The pair is reset at every role
 * start, and the map stays the receiver of tags until the DataMap tag closes, when control returns
 * to the component.
 */
using System;
using System.Collections.Generic;

namespace JalriNia.Domain.RD
{
	[Serializable]
	public class DRAROVIOComponentDataMap : RDObject
	{
		private const string TOP_TAG = "DataMap";

		private string _col;
		private string _pref;

		public DRAROVIOComponentDataMap(DRAROVIOComponent parent) : base (parent, TOP_TAG)
		{
		}

		public override RDObject StartTag(string tag, bool isEmptyTag, Dictionary<string, string> attributes)
		{
			RDObject rc = this;

			switch (tag)
			{
				case "Sr":
				case "Pa":
				case "Sa":
				case "Gp":
				case "H":
				case "L":
				case "C":
					// Resetting both fields at the start of a role means a role with no Val or
					// Pref stores an empty string, never a value left over from the previous role.
					_col = "";
					_pref = "";
					break;
			}
			
			_currentTag = tag;
			return rc;
		}

		public override void ValueTag(string value)
		{
			// Empty text is ignored, so a blank Val or Pref leaves the empty string set at the
			// role start.
			if (value == null || value.Length <= 0)
			{
				return;
			}

			switch (_currentTag)
			{
				case "Val":
					_col = value;
					break;
				case "Pref":
					_pref = value;
					break;
			}
		}
		public override RDObject EndTag(string tag)
		{			
			if (tag.Equals(_topTag))
			{
				if (_parent != null)
				{
					return _parent;
				}
				return this;
			}

			// The constructor only accepts a DRAROVIOComponent parent, so this cast holds.
			DRAROVIOComponent parent = (DRAROVIOComponent)_parent;

			// Sr, Gp, H, L and C overwrite the component's field. Pa and Sa append, so two Pa
			// blocks give two entries in DMPaVal and DMPaPref, kept in the order they were read.
			switch (tag)
			{
				case "Sr":
					parent.DMSrVal = _col;
					parent.DMSrPref = _pref;
					break;
				case "Pa":
					parent.DMPaVal.Add(_col);
					parent.DMPaPref.Add(_pref);
					break;
				case "Sa":
					parent.DMSaVal.Add(_col);
					parent.DMSaPref.Add(_pref);
					break;
				case "Gp":
					parent.DMGpVal = _col;
					parent.DMGpPref = _pref;
					break;
				case "H":
					parent.DMHVal = _col;
					parent.DMHPref = _pref;
					break;
				case "L":
					parent.DMLVal = _col;
					parent.DMLPref = _pref;
					break;
				case "C":
					parent.DMCVal = _col;
					parent.DMCPref = _pref;
					break;
			}
			// Inner end tags such as Val keep this map as the receiver until DataMap itself
			// closes.
			return this;
		}
	}
}

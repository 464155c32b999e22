/*
 * Holds the decoded text layer as a tree in which each page owns zones and each zone owns its
 * text, a rotation byte and one box per character. Each array is sized up front and filled by
 * index, so a slot stays null when its item is skipped, and the charleader flag starts false until
 * set.
 */
using System;

namespace ParserFR12
{
	internal class Pages
	{
		public Zones[] zns;
		public Pages(int nZones)
		{
			zns = new Zones[nZones];
			return;
		}
	}
	internal class Zones
	{
		public Chars[] crs;
		public string str;
		public byte rotate;
		public Zones(int nChars, string s, byte r)
		{
			crs = new Chars[nChars];
			str = s;
			rotate = r;
			return;
		}
	}
	internal class Chars
	{
		public char chr;
		public int x1, x2, y1, y2;
		private bool uncertain, charleader;
		public Chars(int _x1, int _y1, int _x2, int _y2, char _chr, bool _unc)
		{
			chr = _chr;
			x1 = _x1;
			x2 = _x2;
			y1 = _y1;
			y2 = _y2;
			uncertain = _unc;
			charleader = false;
			return;
		}
		public bool IsEmpty()
		{
			return Char.IsWhiteSpace(chr);
		}
		public bool IsUncertain()
		{
			return uncertain;
		}
		public bool IsCharleader()
		{
			return charleader;
		}
		public void SetCharleader()
		{
			charleader = true;
			return;
		}
	}
}

/*
 * Reads a page count and per-page offsets from the text header, then page heights from the layout
 * files. It finds record sizes from the first page that parses, decodes every zone's text and
 * character boxes from the data file, expands tabs, and writes XML annotation files. The static
 * _bytes buffer and _pos cursor are shared by every reader. FindOffset must succeed before
 * decoding, because off1, off2 and off3 give the record sizes used for each zone.
 */
using System;
using System.IO;

namespace ParserFR12
{
	internal class Program
	{
		//параметры ".bookmarks":
		public static bool _print_uncertain, _print_charleader;
		public static string _path_hdr, _path_dat, _lay_hdr, _lay_dat;
		/// <summary>
		/// _pos is the shared cursor that the parameterless readers use, and FindNewZone moves it.
		/// _range is the number of pages per output file.
		/// </summary>
		public static int _pos, _range;
		public static  byte[] _bytes;

		private static void Main(string[] args)
		{
			_path_hdr = "textStorage.hdr";
			_path_dat = "textStorage.dat";
			_lay_hdr = "layout.hdr";
			_lay_dat = "layout.dat";
			_range = 100000;//если кол-во страниц больше, то разбиваем на файлы, чтобы папку с книгой не перегружать..
			_print_uncertain = true;//выделение красным цветом "нечётких" символов
			_print_charleader = true;//выделение зелёным цветом таких символов как это: ".................................."

			for (int i = 0; i < args.Length; i++)
			{
				// Arguments are checked in order as a number, a flag and then a directory.
				// Anything else is ignored, and a later directory replaces an earlier one.
				var arg = args[i].Replace('/', Path.DirectorySeparatorChar).Trim().TrimEnd(Path.DirectorySeparatorChar);
				if (Int32.TryParse(arg, out int n))
				{
					// A zero or negative number is still consumed but leaves the default page
					// range.
					if (n > 0)
						_range = n;
					continue;
				}
				if (arg.TrimStart('-','/') == "nouncert")
				{
					_print_uncertain = false;
					continue;
				}
				if (arg.TrimStart('-', '/') == "nocharleader")
				{
					_print_charleader = false;
					continue;
				}
				if (arg.TrimStart('-', '/') == "onlychar")
				{
					_print_uncertain = false;
					_print_charleader = false;
					continue;
				}
				if (Directory.Exists(arg))
				{
					_path_hdr = arg + Path.DirectorySeparatorChar + "textStorage.hdr";
					_path_dat = arg + Path.DirectorySeparatorChar + "textStorage.dat";
					_lay_hdr = arg + Path.DirectorySeparatorChar + "layout.hdr";
					_lay_dat = arg + Path.DirectorySeparatorChar + "layout.dat";
					continue;
				}
			}
			//читаем необходимые файлы:
			if (!File.Exists(_path_hdr))
			{
				Console.WriteLine("не нашёл textStorage.hdr");
				return;
			}
			if (!File.Exists(_path_dat))
			{
				Console.WriteLine("не нашёл textStorage.dat");
				return;
			}
			if (!File.Exists(_lay_hdr))
			{
				Console.WriteLine("не нашёл layout.hdr");
				return;
			}
			if (!File.Exists(_lay_dat))
			{
				Console.WriteLine("не нашёл layout.dat");
				return;
			}
			var bytesHDR = File.ReadAllBytes(_path_hdr);
			// The page count is a little-endian 32-bit value at byte 11 of the text header.
			_pos = 11;
			int pages = int4b(ref bytesHDR, _pos);
			if (pages < 1)
			{
				Console.WriteLine("0 страниц???");
				return;
			}
			//в textStorage.hdr указатели на начало записей страниц
			int[] start_offset = new int[pages];
			start_offset[0] = 0;
			// Page 0 starts at offset 0, and each later start comes from a 40-byte header entry.
			// For example, with 3 pages the starts are read at 72 and 112.
			if (pages > 1)
			{
				_pos = 72;
				for (int i = 1; i < pages; i++)
				{
					start_offset[i] = int4b(ref bytesHDR, _pos);
					_pos += 40;
				}
			}//дальше это понадобится..
			var bytesLDH = File.ReadAllBytes(_lay_hdr);
			var bytesLAY = File.ReadAllBytes(_lay_dat);
			var pageSize = new int[pages, 2];
			int ldhO = 72, layO = 0, page;
			// Each layout record has its height at +70, which later flips the Y axis. The next
			// record's offset is read from 40-byte entries in the layout header starting at 72.
			for (page = 0; page < pages; page++)
			{
				pageSize[page, 0] = int4b(ref bytesLAY, layO + 66);
				pageSize[page, 1] = int4b(ref bytesLAY, layO + 70);
				if (page < pages - 1)
					layO = int4b(ref bytesLDH, ldhO);
				ldhO += 40;
			}
			_bytes = File.ReadAllBytes(_path_dat);
			int off1=0, off2=0, off3=0;
			// Pages are tried in order until one yields record sizes. A page without zones returns
			// false at once.
			for (page = 0; page < pages; page++)
			{
				if (FindOffset(ref off1, ref off2, ref off3, start_offset[page]))
					break;
			}//теперь знаем смещения в текстовых зонах
			if (off1 == 0)
			{
				Console.WriteLine("похоже, что нет текстовых зон..");
				return;
			}

			//определили смещения внутри текстовой зоны до указания количества символов,
			//до и внутри конкретной записи о символе; также реально удостовериться, что все символы содержаться в textStorage.dat
			Pages[] pgs = new Pages[pages];
			for (page = 0; page < pages; page++)
			{
				// The zone count sits 31 bytes into the page record. A zero leaves pgs[page] null,
				// and output skips it.
				_pos = 31 + start_offset[page];
				int tZonesCount = int4b();
				if (tZonesCount == 0)
					continue;//тут пустые страницы есть
				// These four bounds, read relative to the count, form the 16-byte signature that
				// FindNewZone looks for before each zone.
				int pages_width = int4b(_pos + 16), pages_height = int4b(_pos + 20);
				int pages_x = int4b(_pos + 24), pages_y = int4b(_pos + 28);
				pgs[page] = new Pages(tZonesCount);
				for (int tzpos = 0; tzpos < tZonesCount; tzpos++)
				{
					// The search starts just after the current _pos, so zones are found in file
					// order.
					FindNewZone(pages_width, pages_height, pages_x, pages_y);
					if (_pos == -1)
					{
						Console.WriteLine("ошибка в поиске адреса текстовой зоны.. возможно, были ручные правки в проекте ФР");
						return;
					}
					byte rotate = (byte)int1b(_pos - 7);
					// The text length is one byte, and 255 means the real length follows in 4
					// bytes. For example, FF 2C 01 00 00 gives 300, and the two increments leave
					// _pos on the first UTF-16 unit. A zero length leaves the zone slot null.
					_pos += 55;
					int n = int1b();
					if (n == 255)
					{
						n = int4b(_pos + 1);
						_pos += 4;
					}
					else if (n == 0)
						continue;
					_pos++;
					string[] parag = new string[n];
					for (int p = 0; p < n; p++)
					{
						parag[p] = ((char)int2b()).ToString();
						_pos += 2;
					}
					string str = String.Concat(parag);
					//теперь до кол-ва символов
					int n2 = int4b();
					_pos += 4;
					for (int p = 0; p < n2; p++)
					{
						_pos += off1;
						if (int1b(_pos - 1) == 255)
							_pos += 4;
					}
					_pos++;
					n2 = int4b();
					_pos += 4;
					for (int p = 0; p < n2; p++)
					{
						int len = int1b();
						_pos += 1 + len * 2;
					}
					n2 = int4b();
					// Every character record is matched by index to a text character, so a count
					// mismatch stops the whole run before any file is written.
					if (n2 != n)
					{
						Console.WriteLine("кол-во символов в текстовой зоне не совпадает..");
						return;
					}
					_pos += 4;
					pgs[page].zns[tzpos] = new Zones(n, str, rotate);
					// off2 leads to the first record's character code, and the code sits 8 bytes
					// into the record, after x1, y1, x2 and y2 of 2 bytes each.
					_pos += off2 - 8;
					for (int ch = 0; ch < n; ch++)
					{
						// For the first record this flag byte lies one byte past the count field.
						// Each later record moves it by off3, and the value 64 marks the character
						// as uncertain.
						bool unc = int1b(_pos - off2 + 9) == 64;
						pgs[page].zns[tzpos].crs[ch] = new Chars(int2b(), int2b(_pos + 2), int2b(_pos + 4), int2b(_pos + 6), (char)int2b(_pos + 8), unc);
						_pos += off3;
					}
				}
			}
			// Only _range 1 starts with the numbered name. For example, 250 pages with _range 100
			// give 3 files.
			var fileName = _range == 1 ? "result00001.bookmarks" : "result.bookmarks";
			int numFiles = (int)Math.Ceiling((double)pgs.GetLength(0) / _range);
			int lastPage = 0;
			// Tabs are expanded before writing so that zone comments and charleader flags are
			// ready for HasCharleader.
			ReplaceTabs(pages, ref pgs);
			for (int file = 0; file < numFiles; file++)
			{
				StreamWriter writer = new StreamWriter(fileName, false);
				writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
				writer.Write("<content>\n");
				for (; lastPage < pages; lastPage++)
				{
					if (pgs[lastPage] != null)
					{
						writer.Write("<page-settings number=\"" + (lastPage + 1).ToString() + "\" >\n");
						for (int i = 0; i < pgs[lastPage].zns.GetLength(0); i++)
						{
							if (pgs[lastPage].zns[i] != null)
							{
								// The rotation byte is appended in decimal to the border colour.
								// Quotes, ampersands and less-than signs are swapped for
								// look-alike characters so the comment attribute stays valid XML
								// without escaping.
								writer.Write("<annotation border=\"1\" border-color=\"#00ff0" + pgs[lastPage].zns[i].rotate + "\" border-hide-inactive=\"0\" fill=\"1\" fill-color=\"#0000ff\" fill-transparency=\"50%\" fill-hide-inactive=\"0\" always-show-comment=\"0\" comment=\"" + pgs[lastPage].zns[i].str.Replace('\n', ' ').Replace('\"', '\u2033').Replace('&', '\uFF06').Replace('<', '\u226A') + "\" >\n");
								for (int j = 0; j < pgs[lastPage].zns[i].crs.GetLength(0); j++)
								{
									if (pgs[lastPage].zns[i].crs[j] != null && !pgs[lastPage].zns[i].crs[j].IsEmpty())
									{
										int x1 = pgs[lastPage].zns[i].crs[j].x1, x2 = pgs[lastPage].zns[i].crs[j].x2;
										// Y is flipped against the page height. For example, with
										// height 3000, y1 100 and y2 140, top is written as 2860
										// and bottom as 2900.
										int y1 = pageSize[lastPage, 1] - pgs[lastPage].zns[i].crs[j].y1, y2 = pageSize[lastPage, 1] - pgs[lastPage].zns[i].crs[j].y2;
										writer.Write("<rect left=\"" + x1 + "\" top=\"" + y2 + "\" right=\"" + x2 + "\" bottom=\"" + y1 + "\" />\n");
									}
								}
								writer.Write("</annotation>\n");
							}
						}
						// This extra annotation is written only when the page has at least one
						// uncertain character.
						if (_print_uncertain && HasUncertain(ref pgs[lastPage].zns))
						{
							writer.Write("<annotation border=\"0\" border-color=\"#00ff00\" border-hide-inactive=\"0\" fill=\"1\" fill-color=\"#ff0000\" fill-transparency=\"70%\" fill-hide-inactive=\"0\" always-show-comment=\"0\" comment=\"\" >\n");
							for (int i = 0; i < pgs[lastPage].zns.GetLength(0); i++)
							{
								if (pgs[lastPage].zns[i] != null)
									for (int j = 0; j < pgs[lastPage].zns[i].crs.GetLength(0); j++)
									{
										if (pgs[lastPage].zns[i].crs[j] != null && !pgs[lastPage].zns[i].crs[j].IsEmpty() && pgs[lastPage].zns[i].crs[j].IsUncertain())
										{
											int x1 = pgs[lastPage].zns[i].crs[j].x1, x2 = pgs[lastPage].zns[i].crs[j].x2;
											int y1 = pageSize[lastPage, 1] - pgs[lastPage].zns[i].crs[j].y1, y2 = pageSize[lastPage, 1] - pgs[lastPage].zns[i].crs[j].y2;
											writer.Write("<rect left=\"" + x1 + "\" top=\"" + y2 + "\" right=\"" + x2 + "\" bottom=\"" + y1 + "\" />\n");
										}
									}
							}
							writer.Write("</annotation>\n");
						}
						if (_print_charleader && HasCharleader(ref pgs[lastPage].zns))
						{
							writer.Write("<annotation border=\"0\" border-color=\"#0000ff\" border-hide-inactive=\"0\" fill=\"1\" fill-color=\"#00ff00\" fill-transparency=\"50%\" fill-hide-inactive=\"0\" always-show-comment=\"0\" comment=\"\" >\n");
							for (int i = 0; i < pgs[lastPage].zns.GetLength(0); i++)
								if (pgs[lastPage].zns[i] != null)
									for (int j = 0; j < pgs[lastPage].zns[i].crs.GetLength(0); j++)
									{
										if (pgs[lastPage].zns[i].crs[j] != null && !pgs[lastPage].zns[i].crs[j].IsEmpty() && pgs[lastPage].zns[i].crs[j].IsCharleader())
										{
											int x1 = pgs[lastPage].zns[i].crs[j].x1, x2 = pgs[lastPage].zns[i].crs[j].x2;
											int y1 = pageSize[lastPage, 1] - pgs[lastPage].zns[i].crs[j].y1, y2 = pageSize[lastPage, 1] - pgs[lastPage].zns[i].crs[j].y2;
											writer.Write("<rect left=\"" + x1 + "\" top=\"" + y2 + "\" right=\"" + x2 + "\" bottom=\"" + y1 + "\" />\n");
										}
									}
							writer.Write("</annotation>\n");
						}
						writer.Write("</page-settings>\n");
					}
					// The break skips the loop increment, so lastPage is advanced by hand. With
					// _range 100, file 0 ends after index 99, the next file starts at 100 and is
					// named result1.bookmarks. With _range 1 the names run result00002 and onward.
					if ((lastPage + 1) == _range * (file + 1))
					{
						lastPage++;
						if (_range == 1)
							fileName = "result" + (lastPage + 1).ToString().PadLeft(5, '0') + ".bookmarks";
						else
							fileName = "result" + (file + 1) + ".bookmarks";
						break;
					}
				}
				writer.Write("</content>\n");
				writer.Close();
			}
		}
		/// <summary>
		/// A zone character whose text slot is a tab, and whose record is not whitespace, is
		/// replaced by that record's character with a space on each side, and the record is
		/// flagged. For example, "A\tB" with '.' becomes "A . B". Text indexes must line up with
		/// record indexes.
		/// </summary>
		public static void ReplaceTabs(int nPages, ref Pages[] pgs)
		{
			for (int p = 0; p < nPages; p++)
			{
				if (pgs[p] != null)
				{
					for (int z = 0; z < pgs[p].zns.GetLength(0); z++)
					{
						if (pgs[p].zns[z] != null)
						{
							// The walk runs backwards so that growing the string at c leaves every
							// smaller index where it was.
							for (int c = pgs[p].zns[z].crs.GetLength(0) - 1; c > -1; c--)
							{
								if (pgs[p].zns[z].crs[c] != null && !pgs[p].zns[z].crs[c].IsEmpty())
								{
									if (pgs[p].zns[z].str[c] == '\t')
									{
										string add = " " + pgs[p].zns[z].crs[c].chr + " ";
										pgs[p].zns[z].crs[c].SetCharleader();
										
										string s = pgs[p].zns[z].str;
										string str;
										if (c > 0)
											str = s.Substring(0, c);
										else
											str = "";
										str += add;
										if (c < s.Length - 1)
											str += s.Substring(c + 1, s.Length - c - 1);
										pgs[p].zns[z].str = str;
									}
								}
							}
						}
					}
				}
			}
			return;
		}
		/// <summary>
		/// The caller uses this check to avoid writing an annotation with no rectangles. Output
		/// filters out whitespace, but this check does not.
		/// </summary>
		public static bool HasUncertain(ref Zones[] zns)
		{
			for (int i = 0; i < zns.GetLength(0); i++)
				if (zns[i] != null)
					for (int j = 0; j < zns[i].crs.GetLength(0); j++)
						if (zns[i].crs[j] != null && zns[i].crs[j].IsUncertain())
							return true;
			return false;
		}
		public static bool HasCharleader(ref Zones[] zns)
		{
			for (int i = 0; i < zns.GetLength(0); i++)
				if (zns[i] != null)
					for (int j = 0; j < zns[i].crs.GetLength(0); j++)
						if (zns[i].crs[j] != null && zns[i].crs[j].IsCharleader())
								return true;
			return false;
		}
		/// <summary>
		/// Works from one page record to learn three sizes: the table entry length off1, the
		/// distance off2 from the record count to the first character code, and the stride off3
		/// between records. It finds these by searching for the first zone's first two characters
		/// with coordinates inside the zone bounds.
		/// </summary>
		public static bool FindOffset(ref int off1, ref int off2, ref int off3, int pos)
		{
			if (int4b(pos + 31) == 0)
				return false;
			//все символы должны хотя бы при своих параметрах находиться внутри страницы..
			pos += 102;
			int n = int1b(pos);
			if (n == 255)
			{
				n = int4b(pos + 1);
				pos += 4;
			}
			char chr1 = (char)int2b(pos + 1);
			char chr2 = (char)int2b(pos + 3);
			pos += 1 + 2 * n;
			int n2 = int4b(pos);
			pos += 4;
			int pages_x, pages_y, pages_width, pages_height;
			// Two layouts are probed. Zero at +20 means 25-byte entries with bounds at the start,
			// and zero at +41 means 46-byte entries with bounds shifted by 5.
			if (int4b(pos + 20) == 0)
			{
				off1 = 25;
				pages_x = int4b(pos);
				pages_y = int4b(pos + 4);
				pages_width = int4b(pos + 8);
				pages_height = int4b(pos + 12);
			}
			else if (int4b(pos + 41) == 0)
			{
				off1 = 46;
				pages_x = int4b(pos + 5);
				pages_y = int4b(pos + 9);
				pages_width = int4b(pos + 13);
				pages_height = int4b(pos + 17);
			}
			else
				return false;//неизвестный формат..
			for (int i = 0; i < n2; i++)
			{
				pos += off1;
				if (int1b(pos - 1) == 255)
					pos += 4;
			}
			pos++;
			int n4 = int4b(pos);
			pos += 4;
			// n is reused here to hold each string's length.
			for (int i = 0; i < n4; i++, pos += 1 + n * 2)
				n = int1b(pos);
			n2 = int4b(pos);
			pos += 4;
			//найдём первый символ вне комментариев, начиная с последнего найденного..
			int tmp = pos;
			do
			{
				// The byte search matches only the low byte, so each hit is confirmed by its full
				// 16-bit code and by coordinates inside the bounds.
				tmp = Array.IndexOf<byte>(_bytes, (byte)chr1, tmp + 1);
				if (chr1 == (char)int2b(tmp) && pages_x <= int2b(tmp - 8) && pages_y <= int2b(tmp - 6) && pages_width >= int2b(tmp - 4) && pages_height >= int2b(tmp - 2))
				{
					off2 = tmp - pos;
					do
					{
						// The second search starts off2-1 bytes past the first hit. A newline with
						// all-zero coordinates also counts as a match.
						tmp = Array.IndexOf<byte>(_bytes, (byte)chr2, tmp + off2 - 1);//ищём именно после 1-го чтобы большая скорость
						//проверить на charleader:
						if ((chr2 == '\n' && int2b(tmp - 8) == 0 && int2b(tmp - 6) == 0 && int2b(tmp - 4) == 0 && int2b(tmp - 2) == 0) || (chr2 == (char)int2b(tmp) && pages_x <= int2b(tmp - 8) && pages_y <= int2b(tmp - 6) && pages_width >= int2b(tmp - 4) && pages_height >= int2b(tmp - 2)))
						{
							off3 = tmp - pos - off2;
							break;
						}
					} while (tmp > -1);
					break;
				}//конец "if" первого символа в проекте ФР
			} while (tmp > -1);
			return (off1 > 0 && off2 > 0);
		}
		/// <summary>
		/// Scans forward for the low byte of the width, then confirms all four 32-bit bounds. It
		/// leaves _pos on the signature, or at -1 when none is found.
		/// </summary>
		public static void FindNewZone(int pages_width, int pages_height, int pages_x, int pages_y)
		{
			do
			{
				_pos = Array.IndexOf<byte>(_bytes, (byte)pages_width, _pos + 1);
				if (_pos == -1 || (pages_width == int4b() && pages_height == int4b(_pos + 4) && pages_x == int4b(_pos + 8) && pages_y == int4b(_pos + 12)))
					return;
			} while (_pos > -1);
		}



		//работа с байтами
		public static int int1b(ref byte[] b, int n)
		{
			// All readers are little-endian, so 2C 01 00 00 gives 300. A 4-byte value with its top
			// byte at 0x80 or above comes out negative.
			return b[n];
		}
		public static int int1b(int n)
		{
			return _bytes[n];
		}
		public static int int1b()
		{
			return _bytes[_pos];
		}
		public static int int2b(ref byte[] b, int n)
		{
			return b[n] | (b[n + 1] << 8);
		}
		public static int int2b(int n)
		{
			return _bytes[n] | (_bytes[n + 1] << 8);
		}
		public static int int2b()
		{
			return _bytes[_pos] | (_bytes[_pos + 1] << 8);
		}
		public static int int3b(ref byte[] b, int n)
		{
			return b[n] | (b[n + 1] << 8) | (b[n + 2] << 0x10);
		}
		public static int int3b(int n)
		{
			return _bytes[n] | (_bytes[n + 1] << 8) | (_bytes[n + 2] << 0x10);
		}
		public static int int3b()
		{
			return _bytes[_pos] | (_bytes[_pos + 1] << 8) | (_bytes[_pos + 2] << 0x10);
		}
		public static int int4b(ref byte[] b, int n)
		{
			return b[n] | (b[n + 1] << 8) | (b[n + 2] << 0x10) | (b[n + 3] << 0x18);
		}
		public static int int4b(int n)
		{
			return _bytes[n] | (_bytes[n + 1] << 8) | (_bytes[n + 2] << 0x10) | (_bytes[n + 3] << 0x18);
		}
		/// <summary>
		/// The cursor forms read at _pos without moving it, so callers add the width themselves.
		/// </summary>
		public static int int4b()
		{
			return _bytes[_pos] | (_bytes[_pos + 1] << 8) | (_bytes[_pos + 2] << 0x10) | (_bytes[_pos + 3] << 0x18);
		}
	}
}

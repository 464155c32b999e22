using System;
using System.IO;
using System.Text;

namespace ParserFR12.Tests
{
	//текстовая зона проекта для тестов
	internal class Zone
	{
		public string text;
		public byte rotate;
		public int uncertain = -1;//номер "нечёткого" символа
		public int count = -1;//кол-во символов в записи, если не равно длине текста
	}
	//пишет маленький проект FineReader 12 так, как его читает парсер (../shared/fr12-layout.md)
	internal static class Fr12Project
	{
		/// <summary>
		/// Page 0 is 1000 high and page 1 is 1100.
		/// </summary>
		public static int Height(int page)
		{
			return 1000 + 100 * page;
		}
		public static int[] Rect(int c)
		{
			return new[] { 520 + 6 * c, 530, 524 + 6 * c, 560 };//x1, y1, x2, y2 символа номер c
		}
		//rec: 25 или 46 байт в записи о прямоугольнике зоны
		public static void Write(string dir, int rec, params Zone[][] pages)
		{
			Directory.CreateDirectory(dir);
			// Page count at byte 11; start of page p > 0 at 72 + 40*(p-1).
			var hdr = new byte[72 + 40 * pages.Length];
			var ldh = new byte[72 + 40 * pages.Length];
			var lay = new BinaryWriter(File.Create(Path.Combine(dir, "layout.dat")));
			var dat = new BinaryWriter(File.Create(Path.Combine(dir, "textStorage.dat")));
			BitConverter.GetBytes(pages.Length).CopyTo(hdr, 11);
			for (int p = 0; p < pages.Length; p++)
			{
				if (p > 0)
					BitConverter.GetBytes((int)dat.BaseStream.Position).CopyTo(hdr, 72 + 40 * (p - 1));
				// Each layout record is 80 bytes with the height at +70, so entry p points at page
				// p+1.
				BitConverter.GetBytes(80 * (p + 1)).CopyTo(ldh, 72 + 40 * p);
				lay.Write(new byte[70]);
				lay.Write(Height(p));
				lay.Write(new byte[6]);
				WritePage(dat, p, rec, pages[p]);
			}
			lay.Close();
			dat.Close();
			File.WriteAllBytes(Path.Combine(dir, "textStorage.hdr"), hdr);
			File.WriteAllBytes(Path.Combine(dir, "layout.hdr"), ldh);
		}
		static void WritePage(BinaryWriter w, int p, int rec, Zone[] zones)
		{
			w.Write(new byte[31]);
			w.Write(zones.Length);
			w.Write(new byte[5]);
			foreach (var z in zones)
			{
				w.Write(z.rotate);//за 7 байт до ключа зоны
				w.Write(new byte[6]);
				// The low byte differs per page, so each page's zones share one key.
				w.Write(0x11223340 + p);//одинаковые 16 байт в начале каждой зоны страницы
				w.Write(0x55667788);
				w.Write(0x0a0b0c0d);
				w.Write(0x01020304);
				w.Write(new byte[39]);
				int n = z.text.Length;
				if (n < 255)
					w.Write((byte)n);
				else
				{
					w.Write((byte)255);
					w.Write(n);
				}
				w.Write(Encoding.Unicode.GetBytes(z.text));
				w.Write(1);//одна запись с прямоугольником, внутри которого все символы
				// For 46-byte records the ints move 5 bytes in, and the 7 makes +20 nonzero. The
				// zero tail keeps the last byte from being 255.
				int pre = rec == 46 ? 5 : 0;
				w.Write(new byte[pre]);
				foreach (var v in new[] { 0, 0, 4000, 4000, 7 })
					w.Write(v);
				w.Write(new byte[rec - pre - 20]);
				w.Write((byte)0);
				w.Write(1);//одна короткая строка
				w.Write((byte)2);
				w.Write(Encoding.Unicode.GetBytes("ru"));
				w.Write(z.count < 0 ? n : z.count);
				// Each char record is 16 bytes with the code at +10, so the parser gets off2 = 10
				// and off3 = 16.
				for (int c = 0; c < n; c++)
				{
					w.Write((byte)0);
					w.Write((byte)(c == z.uncertain ? 64 : 0));
					foreach (var v in Rect(c))
						w.Write((short)(z.text[c] == '\n' ? 0 : v));
					w.Write((short)(z.text[c] == '\t' ? '.' : z.text[c]));//вместо табуляции сам символ-заполнитель
					w.Write(0);
				}
			}
			w.Write(new byte[16]);
		}
	}
}

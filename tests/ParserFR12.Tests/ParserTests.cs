/*
 * Each test writes a small project with Fr12Project into its own temporary folder and runs the
 * built ParserFR12.dll through dotnet, as a user would. It then reads the produced
 * result*.bookmarks XML and checks page numbers, annotation fill and border colors, comment text
 * and per-character rectangles. Expected rectangles come from the same Rect and Height formulas
 * the writer uses, with y flipped against the page height. Error tests check that the printed
 * message matches and that no result file is left behind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ParserFR12.Tests
{
	public class ParserTests : IDisposable
	{
		/// <summary>
		/// xUnit creates a new instance for each test, so every test gets a fresh folder, and
		/// Dispose deletes it.
		/// </summary>
		readonly string dir = Directory.CreateTempSubdirectory("fr12").FullName;
		//зона со всеми заменами в комментарии, "нечётким" символом (i) и заполнителем (\t)
		const string text1 = "Hi \"x\" & <y>\n\tend";

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}
		//стр.1 без текста; стр.2: зона text1, зона без текста, зона в 300 символов; стр.3: зона "ab"
		static void Book(string path, int count = -1)
		{
			// The first page has no zones, so output starts at page number 2. The default count of
			// -1 makes the record count equal the text length.
			Fr12Project.Write(path, 25, new Zone[0],
				new[] { new Zone { text = text1, rotate = 2, uncertain = 1, count = count }, new Zone { text = "" }, new Zone { text = new string('z', 300) } },
				new[] { new Zone { text = "ab", rotate = 1 } });
		}
		//запускаем программу так, как её запускает пользователь
		static string Run(string cwd, params string[] args)
		{
			var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = cwd, RedirectStandardOutput = true };
			psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ParserFR12.dll"));
			foreach (var a in args)
				psi.ArgumentList.Add(a);
			using var p = Process.Start(psi);
			// Standard output is read to the end before WaitForExit, so a full pipe cannot stall
			// the child. Trim turns a silent run into "".
			var output = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			return output.Trim();
		}
		static List<XElement> Pages(string file)
		{
			return XDocument.Load(file).Root.Elements("page-settings").ToList();
		}
		static IEnumerable<string> Numbers(string file)
		{
			return Pages(file).Select(p => p.Attribute("number").Value);
		}
		static IEnumerable<string> Rects(XElement annotation)
		{
			return annotation.Elements("rect").Select(r => string.Join(",", new[] { "left", "top", "right", "bottom" }.Select(a => r.Attribute(a).Value)));
		}
		//ожидаемый прямоугольник символа номер c на странице номер page (с 0): y считается от высоты страницы
		static string Rect(int c, int page)
		{
			var r = Fr12Project.Rect(c);
			int h = Fr12Project.Height(page);
			// Example: c=0 on page 1 gives 520,530,524,560 with height 1100, so the expected
			// string is "520,540,524,570".
			return r[0] + "," + (h - r[3]) + "," + r[2] + "," + (h - r[1]);
		}
		static List<string> Fills(XElement page)
		{
			return page.Elements("annotation").Select(a => a.Attribute("fill-color").Value).ToList();
		}

		[Fact]
		public void ConvertsProjectInCurrentFolder()
		{
			Book(dir);
			Assert.Equal("", Run(dir));
			var pages = Pages(Path.Combine(dir, "result.bookmarks"));
			Assert.Equal(new[] { "2", "3" }, pages.Select(p => p.Attribute("number").Value));
			var a = pages[0].Elements("annotation").ToList();
			// The empty zone gets no annotation. The red annotation marks the uncertain character
			// and the green one marks the tab filler.
			Assert.Equal(new[] { "#0000ff", "#0000ff", "#ff0000", "#00ff00" }, Fills(pages[0]));
			// The quotes, & and < are replaced, while > stays as it is. The newline and tab show
			// up as spaces and a dot.
			Assert.Equal("Hi \u2033x\u2033 \uFF06 \u226Ay>  . end", a[0].Attribute("comment").Value);
			// The last byte of the border color equals the zone's rotate value: 2 here and 1 on
			// page 3.
			Assert.Equal("#00ff02", a[0].Attribute("border-color").Value);
			// Spaces and the newline get no rectangle. The writer stores zeros for the newline.
			var chars = Enumerable.Range(0, text1.Length).Where(c => text1[c] != ' ' && text1[c] != '\n');
			Assert.Equal(chars.Select(c => Rect(c, 1)), Rects(a[0]));
			Assert.Equal(new string('z', 300), a[1].Attribute("comment").Value);
			// 300 characters forces the length form of byte 255 followed by an int.
			Assert.Equal(Enumerable.Range(0, 300).Select(c => Rect(c, 1)), Rects(a[1]));
			Assert.Equal(new[] { Rect(1, 1) }, Rects(a[2]));
			Assert.Equal(new[] { Rect(text1.IndexOf('\t'), 1) }, Rects(a[3]));
			var b = pages[1].Element("annotation");
			Assert.Equal("#00ff01", b.Attribute("border-color").Value);
			Assert.Equal(new[] { Rect(0, 2), Rect(1, 2) }, Rects(b));
		}

		[Fact]
		public void TakesProjectFolderAsArgument()
		{
			Book(Path.Combine(dir, "book"));
			var work = Directory.CreateDirectory(Path.Combine(dir, "work")).FullName;
			// A relative path with a trailing slash and an absolute path both work, and the output
			// lands in the working folder.
			Assert.Equal("", Run(work, "../book/"));
			Assert.Equal(new[] { "2", "3" }, Numbers(Path.Combine(work, "result.bookmarks")));
			Assert.Equal("", Run(work, Path.Combine(dir, "book")));
			Assert.Equal(new[] { "2", "3" }, Numbers(Path.Combine(work, "result.bookmarks")));
		}

		[Fact]
		public void SplitsOutputByPageCount()
		{
			Book(dir);
			// With "1", each page goes to its own file, numbered with five digits, including an
			// empty file for page 1.
			Run(dir, "1");
			Assert.Empty(Numbers(Path.Combine(dir, "result00001.bookmarks")));
			Assert.Equal(new[] { "2" }, Numbers(Path.Combine(dir, "result00002.bookmarks")));
			Assert.Equal(new[] { "3" }, Numbers(Path.Combine(dir, "result00003.bookmarks")));
			Assert.False(File.Exists(Path.Combine(dir, "result.bookmarks")));
			Run(dir, "2");
			Assert.Equal(new[] { "2" }, Numbers(Path.Combine(dir, "result.bookmarks")));
			Assert.Equal(new[] { "3" }, Numbers(Path.Combine(dir, "result1.bookmarks")));
		}

		[Theory]
		[InlineData("-nouncert", false, true)]
		[InlineData("-nocharleader", true, false)]
		[InlineData("-onlychar", false, false)]
		public void SwitchesMarksOff(string arg, bool red, bool green)
		{
			Book(dir);
			Run(dir, arg);
			var fills = Fills(Pages(Path.Combine(dir, "result.bookmarks"))[0]);
			// The blue zone annotations stay whatever switch is given.
			Assert.Equal(2, fills.Count(f => f == "#0000ff"));
			Assert.Equal(red, fills.Contains("#ff0000"));
			Assert.Equal(green, fills.Contains("#00ff00"));
		}

		[Fact]
		public void ReadsZoneRectangleOf46Bytes()
		{
			// The 46-byte record has 5 extra bytes before its five ints. There is one page, so the
			// height is 1000.
			Fr12Project.Write(dir, 46, new[] { new Zone { text = "ab" }, new Zone { text = "cd" } });
			Assert.Equal("", Run(dir));
			var a = Pages(Path.Combine(dir, "result.bookmarks"))[0].Elements("annotation").ToList();
			Assert.Equal(new[] { "ab", "cd" }, a.Select(z => z.Attribute("comment").Value));
			// The second zone is checked to show that reading stayed aligned after the first
			// zone's longer record.
			Assert.Equal(new[] { Rect(0, 0), Rect(1, 0) }, Rects(a[1]));
		}

		void AssertMessage(string message)
		{
			Assert.Equal(message, Run(dir));
			Assert.Empty(Directory.GetFiles(dir, "result*"));
		}
		[Fact]
		public void ReportsMissingFile()
		{
			Book(dir);
			File.Delete(Path.Combine(dir, "layout.dat"));
			AssertMessage("не нашёл layout.dat");
		}
		[Fact]
		public void ReportsCharCountMismatch()
		{
			// The stored count is one more than the text length.
			Book(dir, text1.Length + 1);
			AssertMessage("кол-во символов в текстовой зоне не совпадает..");
		}
		[Fact]
		public void ReportsNoTextZones()
		{
			// Two pages with no zones at all.
			Fr12Project.Write(dir, 25, new Zone[0], new Zone[0]);
			AssertMessage("похоже, что нет текстовых зон..");
		}
	}
}

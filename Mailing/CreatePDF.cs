/*
 * Builds a PDF report of SZO work intervals and writes it to disk. PDFSZO takes one list of
 * SZOWork per furnace, as Program gathers them through CollectData.GetSZOWorks. For each furnace
 * that has works it lays out a heading, a table of cycles and work intervals, and a furnace total,
 * then adds a grand total. It then hands the document to Print, which saves it as
 * <type>/<yyyy-MM-dd>.pdf under the current directory. EZFontResolver is a process-wide singleton
 * that serves registered font bytes, and PDFSZO registers the "TNR" family through it before any
 * paragraph asks for it.
 */
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using System;
using System.Collections.Generic;
using System.IO;
using DataClients;

using Document = MigraDocCore.DocumentObjectModel.Document;

namespace Mailing
{
    /// <summary>
    /// Holds no state of its own; the font registry lives in the nested resolver's singleton.
    /// </summary>
    public static class CreatePDF
    {
        /// <summary>
        /// data[i] holds the works of furnace i+1, and works of one cycle must sit next to each
        /// other, as GetSZOWorks yields them; date is used for the title and for the output file
        /// name.
        /// </summary>
        public static void PDFSZO(List<List<SZOWork>> data, DateTime date)
        {
            Document document = new Document();
            // The singleton is installed globally so the renderer asks it for "TNR". Font files
            // are read relative to the current directory. AddFontHelper throws on a repeated
            // family/style key, so a second PDFSZO call in the same process throws at these
            // registrations.
            EZFontResolver fontResolver = EZFontResolver.Get;
            GlobalFontSettings.FontResolver = fontResolver;
            // Each style has its own real font file, so no simulation is requested; the four keys
            // become tnr, tnr|b, tnr|b|i and tnr|i.
            fontResolver.AddFont("TNR", XFontStyle.Regular, $"./times.ttf", false, false);
            fontResolver.AddFont("TNR", XFontStyle.Bold, $"./timesbd.ttf", false, false);
            fontResolver.AddFont("TNR", XFontStyle.BoldItalic, $"./timesbi.ttf", false, false);
            fontResolver.AddFont("TNR", XFontStyle.Italic, $"./timesi.ttf", false, false);
            Section section = document.AddSection();
            section.PageSetup.PageFormat = PageFormat.A4;
            section.PageSetup.Orientation = MigraDocCore.DocumentObjectModel.Orientation.Portrait;
            section.PageSetup.BottomMargin = new Unit(20, UnitType.Millimeter);
            section.PageSetup.TopMargin = new Unit(20, UnitType.Millimeter);
            section.PageSetup.LeftMargin = new Unit(30, UnitType.Millimeter);
            section.PageSetup.RightMargin = new Unit(15, UnitType.Millimeter);

            // Centered title with the report date; the header variable is reused below for every
            // furnace heading and total.
            Paragraph header = section.AddParagraph();
            header.Format.Alignment = ParagraphAlignment.Center;
            header.Format.Font.Size = 14;
            header.Format.Font.Name = "TNR";
            header.Format.SpaceAfter = new Unit(10, UnitType.Millimeter);
            header.AddText("Контроль работы водокольцевых насосов SZO\n");
            header.AddText($"за {date.ToString("dd.MM.yyyy")}\n");

            // Running total over all printed furnaces, shown at the end.
            TimeSpan summary = new TimeSpan();

            // Index i is zero-based and printed as i+1, so index 0 appears as №01.
            for (int i = 0; i < data.Count; i++)
            {
                // These six indices are never printed, so furnaces 10, 19, 22, 25, 31 and 47 are
                // absent from the report and from the grand total even when they have works.
                if (i == 9 || i == 18 || i == 21 || i == 24 || i == 46 || i == 30)
                    continue;

                // A furnace with no works gets no heading, no table and no total line.
                if (data[i].Count == 0)
                    continue;

                header = document.LastSection.AddParagraph();
                header.Format.Alignment = ParagraphAlignment.Left;
                header.Format.Font.Size = 12;
                header.Format.Font.Name = "TNR";
                header.Format.SpaceAfter = new Unit(2, UnitType.Millimeter);
                header.AddText($"Работа SZO печи №{(i + 1).ToString("D2")}\n");

                // The four columns hold cycle start/end, cycle name, work start/end and work
                // duration, with the widths in centimetres below.
                Table table = document.LastSection.AddTable();
                table.Format.Alignment = ParagraphAlignment.Center;
                table.Format.Font.Size = 12;
                table.Format.Font.Name = "TNR";
                table.Style = "Table";
                table.Borders.Color = new MigraDocCore.DocumentObjectModel.Color(0, 0, 0);
                table.Borders.Width = 0.25;
                table.Borders.Left.Width = 0.5;
                table.Borders.Right.Width = 0.5;
                table.Rows.LeftIndent = 0;

                double[] widthCol = { 5, 4, 5, 3 };
                foreach (var width in widthCol)
                    table.AddColumn(new Unit(width, UnitType.Centimeter));

                // There are two heading rows, and HeadingFormat makes MigraDoc repeat them on
                // every page the table spans. Columns 1 and 3 merge across both rows, so in
                // columns 0 and 2 the start label sits above the end label.
                Row row = table.AddRow();
                row.HeadingFormat = true;
                row.VerticalAlignment = MigraDocCore.DocumentObjectModel.Tables.VerticalAlignment.Center;
                row.Format.Font.Bold = true;
                row.Cells[0].AddParagraph("Начало тех. цикла");
                row.Cells[1].AddParagraph("Название тех. цикла"); row.Cells[1].MergeDown = 1;
                row.Cells[2].AddParagraph("Начало работы SZO");
                row.Cells[3].AddParagraph("Время работы SZO"); row.Cells[3].MergeDown = 1;

                row = table.AddRow();
                row.HeadingFormat = true;
                row.VerticalAlignment = MigraDocCore.DocumentObjectModel.Tables.VerticalAlignment.Center;
                row.Format.Font.Bold = true;
                row.Cells[0].AddParagraph("Конец тех. цикла");
                row.Cells[2].AddParagraph("Конец работы SZO");

                // time sums this furnace's durations. j walks data[i] once, and the inner loop
                // consumes one run of works that share a cycle.
                TimeSpan time = new TimeSpan();
                int j = 0;
                while(j < data[i].Count)
                {
                    var cycle = data[i][j].tc;
                    List<SZOWork> works = new List<SZOWork>();
                    while (j < data[i].Count)
                    {
                        // A different tc ends the run, so only consecutive entries are grouped;
                        // works of one cycle that were not adjacent would show up as two blocks.
                        if (data[i][j].tc != cycle) break;
                        // Each interval counts 15 minutes less than its length. GetSZOWorks keeps
                        // only intervals of at least 15 minutes, so the value is never negative.
                        // Example: 10:00–10:40 adds 00:25:00.
                        time = time.Add(data[i][j].workTime.Subtract(new TimeSpan(0,15,0)));
                        works.Add(data[i][j]);
                        j++;
                    }
                    // Each work takes two rows, start above end, with its duration merged over
                    // both. A cycle with n works therefore spans 2n rows: the name is merged over
                    // all 2n, the cycle start over the first n and the cycle end over the last n.
                    for (int k = 0; k < works.Count; k++)
                    {
                        row = table.AddRow();
                        row.HeadingFormat = false;
                        row.VerticalAlignment = MigraDocCore.DocumentObjectModel.Tables.VerticalAlignment.Center;
                        // The first work's top row carries the cycle start and name for the whole
                        // block; the start cell is merged only when there is more than one work.
                        if (k == 0)
                        {
                            row.Cells[0].AddParagraph(cycle.start.ToString("yyyy.MM.dd HH:mm:ss"));
                            if (works.Count > 1) row.Cells[0].MergeDown = works.Count - 1;
                            // The name comes from Names.techCycle, indexed by the cycle's index.
                            row.Cells[1].AddParagraph(Names.techCycle[(int)cycle.index]);
                            row.Cells[1].MergeDown = works.Count * 2 - 1;
                        }
                        row.Cells[2].AddParagraph(works[k].tStart.ToString("HH\\:mm\\:ss"));
                        // Same 15-minute reduction as in the total. The hh format shows only the
                        // hours component, so whole days are not printed.
                        row.Cells[3].AddParagraph(works[k].workTime.Subtract(new TimeSpan(0,15,0)).ToString("hh\\:mm\\:ss"));
                        row.Cells[3].MergeDown = 1;
                        // The cycle end must land on row n of the block, counting from 0. For even
                        // n that is the top row of work n/2; for odd n it is the bottom row of
                        // work n/2 with integer division. Example n=3: the start covers rows 0–2
                        // and the end covers rows 3–5. For n=1 the end lands in row 1.
                        if (works.Count / 2 == k && works.Count % 2 == 0)
                        {
                            row.Cells[0].AddParagraph(cycle.end.ToString("yyyy.MM.dd HH:mm:ss"));
                            if (works.Count > 1) row.Cells[0].MergeDown = works.Count - 1;
                        }
                        row = table.AddRow();
                        row.HeadingFormat = false;
                        row.VerticalAlignment = MigraDocCore.DocumentObjectModel.Tables.VerticalAlignment.Center;
                        // Odd-count case of the same rule, placed on the bottom row of the middle
                        // work.
                        if (works.Count / 2 == k && works.Count % 2 == 1)
                        {
                            row.Cells[0].AddParagraph(cycle.end.ToString("yyyy.MM.dd HH:mm:ss"));
                            if (works.Count > 1) row.Cells[0].MergeDown = works.Count - 1;
                        }
                        row.Cells[2].AddParagraph(works[k].tEnd.ToString("HH\\:mm\\:ss"));
                    }
                }

                // Right-aligned total for this furnace; as with the durations, hh shows only the
                // hours component of time.
                header = document.LastSection.AddParagraph();
                header.Format.Alignment = ParagraphAlignment.Right;
                header.Format.Font.Size = 12;
                header.Format.Font.Name = "TNR";
                header.Format.SpaceAfter = new Unit(10, UnitType.Millimeter);
                header.AddText($"Общее время работы SZO печи №{(i + 1).ToString("D2")}: {time.ToString("hh\\:mm\\:ss")}");

                summary = summary.Add(time);
            }

            header = document.LastSection.AddParagraph();
            header.Format.Alignment = ParagraphAlignment.Left;
            header.Format.Font.Size = 12;
            header.Format.Font.Name = "TNR";
            header.Format.SpaceAfter = new Unit(10, UnitType.Millimeter);
            // %d prints whole days before the hours, since the sum over all furnaces can exceed 24
            // hours; for example 1 day 3 h 5 min prints as 1.03:05:00.
            header.AddText($"Общее время работы SZO: {summary.ToString("%d\\.hh\\:mm\\:ss")}");

            // Print names the file from date, so Program must rebuild the same
            // SZO/<yyyy-MM-dd>.pdf path to find the attachment.
            Print(date, document, "SZO");
        }

        /// <summary>
        /// Saves doc as &lt;current directory&gt;/&lt;type&gt;/&lt;yyyy-MM-dd of time&gt;.pdf. It
        /// creates the folder when needed and first removes any report already saved for that day.
        /// </summary>
        public static void Print(DateTime time, Document doc, string type)
        {
            Directory.CreateDirectory(Directory.GetCurrentDirectory() + "/"+ type);
            string path = Directory.GetCurrentDirectory() + "/" + type +"/" + time.ToString("yyyy-MM-dd") + ".pdf";

            if (File.Exists(path))
                File.Delete(path);

            // The true argument selects Unicode text encoding, which the Cyrillic strings need.
            // RenderDocument has to run before PdfDocument is saved.
            PdfDocumentRenderer pdfRenderer = new PdfDocumentRenderer(true) { Document = doc };
            pdfRenderer.RenderDocument();
            pdfRenderer.PdfDocument.Save(path);
        }

        /// <summary>
        /// Serves font data from an in-memory table keyed by the lower-case family plus "|b" and/or
        /// "|i". Family/style pairs that are not registered pass to PdfSharpCore's platform
        /// resolver.
        /// </summary>
        public class EZFontResolver : IFontResolver
        {
            private static EZFontResolver _singleton;
            private static readonly IFontResolver Platform = new PdfSharpCore.Utils.FontResolver();

            /// <summary>
            /// The key doubles as the face name that ResolveTypeface returns and that GetFont later
            /// looks up.
            /// </summary>
            private readonly Dictionary<string, EZFontInfo> _fonts = new Dictionary<string, EZFontInfo>();

            /// <summary>
            /// SimulateBold and SimulateItalic ask the renderer to derive a style from the data of
            /// another style.
            /// </summary>
            private struct EZFontInfo
            {
                internal string FaceName;
                internal byte[] Data;
                internal bool SimulateBold;
                internal bool SimulateItalic;
            }

            /// <summary>
            /// Private, so instances come from Get.
            /// </summary>
            private EZFontResolver()
            { }

            public string DefaultFontName => "TNR";

            /// <summary>
            /// Creates the shared instance on first access and returns that same instance
            /// afterwards.
            /// </summary>
            public static EZFontResolver Get
            {
                get { return _singleton ?? (_singleton = new EZFontResolver()); }
            }

            /// <summary>
            /// Reads the whole file into memory and registers it. An exception is thrown if the
            /// file cannot be opened or if a single Read call does not return every byte.
            /// </summary>
            public void AddFont(string familyName, XFontStyle style, string filename, bool simulateBold = false, bool simulateItalic = false)
            {
                using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    long sz64 = fs.Length;
                    // Arrays are indexed by int, so files larger than Int32.MaxValue bytes are
                    // refused.
                    if (sz64 > Int32.MaxValue)
                        throw new Exception("Font file is too big.");
                    int sz = (int)sz64;
                    byte[] data = new byte[sz];
                    var readsz = fs.Read(data, 0, sz);
                    if (sz != readsz) throw new Exception("Reading font file failed.");
                    AddFont(familyName, style, data, simulateBold, simulateItalic);
                }
            }

            /// <summary>
            /// Registers data for the given style as it is, then optionally adds simulated variants
            /// that reuse the same bytes. Bold is simulated only when style lacks bold, italic only
            /// when it lacks italic, and bold-italic only when both are simulated. Example: Regular
            /// with both flags set registers tnr, tnr|b, tnr|i and tnr|b|i.
            /// </summary>
            public void AddFont(string familyName, XFontStyle style, byte[] data, bool simulateBold = false, bool simulateItalic = false)
            {
                AddFontHelper(familyName, style, data, false, false);

                if (simulateBold && !(style.HasFlag(XFontStyle.Bold)))
                {
                    AddFontHelper(familyName, style | XFontStyle.Bold, data, true, false);
                }

                if (simulateItalic && !(style.HasFlag(XFontStyle.Italic)))
                {
                    AddFontHelper(familyName, style | XFontStyle.Italic, data, false, true);
                }

                if (simulateBold && !(style.HasFlag(XFontStyle.Bold)) && simulateItalic && !(style.HasFlag(XFontStyle.Italic)))
                {
                    AddFontHelper(familyName, style | XFontStyle.BoldItalic, data, true, true);
                }
            }

            /// <summary>
            /// Builds the key from the lower-cased family, then "|b" for bold, then "|i" for
            /// italic. The order is fixed so that it matches ResolveTypeface; for example "TNR"
            /// with BoldItalic becomes "tnr|b|i".
            /// </summary>
            private void AddFontHelper(string familyName, XFontStyle style, byte[] data, bool simulateBold, bool simulateItalic)
            {
                EZFontInfo info = new EZFontInfo()
                {
                    FaceName = familyName.ToLower(),
                    Data = data,
                    SimulateBold = simulateBold,
                    SimulateItalic = simulateItalic,
                };

                if ((style & XFontStyle.Bold) == XFontStyle.Bold)
                {
                    info.FaceName = info.FaceName + "|b";
                }

                if ((style & XFontStyle.Italic) == XFontStyle.Italic)
                {
                    info.FaceName = info.FaceName + "|i";
                }

                // A second registration of the same family and style throws instead of replacing
                // the first.
                if (_fonts.ContainsKey(info.FaceName))
                    throw new Exception("Font " + familyName + " with this style was already registered.");

                _fonts.Add(info.FaceName.ToLower(), info);
            }

            // This function will be invoked to get the best-matching typeface given a family name and style.
            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
            {
                // Uses the same key scheme as AddFontHelper; the family is lower-cased, so lookups
                // ignore case. Example: ("TNR", true, false) becomes "tnr|b".
                string name = familyName.ToLower() + (isBold ? "|b" : "") + (isItalic ? "|i" : "");

                EZFontInfo info;
                if (_fonts.TryGetValue(name, out info))
                {
                    // Returning the key as the face name makes the renderer's later GetFont call
                    // with that name find the entry in _fonts.
                    return new FontResolverInfo(info.FaceName, info.SimulateBold, info.SimulateItalic);
                }

                // Unregistered family/style pairs go to PdfSharpCore's own resolver of the
                // installed fonts.
                return Platform.ResolveTypeface(familyName, isBold, isItalic);
            }

            /// <summary>
            /// Returns the bytes for a face name produced by ResolveTypeface; any other name is
            /// passed to the platform resolver.
            /// </summary>
            public byte[] GetFont(string faceName)
            {
                EZFontInfo info;
                if (_fonts.TryGetValue(faceName, out info))
                {
                    return info.Data;
                }

                return Platform.GetFont(faceName);
            }
        }

    }
}

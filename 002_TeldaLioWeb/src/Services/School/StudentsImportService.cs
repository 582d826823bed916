/*
 * Imports students in bulk from a spreadsheet or a delimited text file. BuildTemplateAsync and
 * BuildCsvTemplate produce blank files whose headers come from the Columns table. ReadFile turns
 * an uploaded file into a grid of strings, and MapRows maps its header cells through HeaderIndex
 * into ImportRow records. ValidateAsync loads the academic structure, fee plans, existing
 * students, guardians and section seat counts, then gives each row a status and messages without
 * writing anything. ExecuteAsync runs that validation again and passes each row that passed to
 * StudentService.CreateAsync one at a time, collecting failures instead of stopping.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;

namespace TeldaLio.Web.Services.School;

/// <summary>
/// Bulk student migration: downloadable template, file parsing, preview validation and import.
/// Every row flows through StudentService.CreateAsync so rules stay in one place.
/// </summary>
public sealed class StudentsImportService
{
	/// <summary>
	/// Each method that reads the database creates, opens and disposes its own connection from this
	/// factory.
	/// </summary>
	private MelroliaConnectionFactory _db;

	/// <summary>
	/// Every imported row is created through CreateAsync; its static helpers also supply the text
	/// and phone normalization that validation compares with.
	/// </summary>
	private StudentService _students;

	/// <summary>
	/// Source of fee plans for the template's plan list and for matching plan names or ids during
	/// validation and execution.
	/// </summary>
	private FeePlanService _feePlans;

	/// <summary>
	/// One header row plus MaxRows data rows is why the formatting and dropdowns on the template's
	/// data sheet stop at row 2001; the number also appears in the help sheet's opening note.
	/// </summary>
	public const int MaxRows = 2000;

	/// <summary>
	/// Column definitions in template order: key, header shown to the user, required flag, hint,
	/// format, example, sheet width, Text flag, then any extra header spellings accepted on import.
	/// The order must match the twenty-value example arrays in BuildTemplateAsync, which are
	/// written by position. Only the first entry is required.
	/// </summary>
	private static readonly Col[] Columns = new Col[20]
	{
		new Col(daa.hnb.BeS(), daa.hnb.BFy(), Required: true, daa.hnb.BFZ(), daa.hnb.BFz(), daa.hnb.BfA(), 30, Text: false, daa.hnb.Bfa(), daa.hnb.BfB(), daa.hnb.KK(), daa.hnb.Bfb(), daa.hnb.BfC(), daa.hnb.Bfc()),
		new Col(daa.hnb.BeI(), daa.hnb.BeJ(), Required: false, daa.hnb.BfD(), daa.hnb.Bfd(), daa.hnb.BFj(), 10, Text: false, daa.hnb.BfE()),
		new Col(daa.hnb.Bey(), daa.hnb.Bfe(), Required: false, daa.hnb.BfF(), daa.hnb.Bff(), daa.hnb.BfG(), 15, Text: true, daa.hnb.Bfg(), daa.hnb.BfH()),
		new Col(daa.hnb.BeN(), daa.hnb.xH(), Required: false, daa.hnb.Bfh(), daa.hnb.BfI(), daa.hnb.Bfi(), 16, Text: false, daa.hnb.BfJ()),
		new Col(daa.hnb.BeM(), daa.hnb.xJ(), Required: false, daa.hnb.Bfj(), daa.hnb.BfI(), daa.hnb.aZu(), 22, Text: false, daa.hnb.BfK(), daa.hnb.Bfk()),
		new Col(daa.hnb.Ben(), daa.hnb.xL(), Required: false, daa.hnb.BfL(), daa.hnb.Bfl(), daa.hnb.Nl(), 10, Text: false, daa.hnb.BfM()),
		new Col(daa.hnb.BeZ(), daa.hnb.Bfm(), Required: false, daa.hnb.BfN(), daa.hnb.BFz(), daa.hnb.Bfn(), 26, Text: false, daa.hnb.BfO(), daa.hnb.Bfo(), daa.hnb.BfP()),
		new Col(daa.hnb.Bez(), daa.hnb.Bfp(), Required: false, daa.hnb.BfQ(), daa.hnb.Bfq(), daa.hnb.BfR(), 16, Text: true, daa.hnb.Bfr(), daa.hnb.BfS(), daa.hnb.Bfs()),
		new Col(daa.hnb.Bej(), daa.hnb.BeK(), Required: false, daa.hnb.BfT(), daa.hnb.Bft(), daa.hnb.BfU(), 12, Text: false, daa.hnb.Bfu(), daa.hnb.BfV()),
		new Col(daa.hnb.Wt(), daa.hnb.Bfv(), Required: false, daa.hnb.BfW(), daa.hnb.BFz(), daa.hnb.cr(), 14, Text: true, daa.hnb.Bfw(), daa.hnb.BfX()),
		new Col(daa.hnb.eF(), daa.hnb.Bfx(), Required: false, daa.hnb.BfY(), daa.hnb.Bfq(), daa.hnb.cr(), 16, Text: true, daa.hnb.Bfy(), daa.hnb.KL(), daa.hnb.BfZ()),
		new Col(daa.hnb.BFA(), daa.hnb.Bfz(), Required: false, daa.hnb.BGA(), daa.hnb.BFz(), daa.hnb.BGa(), 24, Text: false, daa.hnb.BGB(), daa.hnb.BGb()),
		new Col(daa.hnb.BFa(), daa.hnb.BGC(), Required: false, daa.hnb.BGc(), daa.hnb.BFz(), daa.hnb.BGD(), 14, Text: false, daa.hnb.BGd(), daa.hnb.BGE()),
		new Col(daa.hnb.BFB(), daa.hnb.BGe(), Required: false, daa.hnb.BGF(), daa.hnb.BFz(), daa.hnb.cr(), 14, Text: true),
		new Col(daa.hnb.BFb(), daa.hnb.BGf(), Required: false, daa.hnb.BGG(), daa.hnb.BFz(), daa.hnb.cr(), 16, Text: true, daa.hnb.BGg(), daa.hnb.BGH()),
		new Col(daa.hnb.BFC(), daa.hnb.BGh(), Required: false, daa.hnb.BGI(), daa.hnb.BFz(), daa.hnb.cr(), 18, Text: true, daa.hnb.BGi(), daa.hnb.BGJ(), daa.hnb.BGj()),
		new Col(daa.hnb.eG(), daa.hnb.BGK(), Required: false, daa.hnb.BGk(), daa.hnb.BFz(), daa.hnb.BGL(), 26, Text: false, daa.hnb.KM()),
		new Col(daa.hnb.BFc(), daa.hnb.BGl(), Required: false, daa.hnb.BGM(), daa.hnb.BGm(), daa.hnb.cr(), 15, Text: true, daa.hnb.BGN(), daa.hnb.BGn()),
		new Col(daa.hnb.Bek(), daa.hnb.Bel(), Required: false, daa.hnb.BGO(), daa.hnb.BfI(), daa.hnb.cr(), 22, Text: false, daa.hnb.BGo(), daa.hnb.BGP()),
		new Col(daa.hnb.eA(), daa.hnb.KN(), Required: false, daa.hnb.BGp(), daa.hnb.BFz(), daa.hnb.cr(), 26, Text: false, daa.hnb.BGQ())
	};

	/// <summary>
	/// Normalized header text mapped to a column key, filled once by the static constructor through
	/// BuildHeaderIndex; KeyOfHeader and FindHeaderRow read it.
	/// </summary>
	private static readonly Dictionary<string, string> HeaderIndex;

	/// <summary>
	/// Exact formats tried in order by ParseDate with the invariant culture. The first is also the
	/// format CellText writes spreadsheet date cells in, so dates read from a workbook parse back.
	/// </summary>
	private static readonly string[] DateFormats = new string[11]
	{
		daa.hnb.DF(), daa.hnb.BGq(), daa.hnb.BGR(), daa.hnb.BGr(), daa.hnb.BGS(), daa.hnb.BGs(), daa.hnb.BGT(), daa.hnb.BGt(), daa.hnb.BGU(), daa.hnb.DA(),
		daa.hnb.BGu()
	};

	/// <summary>
	/// Ten section labels; SectionKey turns a matching Latin entry or a number from 1 to 10 into
	/// the entry at the same position, so differently written section names compare equal.
	/// </summary>
	private static readonly string[] Abjad;

	/// <summary>
	/// Paired by index with Abjad: entry i here stands for Abjad[i].
	/// </summary>
	private static readonly string[] Latin;

	/// <summary>
	/// Second-word values that make DeriveGuardianName drop two leading words instead of one.
	/// </summary>
	private static readonly HashSet<string> CompoundTail;

	public StudentsImportService(MelroliaConnectionFactory db, StudentService students, FeePlanService feePlans)
	{
		_db = db;
		_students = students;
		_feePlans = feePlans;
	}

	/// <summary>Four-sheet workbook: help sheet, dropdown-backed data sheet, sample sheet and the lists behind the dropdowns.</summary>
	public async Task<byte[]> BuildTemplateAsync(int? yearId)
	{
		// When no year is found the structure is empty, and the lists and example rows below fall
		// back to their default texts.
		var (year, structure) = await LoadStructureAsync(yearId);
		// Only active plans go into the dropdown list and, when a year was found, only those
		// belonging to it.
		List<FeePlanListItem> plans = (await _feePlans.GetFeePlansAsync()).Where((FeePlanListItem p) => p.IsActive && (!year.HasValue || p.AcademicYearID == year.Value.YearID)).ToList();
		using XLWorkbook wb = new XLWorkbook();
		wb.Style.Font.FontName = daa.hnb.cir();
		wb.Style.Font.FontSize = 11.0;
		XLColor navy = XLColor.FromHtml(daa.hnb.ciS());
		XLColor lightBlue = XLColor.FromHtml(daa.hnb.cis());
		XLColor required = XLColor.FromHtml(daa.hnb.ciT());
		XLColor optional = XLColor.FromHtml(daa.hnb.cit());
		// The help sheet is filled top to bottom by Band and Note, which share the row counter r
		// declared below and each move it down one row.
		IXLWorksheet help = wb.AddWorksheet(daa.hnb.ciQ());
		help.RightToLeft = true;
		help.Column(1).Width = 4.0;
		help.Column(2).Width = 26.0;
		help.Column(3).Width = 12.0;
		help.Column(4).Width = 60.0;
		help.Column(5).Width = 26.0;
		help.Column(6).Width = 24.0;
		// Current help-sheet row; Band, Note and the column table below all write at r and then
		// advance it.
		int r = 1;
		Band(daa.hnb.ciU(), 16);
		// Opening note built from the year name, or a default text when no year was found, and
		// MaxRows.
		Note($"{daa.hnb.ciu()}{year?.Name ?? daa.hnb.Kx()}{daa.hnb.ciV()}{MaxRows}{daa.hnb.civ()}", bold: true, lightBlue);
		// Each bare r++ leaves one empty row between sections of the help sheet.
		r++;
		Band(daa.hnb.ciW(), 13);
		Note(daa.hnb.ciw());
		Note(daa.hnb.ciX());
		Note(daa.hnb.cix());
		Note(daa.hnb.ciY());
		Note(daa.hnb.ciy());
		r++;
		Band(daa.hnb.ciZ(), 13);
		Note(daa.hnb.ciz(), bold: true);
		Note(daa.hnb.cJA(), bold: true);
		Note(daa.hnb.cJa(), bold: true);
		Note(daa.hnb.cJB(), bold: true);
		r++;
		Band(daa.hnb.cJb(), 13);
		Note(daa.hnb.cJC());
		Note(daa.hnb.cJc());
		Note(daa.hnb.cJD());
		Note(daa.hnb.cJd());
		Note(daa.hnb.cJE());
		Note(daa.hnb.cJe());
		r++;
		Band(daa.hnb.cJF(), 13);
		// Column reference table: one header row, then one row per entry in Columns, so the help
		// text lists the same columns the data sheet has.
		string[] tableHeaders = new string[5]
		{
			daa.hnb.cJf(),
			daa.hnb.cJG(),
			daa.hnb.cJg(),
			daa.hnb.cJH(),
			daa.hnb.cip()
		};
		for (int i = 0; i < tableHeaders.Length; i++)
		{
			IXLCell cell = help.Cell(r, i + 2);
			cell.Value = tableHeaders[i];
			cell.Style.Font.Bold = true;
			cell.Style.Font.FontColor = XLColor.White;
			cell.Style.Fill.BackgroundColor = lightBlue;
		}
		// Remembered so the borders below cover the header row and every column row.
		int tableTop = r;
		r++;
		foreach (Col col in Columns)
		{
			help.Cell(r, 2).Value = col.Header;
			help.Cell(r, 2).Style.Font.Bold = true;
			// Required columns are marked three ways: a text, a font color and a filled row
			// background.
			help.Cell(r, 3).Value = (col.Required ? daa.hnb.cJh() : daa.hnb.Kl());
			help.Cell(r, 3).Style.Font.FontColor = (col.Required ? XLColor.FromHtml(daa.hnb.cJI()) : XLColor.FromHtml(daa.hnb.aeE()));
			help.Cell(r, 4).Value = col.Hint;
			help.Cell(r, 5).Value = col.Format;
			help.Cell(r, 6).Value = col.Example;
			help.Range(r, 2, r, 6).Style.Alignment.WrapText = true;
			help.Range(r, 2, r, 6).Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
			if (col.Required)
			{
				help.Range(r, 2, r, 6).Style.Fill.BackgroundColor = required;
			}
			r++;
		}
		// r has already moved past the last column row, so r - 1 is the bottom of the table.
		IXLRange table = help.Range(tableTop, 2, r - 1, 6);
		table.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
		table.Style.Border.InsideBorder = XLBorderStyleValues.Hair;
		// Lists sheet: a stage and grade table plus plain value lists; the number of values
		// written to each list is passed to ApplyValidations to size its dropdown.
		IXLWorksheet lists = wb.AddWorksheet(daa.hnb.ciq());
		lists.RightToLeft = true;
		string[] listHeaders = new string[11]
		{
			daa.hnb.xH(),
			daa.hnb.xJ(),
			daa.hnb.cJi(),
			daa.hnb.cr(),
			daa.hnb.BeJ(),
			daa.hnb.BeK(),
			daa.hnb.cJJ(),
			daa.hnb.cr(),
			daa.hnb.cJj(),
			daa.hnb.cJK(),
			daa.hnb.cJk()
		};
		for (int n = 0; n < listHeaders.Length; n++)
		{
			// Any entry equal to the value tested here gets no header cell; columns 4 and 8 are
			// never given data either.
			if (listHeaders[n] != daa.hnb.cr())
			{
				IXLCell headerCell = lists.Cell(1, n + 1);
				headerCell.Value = listHeaders[n];
				headerCell.Style.Font.Bold = true;
				headerCell.Style.Font.FontColor = XLColor.White;
				headerCell.Style.Fill.BackgroundColor = navy;
			}
		}
		// One row per grade starting under the header, with the grade's distinct section names
		// across all its classes joined in column 3, or a fallback text when it has none.
		int row = 2;
		foreach (ImportStructureStage stage in structure)
		{
			foreach (ImportStructureGrade grade in stage.Grades)
			{
				lists.Cell(row, 1).Value = stage.StageName;
				lists.Cell(row, 2).Value = grade.GradeName;
				List<string> sections = grade.Classes.SelectMany((ImportStructureClass c) => c.Sections).Select((ImportStructureSection s) => s.SectionName).Distinct()
					.ToList();
				lists.Cell(row, 3).Value = ((sections.Count > 0) ? string.Join(daa.hnb.cu(), sections) : daa.hnb.cJL());
				row++;
			}
		}
		// row is still 2 only when the structure had no grades at all, so a message is written
		// where the first grade would have gone.
		if (row == 2)
		{
			lists.Cell(2, 2).Value = daa.hnb.cJl();
		}
		// These arrays are written to the lists sheet and their lengths passed on, so a value
		// added here also widens its dropdown.
		string[] genders = new string[2]
		{
			daa.hnb.BFj(),
			daa.hnb.Bgn()
		};
		string[] phoneTypes = new string[3]
		{
			daa.hnb.BfU(),
			daa.hnb.cJM(),
			daa.hnb.bKI()
		};
		for (int i = 0; i < genders.Length; i++)
		{
			lists.Cell(i + 2, 5).Value = genders[i];
		}
		for (int j = 0; j < phoneTypes.Length; j++)
		{
			lists.Cell(j + 2, 6).Value = phoneTypes[j];
		}
		for (int k = 0; k < plans.Count; k++)
		{
			lists.Cell(k + 2, 7).Value = plans[k].PlanName;
		}
		// Distinct names across all stages, so a grade name shared by two stages appears once;
		// section names are also sorted ordinally.
		List<string> gradeNames = structure.SelectMany((ImportStructureStage s) => s.Grades).Select((ImportStructureGrade g) => g.GradeName)
			.Distinct()
			.ToList();
		List<string> stageNames = structure.Select((ImportStructureStage s) => s.StageName).Distinct().ToList();
		List<string> sectionNames = structure.SelectMany((ImportStructureStage s) => s.Grades).SelectMany((ImportStructureGrade g) => g.Classes).SelectMany((ImportStructureClass c) => c.Sections)
			.Select((ImportStructureSection s) => s.SectionName)
			.Distinct()
			.OrderBy((string n) => n, StringComparer.Ordinal)
			.ToList();
		for (int l = 0; l < gradeNames.Count; l++)
		{
			lists.Cell(l + 2, 9).Value = gradeNames[l];
		}
		for (int m = 0; m < stageNames.Count; m++)
		{
			lists.Cell(m + 2, 10).Value = stageNames[m];
		}
		for (int s = 0; s < sectionNames.Count; s++)
		{
			lists.Cell(s + 2, 11).Value = sectionNames[s];
		}
		lists.Column(1).Width = 18.0;
		lists.Column(2).Width = 26.0;
		lists.Column(3).Width = 30.0;
		lists.Column(5).Width = 10.0;
		lists.Column(6).Width = 14.0;
		lists.Column(7).Width = 28.0;
		lists.Column(9).Width = 26.0;
		lists.Column(10).Width = 18.0;
		lists.Column(11).Width = 12.0;
		lists.SheetView.FreezeRows(1);
		// Data sheet; its name is the one ReadXlsx looks for first when reading an upload.
		IXLWorksheet data = wb.AddWorksheet(daa.hnb.aqO());
		data.RightToLeft = true;
		for (int i = 0; i < Columns.Length; i++)
		{
			Col c = Columns[i];
			IXLCell cell = data.Cell(1, i + 1);
			// Required headers carry the ciP suffix, and each header gets a cell comment holding
			// its hint and format.
			cell.Value = (c.Required ? (c.Header + daa.hnb.ciP()) : c.Header);
			cell.Style.Font.Bold = true;
			cell.Style.Fill.BackgroundColor = (c.Required ? required : optional);
			cell.Style.Font.FontColor = (c.Required ? XLColor.FromHtml(daa.hnb.cJm()) : navy);
			cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
			cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
			cell.Style.Alignment.WrapText = true;
			cell.Style.Border.BottomBorder = XLBorderStyleValues.Medium;
			cell.CreateComment().AddText(c.Hint + daa.hnb.cJN() + c.Format);
			data.Column(i + 1).Width = c.Width;
			if (c.Text)
			{
				// Rows 2 to 2001 of columns flagged Text get the CWP number format: one header row
				// plus MaxRows rows.
				data.Range(2, i + 1, 2001, i + 1).Style.NumberFormat.Format = daa.hnb.CWP();
			}
		}
		data.Row(1).Height = 34.0;
		data.SheetView.FreezeRows(1);
		// Dropdowns cover the same 2001 rows; each count is the number of values written for that
		// list, and a count of zero adds no dropdown.
		ApplyValidations(data, 2001, genders.Length, phoneTypes.Length, plans.Count, gradeNames.Count, stageNames.Count, sectionNames.Count);
		IXLWorksheet sample = wb.AddWorksheet(daa.hnb.cip());
		sample.RightToLeft = true;
		for (int i = 0; i < Columns.Length; i++)
		{
			IXLCell cell = sample.Cell(1, i + 1);
			cell.Value = (Columns[i].Required ? (Columns[i].Header + daa.hnb.ciP()) : Columns[i].Header);
			cell.Style.Font.Bold = true;
			cell.Style.Fill.BackgroundColor = (Columns[i].Required ? required : optional);
			cell.Style.Alignment.WrapText = true;
			sample.Column(i + 1).Width = Columns[i].Width;
			if (Columns[i].Text)
			{
				sample.Column(i + 1).Style.NumberFormat.Format = daa.hnb.CWP();
			}
		}
		sample.Row(1).Height = 34.0;
		// Stages whose name contains the azG value come first (OrderBy is stable, so the rest keep
		// query order); the first grade of that ordering feeds two example rows and the second
		// grade feeds two more.
		List<(string StageName, ImportStructureGrade Grade)> grades = structure.OrderBy((ImportStructureStage s) => (!s.StageName.Contains(daa.hnb.azG())) ? 1 : 0).SelectMany((ImportStructureStage s) => s.Grades.Select((ImportStructureGrade g) => (StageName: s.StageName, Grade: g))).ToList();
		(string StageName, ImportStructureGrade Grade) primary = grades.FirstOrDefault();
		(string StageName, ImportStructureGrade Grade) middle = grades.Skip(1).FirstOrDefault();
		// Each example has twenty values in Columns order. With fewer than two grades, primary or
		// middle is the default tuple with a null stage name and grade; GradeSection then returns
		// its fallback and null values are written as the cr value.
		List<string[]> examples = new List<string[]>
		{
			new string[20]
			{
				daa.hnb.BfA(),
				daa.hnb.BFj(),
				daa.hnb.BfG(),
				primary.StageName,
				primary.Grade?.GradeName,
				GradeSection(primary.Grade, 0),
				daa.hnb.Bfn(),
				daa.hnb.BfR(),
				daa.hnb.BfU(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.BGa(),
				daa.hnb.BGD(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.BGL(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cr()
			},
			new string[20]
			{
				daa.hnb.cJn(),
				daa.hnb.Bgn(),
				daa.hnb.cJO(),
				primary.StageName,
				primary.Grade?.GradeName,
				GradeSection(primary.Grade, 1),
				daa.hnb.Bfn(),
				daa.hnb.BfR(),
				daa.hnb.BfU(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.BGa(),
				daa.hnb.BGD(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.BGL(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cJo()
			},
			new string[20]
			{
				daa.hnb.cJP(),
				daa.hnb.BFj(),
				daa.hnb.cJp(),
				middle.StageName,
				middle.Grade?.GradeName,
				GradeSection(middle.Grade, 0),
				daa.hnb.cJQ(),
				daa.hnb.cJq(),
				daa.hnb.BfU(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cJR(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cJr()
			},
			new string[20]
			{
				daa.hnb.cJS(),
				daa.hnb.Bgn(),
				daa.hnb.cJs(),
				middle.StageName,
				middle.Grade?.GradeName,
				GradeSection(middle.Grade, 0),
				daa.hnb.cr(),
				daa.hnb.cJT(),
				daa.hnb.cJM(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cJt()
			},
			new string[20]
			{
				daa.hnb.cJU(),
				daa.hnb.BFj(),
				daa.hnb.cJu(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cJV(),
				daa.hnb.cJv(),
				daa.hnb.BfU(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cr(),
				daa.hnb.cJW()
			}
		};
		for (int e = 0; e < examples.Count; e++)
		{
			// Bounding by both lengths keeps an example array of another length from writing past
			// the defined columns or indexing past its end.
			for (int c = 0; c < Columns.Length && c < examples[e].Length; c++)
			{
				sample.Cell(e + 2, c + 1).Value = examples[e][c] ?? daa.hnb.cr();
			}
		}
		sample.SheetView.FreezeRows(1);
		// A note placed one blank row below the last example.
		IXLCell note = sample.Cell(examples.Count + 3, 1);
		note.Value = daa.hnb.cJw();
		note.Style.Font.Bold = true;
		note.Style.Font.FontColor = XLColor.FromHtml(daa.hnb.cJX());
		// Sheets were added as help, lists, data, sample; setting positions reorders them to help,
		// data, sample, lists, and the data sheet opens as the active tab.
		help.Position = 1;
		data.Position = 2;
		sample.Position = 3;
		lists.Position = 4;
		data.SetTabActive();
		data.TabColor = XLColor.FromHtml(daa.hnb.cJx());
		help.TabColor = lightBlue;
		using MemoryStream ms = new MemoryStream();
		// The workbook is saved into memory and its bytes returned; the stream and the workbook
		// are disposed on return.
		wb.SaveAs(ms);
		return ms.ToArray();

		// Writes a merged heading across columns 2 to 6 of row r. Size 16 or more gives white text
		// on a navy fill and a 30-point row; smaller sizes give navy text with no fill.
		void Band(string text, int size = 16)
		{
			IXLRange range = help.Range(r, 2, r, 6).Merge();
			range.Value = text;
			range.Style.Font.Bold = true;
			range.Style.Font.FontSize = size;
			range.Style.Font.FontColor = (size >= 16) ? XLColor.White : navy;
			if (size >= 16)
			{
				range.Style.Fill.BackgroundColor = navy;
				help.Row(r).Height = 30.0;
			}
			range.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
			r++;
		}

		// Writes a merged, wrapped paragraph at row r and sets the row height from the text length
		// at about 110 characters per 16-point line, with an 18-point minimum: a 250-character
		// note gives ceiling(2.27) = 3 lines, 48 points.
		void Note(string text, bool bold = false, XLColor color = null)
		{
			IXLRange range = help.Range(r, 2, r, 6).Merge();
			range.Value = text;
			range.Style.Alignment.WrapText = true;
			range.Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
			range.Style.Font.Bold = bold;
			if (color != null)
			{
				range.Style.Font.FontColor = color;
			}
			help.Row(r).Height = Math.Max(18.0, 16.0 * Math.Ceiling(text.Length / 110.0));
			r++;
		}
	}

	/// <summary>
	/// Returns the i-th section name of a grade, counted from 0 across all its classes in order, or
	/// the Nl value when the grade is null or has too few sections.
	/// </summary>
	private static string GradeSection(ImportStructureGrade g, int i)
	{
		return g?.Classes.SelectMany((ImportStructureClass c) => c.Sections).Select((ImportStructureSection s) => s.SectionName).Skip(i).FirstOrDefault() ?? daa.hnb.Nl();
	}

	/// <summary>
	/// Adds list validation to six data-sheet columns over rows 2 to lastRow; each count is the
	/// number of list values under that list's header.
	/// </summary>
	private static void ApplyValidations(IXLWorksheet data, int lastRow, int genders, int relations, int plans, int grades, int stages, int sections)
	{
		Dropdown(daa.hnb.BeI(), daa.hnb.Bei(), genders, daa.hnb.BeJ());
		Dropdown(daa.hnb.Bej(), daa.hnb.BCW(), relations, daa.hnb.BeK());
		Dropdown(daa.hnb.Bek(), daa.hnb.BeL(), plans, daa.hnb.Bel());
		Dropdown(daa.hnb.BeM(), daa.hnb.Bem(), grades, daa.hnb.xJ());
		Dropdown(daa.hnb.BeN(), daa.hnb.dF(), stages, daa.hnb.xH());
		Dropdown(daa.hnb.Ben(), daa.hnb.BeO(), sections, daa.hnb.xL());

		void Dropdown(string key, string source, int count, string title)
		{
			// An empty list gets no dropdown, so the column stays free text.
			if (count <= 0)
			{
				return;
			}
			// ColumnOf finds the target column by key; a key missing from Columns yields 0.
			IXLDataValidation validation = data.Range(2, ColumnOf(key), lastRow, ColumnOf(key)).CreateDataValidation();
			// The formula is assembled from the source name and ends at row count + 1, because
			// list values start on row 2 under a header: three values cover rows 2 to 4.
			validation.List($"{daa.hnb.BgH()}{source}{daa.hnb.Bgh()}{source}{daa.hnb.mR()}{count + 1}", true);
			validation.IgnoreBlanks = true;
			// Warning style lets the user keep a value that is not in the list after confirming;
			// IgnoreBlanks leaves empty cells unchecked.
			validation.ErrorStyle = XLErrorStyle.Warning;
			validation.ErrorTitle = title;
			validation.ErrorMessage = daa.hnb.BgI();
		}

		// One-based column number of a key, or 0 when no column has it, since FindIndex then gives
		// -1.
		static int ColumnOf(string key)
		{
			return Array.FindIndex(Columns, (Col c) => c.Key == key) + 1;
		}
	}

	/// <summary>
	/// Builds a two-line CSV: the headers, with the required marker, and one example row, both
	/// taken from Columns. The UTF-8 preamble is put in front so the bytes start with a byte order
	/// mark, which ReadCsv strips again on import.
	/// </summary>
	public static byte[] BuildCsvTemplate()
	{
		StringBuilder sb = new StringBuilder();
		sb.AppendLine(string.Join(daa.hnb.EB(), Columns.Select((Col c) => Csv(c.Required ? (c.Header + daa.hnb.ciP()) : c.Header))));
		sb.AppendLine(string.Join(daa.hnb.EB(), Columns.Select((Col c) => Csv(c.Example))));
		return Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(sb.ToString())).ToArray();
	}

	/// <summary>
	/// A value containing a comma or a double quote is wrapped in the Bgi value with any Bgi inside
	/// replaced by BgJ; other values pass through unchanged.
	/// </summary>
	private static string Csv(string v)
	{
		if (!v.Contains(',') && !v.Contains('"'))
		{
			return v;
		}
		return daa.hnb.Bgi() + v.Replace(daa.hnb.Bgi(), daa.hnb.BgJ()) + daa.hnb.Bgi();
	}

	/// <summary>
	/// Chooses the reader by lowercase file extension: two extensions go to the workbook reader,
	/// two to the text reader, and anything else throws. Notes gathered while reading are returned
	/// beside the rows so ValidateAsync can show them.
	/// </summary>
	public static (List<ImportRow> Rows, List<string> Notes) ReadFile(Stream stream, string fileName)
	{
		string ext = Path.GetExtension(fileName ?? daa.hnb.cr()).ToLowerInvariant();
		List<List<string>> grid;
		List<string> notes = new List<string>();
		if (ext == daa.hnb.Beo() || ext == daa.hnb.BeP())
		{
			grid = ReadXlsx(stream, notes);
		}
		else
		{
			if (!(ext == daa.hnb.Bep()) && !(ext == daa.hnb.aAf()))
			{
				throw new InvalidOperationException(daa.hnb.BeQ());
			}
			grid = ReadCsv(stream, notes);
		}
		return (Rows: MapRows(grid, notes), Notes: notes);
	}

	/// <summary>
	/// Copies the upload into a memory stream and rewinds it before ClosedXML opens it. A load
	/// failure of any kind becomes an InvalidOperationException with a fixed message.
	/// </summary>
	private static List<List<string>> ReadXlsx(Stream stream, List<string> notes)
	{
		using MemoryStream buffer = new MemoryStream();
		stream.CopyTo(buffer);
		buffer.Position = 0L;
		XLWorkbook wb;
		try
		{
			wb = new XLWorkbook(buffer);
		}
		catch
		{
			throw new InvalidOperationException(daa.hnb.Beq());
		}
		using XLWorkbook workbook = wb;
		// Prefers the sheet whose trimmed name equals the template's data-sheet name; otherwise
		// takes the first sheet other than the sample, help and lists sheets that has a
		// recognizable header in its first ten rows, and throws when there is none.
		IXLWorksheet ws = workbook.Worksheets.FirstOrDefault((IXLWorksheet w) => w.Name.Trim() == daa.hnb.aqO());
		if (ws == null)
		{
			ws = workbook.Worksheets.FirstOrDefault((IXLWorksheet w) => w.Name.Trim() != daa.hnb.cip() && w.Name.Trim() != daa.hnb.ciQ() && w.Name.Trim() != daa.hnb.ciq() && FindHeaderRow(w) > 0) ?? throw new InvalidOperationException(daa.hnb.BeR());
		}
		// A note tells the user which other sheet was read.
		if (ws.Name.Trim() != daa.hnb.aqO())
		{
			notes.Add(daa.hnb.Ber() + ws.Name + daa.hnb.kC());
		}
		// A sheet with no used cells gives an empty grid, which MapRows turns into no rows.
		IXLRange range = ws.RangeUsed();
		if (range == null)
		{
			return new List<List<string>>();
		}
		int lastRow = range.LastRow().RowNumber();
		int lastCol = range.LastColumn().ColumnNumber();
		// Reading starts at the detected header row, so title rows above it are ignored; when the
		// preferred sheet has no recognizable header, row 1 is taken as the header and MapRows
		// rejects it if it lacks a name column.
		int headerRow = Math.Max(1, FindHeaderRow(ws));
		List<List<string>> grid = new List<List<string>>();
		for (int rnum = headerRow; rnum <= lastRow; rnum++)
		{
			// Every row is read up to the last used column, so all rows have equal length and
			// column positions line up with the header.
			List<string> cells = new List<string>(lastCol);
			for (int c = 1; c <= lastCol; c++)
			{
				cells.Add(CellText(ws.Cell(rnum, c)));
			}
			grid.Add(cells);
		}
		return grid;
	}

	/// <summary>
	/// Scans at most the first 10 rows and 60 columns and returns the first 1-based row holding a
	/// cell that maps to the BeS key or the Bes key, the two name keys MapRows needs; returns 0
	/// when none is found or the sheet is empty.
	/// </summary>
	private static int FindHeaderRow(IXLWorksheet w)
	{
		IXLRange used = w.RangeUsed();
		if (used == null)
		{
			return 0;
		}
		int maxR = Math.Min(used.LastRow().RowNumber(), 10);
		int maxC = Math.Min(used.LastColumn().ColumnNumber(), 60);
		for (int r = 1; r <= maxR; r++)
		{
			for (int c = 1; c <= maxC; c++)
			{
				string k = KeyOfHeader(w.Cell(r, c).GetString());
				if (k == daa.hnb.BeS() || k == daa.hnb.Bes())
				{
					return r;
				}
			}
		}
		return 0;
	}

	/// <summary>
	/// Converts a cell to the text the rest of the import expects. Dates use the DF format in the
	/// invariant culture; numbers within 1e-9 of a whole value print without decimals, so
	/// 771234567.0 becomes 771234567; booleans map to one of two fixed values; anything else is
	/// trimmed text. Any read error falls back to the cell's trimmed string.
	/// </summary>
	private static string CellText(IXLCell cell)
	{
		try
		{
			double n;
			switch (cell.DataType)
			{
			case XLDataType.DateTime:
			{
				DateTime d = cell.GetDateTime();
				return d.ToString(daa.hnb.DF(), CultureInfo.InvariantCulture);
			}
			case XLDataType.Number:
				n = cell.GetDouble();
				if (Math.Abs(n - Math.Round(n)) < 1E-09)
				{
					return ((long)Math.Round(n)).ToString(CultureInfo.InvariantCulture);
				}
				return n.ToString(CultureInfo.InvariantCulture);
			case XLDataType.Boolean:
				if (!cell.GetBoolean())
				{
					return daa.hnb.Fg();
				}
				return daa.hnb.pc();
			default:
				return cell.GetString().Trim();
			}
		}
		catch
		{
			return cell.GetString().Trim();
		}
	}

	/// <summary>
	/// Decodes the whole upload as strict UTF-8; if any byte sequence is invalid, it decodes again
	/// with Windows code page 1256 and adds a note. The code pages provider must be registered
	/// before .NET Core can return that encoding.
	/// </summary>
	private static List<List<string>> ReadCsv(Stream stream, List<string> notes)
	{
		using MemoryStream ms = new MemoryStream();
		stream.CopyTo(ms);
		byte[] bytes = ms.ToArray();
		string text;
		try
		{
			text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
		}
		catch (DecoderFallbackException)
		{
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			text = Encoding.GetEncoding(1256).GetString(bytes);
			notes.Add(daa.hnb.BeT());
		}
		// Removes a leading byte order mark, such as the one BuildCsvTemplate writes.
		text = text.TrimStart('\uFEFF');
		// The delimiter comes from the first line only: semicolon if it has more semicolons than
		// commas, else tab if it has more tabs than commas, else comma. A first line a;b;c,d has 2
		// semicolons to 1 comma and selects semicolon.
		string first = text.Split('\n').FirstOrDefault() ?? daa.hnb.cr();
		char delimiter = ((first.Count((char c) => c == ';') > first.Count((char c) => c == ',')) ? ';' : ((first.Count((char c) => c == '\t') > first.Count((char c) => c == ',')) ? '\t' : ','));
		List<List<string>> rows = new List<List<string>>();
		List<string> cur = new List<string>();
		StringBuilder cell = new StringBuilder();
		bool quoted = false;
		// Character-by-character parser. Inside quotes, a doubled quote adds one quote and a
		// single quote ends quoting, while delimiters and line breaks are kept as text, so quoted
		// cells may span lines. Outside quotes, a quote starts quoting without being stored, the
		// delimiter ends a cell, a line feed ends the row and a carriage return is dropped.
		for (int i = 0; i < text.Length; i++)
		{
			char ch = text[i];
			if (quoted)
			{
				if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"')
				{
					cell.Append('"');
					i++;
				}
				else if (ch == '"')
				{
					quoted = false;
				}
				else
				{
					cell.Append(ch);
				}
				continue;
			}
			if (ch == '"')
			{
				quoted = true;
				continue;
			}
			if (ch == delimiter)
			{
				// Cells are trimmed when closed, so spaces around quoted text are removed as well.
				cur.Add(cell.ToString().Trim());
				cell.Clear();
				continue;
			}
			if (ch == '\n')
			{
				cur.Add(cell.ToString().Trim());
				cell.Clear();
				rows.Add(cur);
				cur = new List<string>();
				continue;
			}
			if (ch == '\r')
			{
				continue;
			}
			cell.Append(ch);
		}
		// Adds the last row when the text does not end with a line feed; after a final line feed
		// both the cell and the row are empty, so no blank row is added.
		if (cell.Length > 0 || cur.Count > 0)
		{
			cur.Add(cell.ToString().Trim());
			rows.Add(cur);
		}
		return rows;
	}

	/// <summary>
	/// Normalizes a header for lookup: replaces aaZ with Db and removes NU, cuts from the first
	/// opening parenthesis unless it is the first character, applies NormalizeArabicText, removes
	/// Ns, splits on spaces, drops the two-character BFd prefix from words longer than three
	/// characters, then joins with Db. Headers and aliases pass through the same steps, so only
	/// their normalized forms need to agree.
	/// </summary>
	private static string NormHeader(string h)
	{
		string s = (h ?? daa.hnb.cr()).Replace(daa.hnb.aaZ(), daa.hnb.Db()).Replace(daa.hnb.NU(), daa.hnb.cr());
		int p = s.IndexOf('(');
		if (p > 0)
		{
			s = s.Substring(0, p);
		}
		return string.Join(daa.hnb.Db(), StudentService.NormalizeArabicText(s).Replace(daa.hnb.Ns(), daa.hnb.cr()).Split(new char[1] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
			.Select((string t) => (!t.StartsWith(daa.hnb.BFd()) || t.Length <= 3) ? t : t.Substring(2)));
	}

	/// <summary>
	/// Each column header is stored with the indexer, replacing any alias added earlier under the
	/// same text; aliases use TryAdd, so the first column claiming an alias keeps it. The five
	/// fixed entries after the loop overwrite whatever was there and map name-part headers to the
	/// four part keys MapRows joins, with two spellings sharing the last key.
	/// </summary>
	private static Dictionary<string, string> BuildHeaderIndex()
	{
		Dictionary<string, string> dict = new Dictionary<string, string>();
		foreach (Col c in Columns)
		{
			dict[NormHeader(c.Header)] = c.Key;
			foreach (string a in c.Aliases)
			{
				dict.TryAdd(NormHeader(a), c.Key);
			}
		}
		dict[NormHeader(daa.hnb.Bet())] = daa.hnb.Bes();
		dict[NormHeader(daa.hnb.BeU())] = daa.hnb.Beu();
		dict[NormHeader(daa.hnb.BeV())] = daa.hnb.Bev();
		dict[NormHeader(daa.hnb.BeW())] = daa.hnb.Bew();
		dict[NormHeader(daa.hnb.BeX())] = daa.hnb.Bew();
		return dict;
	}

	/// <summary>
	/// Returns the column key for a raw header, or null when its normalized form is not in
	/// HeaderIndex.
	/// </summary>
	private static string KeyOfHeader(string header)
	{
		if (!HeaderIndex.TryGetValue(NormHeader(header), out var value))
		{
			return null;
		}
		return value;
	}

	/// <summary>
	/// Takes the first grid row as the header and builds ImportRow records from the rest. Blank
	/// header cells are ignored, unknown ones are gathered into a single note, and when two headers
	/// map to the same key the leftmost column wins. A file with neither the full-name key nor the
	/// first name-part key throws.
	/// </summary>
	private static List<ImportRow> MapRows(List<List<string>> grid, List<string> notes)
	{
		if (grid.Count == 0)
		{
			return new List<ImportRow>();
		}
		List<string> header = grid[0];
		Dictionary<string, int> idx = new Dictionary<string, int>();
		List<string> unknown = new List<string>();
		for (int c = 0; c < header.Count; c++)
		{
			if (string.IsNullOrWhiteSpace(header[c]))
			{
				continue;
			}
			string key = KeyOfHeader(header[c]);
			if (key == null)
			{
				unknown.Add(header[c].Trim());
			}
			else
			{
				idx.TryAdd(key, c);
			}
		}
		if (!idx.ContainsKey(daa.hnb.BeS()) && !idx.ContainsKey(daa.hnb.Bes()))
		{
			throw new InvalidOperationException(daa.hnb.Bex());
		}
		if (unknown.Count > 0)
		{
			notes.Add(daa.hnb.BeY() + string.Join(daa.hnb.cu(), unknown) + daa.hnb.iF());
		}
		List<ImportRow> rows = new List<ImportRow>();
		for (int rnum = 1; rnum < grid.Count; rnum++)
		{
			List<string> cells = grid[rnum];
			// Rows whose cells are all blank are skipped without a message.
			if (cells.All(string.IsNullOrWhiteSpace))
			{
				continue;
			}
			// A full-name column wins; otherwise the four name-part columns are joined in order,
			// skipping blank parts.
			string name = Get(cells, daa.hnb.BeS());
			if (name == null)
			{
				name = string.Join(daa.hnb.Db(), (from p in new string[4]
					{
						Get(cells, daa.hnb.Bes()),
						Get(cells, daa.hnb.Beu()),
						Get(cells, daa.hnb.Bev()),
						Get(cells, daa.hnb.Bew())
					}
					where !string.IsNullOrWhiteSpace(p)
					select p).ToArray());
			}
			string fullName = name;
			// RowNum is the grid index plus one, so the first data row is 2; it matches the sheet
			// row only when the header sits on row 1. Student and guardian names have runs of
			// spaces collapsed, both phones pass through CleanPhone, and an empty joined name
			// becomes null.
			rows.Add(new ImportRow(rnum + 1, (!string.IsNullOrWhiteSpace(fullName)) ? CollapseSpaces(fullName) : null, Get(cells, daa.hnb.BeI()), Get(cells, daa.hnb.Bey()), Get(cells, daa.hnb.BeN()), Get(cells, daa.hnb.BeM()), Get(cells, daa.hnb.Ben()), (Get(cells, daa.hnb.BeZ()) is { } guardian) ? CollapseSpaces(guardian) : null, CleanPhone(Get(cells, daa.hnb.Bez())), Get(cells, daa.hnb.Bej()), Get(cells, daa.hnb.Wt()), CleanPhone(Get(cells, daa.hnb.eF())), Get(cells, daa.hnb.BFA()), Get(cells, daa.hnb.BFa()), Get(cells, daa.hnb.BFB()), Get(cells, daa.hnb.BFb()), Get(cells, daa.hnb.BFC()), Get(cells, daa.hnb.eG()), Get(cells, daa.hnb.BFc()), Get(cells, daa.hnb.Bek()), Get(cells, daa.hnb.eA())));
		}
		return rows;

		// Trimmed value of a column by key, or null when the column is absent, the row is shorter
		// than the column index, or the cell is blank.
		string Get(List<string> row, string key)
		{
			if (!idx.TryGetValue(key, out int i) || i >= row.Count || string.IsNullOrWhiteSpace(row[i]))
			{
				return null;
			}
			return row[i].Trim();
		}
	}

	/// <summary>
	/// Splits on spaces with empty entries removed and joins with Db, so repeated spaces collapse;
	/// other whitespace such as tabs is not split on.
	/// </summary>
	private static string CollapseSpaces(string s)
	{
		return string.Join(daa.hnb.Db(), s.Split(new char[1] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
	}

	/// <summary>
	/// Normalizes a phone to ASCII digits. Values matching IsScientific are returned as typed so
	/// validation can report them. After the aAw prefix the first five characters are replaced by
	/// Fg; after the aAW prefix, with at least 12 digits, the first three are. A 10-digit number
	/// starting with 7 then gets Fg put in front. When fewer than 7 digits remain, the trimmed
	/// original is returned instead.
	/// </summary>
	private static string CleanPhone(string p)
	{
		if (string.IsNullOrWhiteSpace(p))
		{
			return null;
		}
		string raw = p.Trim();
		if (IsScientific(raw))
		{
			return raw;
		}
		string digits = new string((from c in raw
			where char.IsDigit(c)
			select StudentService.AsciiDigit(c)).ToArray());
		if (digits.StartsWith(daa.hnb.aAw()))
		{
			digits = daa.hnb.Fg() + digits.Substring(5);
		}
		else if (digits.StartsWith(daa.hnb.aAW()) && digits.Length >= 12)
		{
			digits = daa.hnb.Fg() + digits.Substring(3);
		}
		if (digits.Length == 10 && digits.StartsWith('7'))
		{
			digits = daa.hnb.Fg() + digits;
		}
		if (digits.Length < 7)
		{
			return raw;
		}
		return digits;
	}

	/// <summary>
	/// True when the trimmed value matches the BFD pattern; null gives false. CleanPhone keeps
	/// matching values out of normalization and ValidateAsync reports them as problems.
	/// </summary>
	private static bool IsScientific(string v)
	{
		if (v != null)
		{
			return Regex.IsMatch(v.Trim(), daa.hnb.BFD());
		}
		return false;
	}

	/// <summary>
	/// Converts Arabic-Indic digits U+0660 to U+0669 to ASCII (U+0662, code 1634, gives 48 + 1634 -
	/// 1632 = 50, the digit 2), then tries DateFormats exactly. Failing that, a number strictly
	/// between 20000 and 80000 is read as a spreadsheet serial date through DateTime.FromOADate.
	/// The time part is dropped, and blank or unparsable input gives null.
	/// </summary>
	private static DateTime? ParseDate(string v)
	{
		if (string.IsNullOrWhiteSpace(v))
		{
			return null;
		}
		string s = v.Trim();
		s = new string(s.Select((char c) => (c >= '\u0660' && c <= '\u0669') ? ((char)(48 + c - 1632)) : c).ToArray());
		if (DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
		{
			return d.Date;
		}
		if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double n) && n > 20000.0 && n < 80000.0)
		{
			return DateTime.FromOADate(n).Date;
		}
		return null;
	}

	/// <summary>
	/// Finds a year with the cja query, passing the given id or DBNull when none is given; no row
	/// means no year and an empty structure. Otherwise the cjB query's flat rows are grouped into
	/// stage, grade, class and section in order of first appearance. A row with a null section
	/// still creates its class, which may then hold no sections, and a null section name becomes
	/// the cr value.
	/// </summary>
	public async Task<((int YearID, string Name)? Year, IReadOnlyList<ImportStructureStage> Stages)> LoadStructureAsync(int? yearId)
	{
		await using DbConnection cn = _db.CreateConnection();
		await cn.OpenAsync();
		(int YearID, string Name)? year;
		await using (DbCommand cmd = cn.CreateCommand(daa.hnb.cja()))
		{
			cmd.Parameters.AddWithValue(daa.hnb.BgN(), yearId.HasValue ? yearId.Value : DBNull.Value);
			await using DbDataReader reader = await cmd.ExecuteReaderAsync();
			year = (await reader.ReadAsync()) ? (DbRows.Int(reader, daa.hnb.Sv()), DbRows.Text(reader, daa.hnb.SW())) : null;
		}
		if (!year.HasValue)
		{
			return (null, Array.Empty<ImportStructureStage>());
		}
		List<(int Stage, string StageName, int Grade, string GradeName, int Class, string ClassName, int? Section, string SectionName, string SectionCode)> rows = new List<(int, string, int, string, int, string, int?, string, string)>();
		await using (DbCommand cmd2 = cn.CreateCommand(daa.hnb.cjB()))
		{
			cmd2.Parameters.AddWithValue(daa.hnb.BgN(), year.Value.YearID);
			await using DbDataReader reader = await cmd2.ExecuteReaderAsync();
			while (await reader.ReadAsync())
			{
				rows.Add((Stage: DbRows.Int(reader, daa.hnb.SX()), StageName: DbRows.Text(reader, daa.hnb.Sx()), Grade: DbRows.Int(reader, daa.hnb.SY()), GradeName: DbRows.Text(reader, daa.hnb.Sy()), Class: DbRows.Int(reader, daa.hnb.BaW()), ClassName: DbRows.Text(reader, daa.hnb.bWX()), Section: reader.IsDBNull(reader.GetOrdinal(daa.hnb.Baw())) ? (null) : new int?(DbRows.Int(reader, daa.hnb.Baw())), SectionName: reader.IsDBNull(reader.GetOrdinal(daa.hnb.bJk())) ? null : DbRows.Text(reader, daa.hnb.bJk()), SectionCode: reader.IsDBNull(reader.GetOrdinal(daa.hnb.CiJ())) ? null : DbRows.Text(reader, daa.hnb.CiJ())));
			}
		}
		List<ImportStructureStage> stages = rows
			.GroupBy(x => (x.Stage, x.StageName))
			.Select(sg => new ImportStructureStage(sg.Key.Stage, sg.Key.StageName, sg
				.GroupBy(x => (x.Grade, x.GradeName))
				.Select(gg => new ImportStructureGrade(gg.Key.Grade, gg.Key.GradeName, gg
					.GroupBy(x => (x.Class, x.ClassName))
					.Select(cg => new ImportStructureClass(cg.Key.Class, cg.Key.ClassName, cg
						.Where(x => x.Section.HasValue)
						.Select(x => new ImportStructureSection(x.Section.Value, x.SectionName ?? daa.hnb.cr(), x.SectionCode))
						.ToList()))
					.ToList()))
				.ToList()))
			.ToList();
		return (year, stages);
	}

	/// <summary>
	/// Breaks text into a set of comparable words: NormalizeArabicText, NU removed, three
	/// separators turned into Db, then split on spaces. Each word loses the BFd prefix and then the
	/// BFE prefix when longer than three characters, and a trailing heh when longer than two; five
	/// fixed words are dropped. As a set, word order and repeats don't matter.
	/// </summary>
	private static HashSet<string> Tokens(string text)
	{
		HashSet<string> set = new HashSet<string>();
		string[] words = StudentService.NormalizeArabicText(text).Replace(daa.hnb.NU(), daa.hnb.cr()).Replace(daa.hnb.uS(), daa.hnb.Db())
			.Replace(daa.hnb.De(), daa.hnb.Db())
			.Replace(daa.hnb.aZj(), daa.hnb.Db())
			.Split(new char[1] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
		foreach (string w in words)
		{
			string x = ((w.StartsWith(daa.hnb.BFd()) && w.Length > 3) ? w.Substring(2) : w);
			if (x.StartsWith(daa.hnb.BFE()) && x.Length > 3)
			{
				x = x.Substring(2);
			}
			if (x.EndsWith('ه') && x.Length > 2)
			{
				x = x.Substring(0, x.Length - 1);
			}
			if (!(x == daa.hnb.BFe()) && !(x == daa.hnb.BFF()) && !(x == daa.hnb.dy()) && !(x == daa.hnb.BFf()) && !(x == daa.hnb.BFG()))
			{
				set.Add(x);
			}
		}
		return set;
	}

	/// <summary>
	/// Reduces a section name to a key: its tokens joined, trimmed and lowercased. An exact Latin
	/// entry or a whole number from 1 to 10 becomes the Abjad entry at that position, so 3 and the
	/// third Latin entry both give Abjad[2]; any other text is itself the key.
	/// </summary>
	private static string SectionKey(string name)
	{
		string n = string.Join(daa.hnb.Db(), Tokens(name)).Trim().ToLowerInvariant();
		int li = Array.IndexOf(Latin, n);
		if (li >= 0)
		{
			return Abjad[li];
		}
		if (int.TryParse(n, out var i) && i >= 1 && i <= 10)
		{
			return Abjad[i - 1];
		}
		return n;
	}

	/// <summary>
	/// Finds the one grade that the grade and stage text describe. A blank grade gives all nulls
	/// with no problem; no match or a tie between best matches gives a problem text; otherwise the
	/// grade and its stage name.
	/// </summary>
	private static (ImportStructureGrade Grade, string Stage, string Problem) ResolveGrade(IReadOnlyList<ImportStructureStage> stages, string gradeText, string stageText)
	{
		HashSet<string> g = Tokens(gradeText);
		if (g.Count == 0)
		{
			return (null, null, null);
		}
		HashSet<string> st = Tokens(stageText);
		List<(ImportStructureGrade G, string Stage, int Score)> cands = new List<(ImportStructureGrade, string, int)>();
		foreach (ImportStructureStage s in stages)
		{
			HashSet<string> sTokens = Tokens(s.StageName);
			// With stage text given, a stage is skipped unless all the text's words are in its
			// name or the two share at least one word.
			if (st.Count != 0 && !st.IsSubsetOf(sTokens) && !sTokens.Overlaps(st))
			{
				continue;
			}
			foreach (ImportStructureGrade g2 in s.Grades)
			{
				HashSet<string> gTokens = Tokens(g2.GradeName);
				HashSet<string> combo = new HashSet<string>(gTokens);
				combo.UnionWith(sTokens);
				// A grade matches when every word of the grade text is in the grade name or its
				// stage name. The score counts the extra words, plus one if stage words were
				// needed: text {a,b} against grade {a,b} in stage {s} scores 3 - 2 + 0 = 1,
				// against grade {a,b,c} in the same stage 4 - 2 + 0 = 2, so the closer grade wins.
				if (g.IsSubsetOf(combo))
				{
					cands.Add((G: g2, Stage: s.StageName, Score: combo.Count - g.Count + ((!g.IsSubsetOf(gTokens)) ? 1 : 0)));
				}
			}
		}
		if (cands.Count == 0)
		{
			return (null, null, daa.hnb.BFg() + gradeText + daa.hnb.BFH());
		}
		// Only the lowest score counts; two grades tying on it give an ambiguity problem listing
		// each grade with its stage.
		int best = cands.Min(c => c.Score);
		List<(ImportStructureGrade G, string Stage, int Score)> top = cands.Where(c => c.Score == best).ToList();
		if (top.Count > 1)
		{
			return (null, null, $"{daa.hnb.BFg()}{gradeText}{daa.hnb.BFh()}{string.Join(daa.hnb.cu(), top.Select(t => t.G.GradeName + daa.hnb.gr() + t.Stage))}{daa.hnb.BFI()}");
		}
		return (top[0].G, top[0].Stage, null);
	}

	/// <summary>
	/// Checks rows against the database without writing. Problems that concern the whole import go
	/// into blocking, are added to the notes and copied into every row. Each row then gets
	/// problems, at most one duplicate message and warnings, and a status chosen in that order of
	/// severity.
	/// </summary>
	public async Task<ImportValidation> ValidateAsync(IReadOnlyList<ImportRow> rows, ImportOptions opt, IReadOnlyList<string> fileNotes = null)
	{
		var (year, stages) = await LoadStructureAsync(opt.YearId);
		List<string> notes = new List<string>(fileNotes ?? Array.Empty<string>());
		List<string> blocking = new List<string>();
		// Outside the agu mode a year is required, and the cjC scalar returning 1 for it blocks
		// the import with the year name in the message; a missing result counts as 0.
		if (opt.Mode != daa.hnb.agu())
		{
			if (!year.HasValue)
			{
				blocking.Add(daa.hnb.cjb());
			}
			else
			{
				(int YearID, string Name) yy = year.Value;
				await using (DbConnection yc = _db.CreateConnection())
				{
					await yc.OpenAsync();
					await using DbCommand cmdY = yc.CreateCommand(daa.hnb.cjC());
					cmdY.Parameters.AddWithValue(daa.hnb.BgN(), yy.YearID);
					if (Convert.ToInt32(await cmdY.ExecuteScalarAsync() ?? (0)) == 1)
					{
						blocking.Add(daa.hnb.bvX() + yy.Name + daa.hnb.cjc());
					}
				}
			}
		}
		List<(ImportStructureStage Stage, ImportStructureGrade Grade, ImportStructureClass Class)> gradeList = (from s in stages
			from g in s.Grades
			from c in g.Classes
			select (Stage: s, Grade: g, Class: c)).ToList();
		(ImportStructureStage Stage, ImportStructureGrade Grade, ImportStructureClass Class)? fixedClass = null;
		// In the BXv mode every row goes to opt.ClassId. An id not found in the loaded structure
		// blocks the import; without a year, the missing-year block already covers it.
		if (opt.Mode == daa.hnb.BXv())
		{
			var found = gradeList.FirstOrDefault(c => c.Class.ClassID == opt.ClassId);
			if (found.Class != null)
			{
				fixedClass = found;
			}
			else if (year.HasValue)
			{
				blocking.Add(daa.hnb.cjD());
			}
		}
		// Plans are loaded unless FeePlanMode is agu. In the BXv plan mode the chosen id must be
		// among the active plans, or every row is blocked.
		List<FeePlanListItem> plans = ((!(opt.FeePlanMode == daa.hnb.agu())) ? (await _feePlans.GetFeePlansAsync()).Where((FeePlanListItem p) => p.IsActive).ToList() : new List<FeePlanListItem>());
		FeePlanListItem chosenPlan = ((opt.FeePlanMode == daa.hnb.BXv()) ? plans.FirstOrDefault((FeePlanListItem p) => p.FeePlanID == opt.FeePlanId) : null);
		if (opt.FeePlanMode == daa.hnb.BXv() && chosenPlan == null)
		{
			blocking.Add(daa.hnb.cjd());
		}
		notes.AddRange(blocking);
		// Existing students, guardians by normalized phone and section seats are read on one
		// connection. Student codes compare case-insensitively, and for a phone shared by several
		// guardian rows the first one read is kept.
		List<Existing> existing = new List<Existing>();
		Dictionary<string, (string Name, int OtherStudents)> guardiansByPhone = new Dictionary<string, (string, int)>();
		HashSet<string> codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		Dictionary<int, (int Capacity, int Count, string Label)> seats = new Dictionary<int, (int, int, string)>();
		await using (DbConnection c2 = _db.CreateConnection())
		{
			await c2.OpenAsync();
			await using (DbCommand cmd2 = c2.CreateCommand(daa.hnb.cjE()))
			{
				await using DbDataReader reader = await cmd2.ExecuteReaderAsync();
				while (await reader.ReadAsync())
				{
					string code = DbRows.Text(reader, daa.hnb.Wt());
					codes.Add(code);
					string np = StudentService.NormalizePhone(DbRows.Text(reader, daa.hnb.cje()));
					// Each record keeps the values the duplicate lookups below key on, plus the
					// code, name and national id used in messages.
					existing.Add(new Existing(reader.IsDBNull(0) ? daa.hnb.cr() : DbRows.Text(reader, daa.hnb.cjF()), np, DbRows.Text(reader, daa.hnb.cjf()), code, DbRows.Text(reader, daa.hnb.bKD()), reader.IsDBNull(reader.GetOrdinal(daa.hnb.BFC())) ? null : DbRows.Text(reader, daa.hnb.BFC())));
				}
			}
			await using (DbCommand cmd3 = c2.CreateCommand(daa.hnb.cjG()))
			{
				await using DbDataReader reader = await cmd3.ExecuteReaderAsync();
				while (await reader.ReadAsync())
				{
					string p2 = StudentService.NormalizePhone(DbRows.Text(reader, daa.hnb.bKj()));
					if (!string.IsNullOrEmpty(p2))
					{
						guardiansByPhone.TryAdd(p2, (Name: DbRows.Text(reader, daa.hnb.BeS()), OtherStudents: DbRows.Int(reader, daa.hnb.BYK())));
					}
				}
			}
			await using (DbCommand cmd4 = c2.CreateCommand(daa.hnb.cjg()))
			{
				await using DbDataReader reader = await cmd4.ExecuteReaderAsync();
				while (await reader.ReadAsync())
				{
					// Keyed by section id; the count is raised below as rows of this batch take
					// seats.
					seats[DbRows.Int(reader, daa.hnb.Baw())] = (Capacity: DbRows.Int(reader, daa.hnb.Cib()), Count: DbRows.Int(reader, daa.hnb.cjH()), Label: DbRows.Text(reader, daa.hnb.bJk()));
				}
			}
		}
		// Lookups for the duplicate tests; records whose phone equals the cr value are left out of
		// the phone-based ones, and national ids compare trimmed and uppercased.
		ILookup<(string, string), Existing> byNameGuardian = existing.Where((Existing e) => e.NormGuardianPhone != daa.hnb.cr()).ToLookup((Existing e) => (e.NormName, e.NormGuardianPhone));
		ILookup<(string, string), Existing> byNamePhone = existing.Where((Existing e) => e.NormPhone != daa.hnb.cr()).ToLookup((Existing e) => (e.NormName, e.NormPhone));
		ILookup<string, Existing> byNid = (from e in existing
			where !string.IsNullOrWhiteSpace(e.NationalID)
			select e).ToLookup((Existing e) => e.NationalID.Trim().ToUpperInvariant());
		ILookup<string, Existing> byName = existing.ToLookup((Existing e) => e.NormName);
		// batchKeys maps each name key to the first row that used it and batchCodes holds codes
		// seen so far, so repeats inside the file are caught as well as clashes with the database.
		Dictionary<string, int> batchKeys = new Dictionary<string, int>();
		HashSet<string> batchCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		List<ImportRowResult> results = new List<ImportRowResult>();
		foreach (ImportRow row in rows)
		{
			// Every row starts with the import-wide problems, so a blocked import marks all rows
			// as errors.
			List<string> problems = new List<string>(blocking);
			List<string> warnings = new List<string>();
			string fullName = row.FullName?.Trim() ?? daa.hnb.cr();
			// A missing name is a problem; a name of one word is only a warning.
			if (fullName.Length == 0)
			{
				problems.Add(daa.hnb.cjh());
			}
			else if (fullName.Split(new char[1] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length < 2)
			{
				warnings.Add(daa.hnb.cjI());
			}
			// An unknown gender is a problem but an unknown relation only a warning; blank values
			// pass both.
			MapGender(row.Gender, out var bad);
			if (bad)
			{
				problems.Add(daa.hnb.cji() + row.Gender + daa.hnb.cjJ());
			}
			string relation = MapRelation(row.Relation, out var badRel);
			if (badRel)
			{
				warnings.Add(daa.hnb.cjj() + row.Relation + daa.hnb.cjK());
			}
			// A date that is given but can't be parsed is a problem; an absent one is not.
			DateTime? birth = ParseDate(row.BirthDate);
			if (row.BirthDate != null && !birth.HasValue)
			{
				problems.Add(daa.hnb.cjk() + row.BirthDate + daa.hnb.cjL());
			}
			DateTime? enrollDate = ParseDate(row.EnrollmentDate);
			if (row.EnrollmentDate != null && !enrollDate.HasValue)
			{
				problems.Add(daa.hnb.cjl() + row.EnrollmentDate + daa.hnb.cjM());
			}
			// An enrolment date more than 60 days after today only warns.
			if (enrollDate.HasValue && enrollDate.GetValueOrDefault() > DateTime.Today.AddDays(60.0))
			{
				warnings.Add(daa.hnb.cjm());
			}
			string guardianName = row.GuardianName;
			// With DeriveGuardian on, a blank guardian name is taken from the student's name when
			// the relation is blank or maps to BFQ, and the derived name is shown as a warning.
			if (string.IsNullOrWhiteSpace(guardianName) && opt.DeriveGuardian && fullName.Length > 0 && (relation == null || relation == daa.hnb.BFQ()))
			{
				guardianName = DeriveGuardianName(fullName);
				if (guardianName != null)
				{
					warnings.Add(daa.hnb.cjN() + guardianName + daa.hnb.kC());
				}
			}
			// dupKind describes the guardian link shown in the preview: an existing guardian found
			// by phone, with the number of other students when above 0, or else a new guardian by
			// name.
			string dupKind = null;
			(string Value, string Label)[] idFields = new (string, string)[4]
			{
				(row.GuardianPhone, daa.hnb.BfS()),
				(row.Phone, daa.hnb.Bfx()),
				(row.NationalID, daa.hnb.cjn()),
				(row.StudentCode, daa.hnb.Bfv())
			};
			// Any of the four identifier fields matching IsScientific is a problem, since
			// CleanPhone left it as typed.
			foreach (var (v, l) in idFields)
			{
				if (IsScientific(v))
				{
					problems.Add(l + daa.hnb.Bhd() + v + daa.hnb.cjO());
				}
			}
			// Such a guardian phone gets the cr value instead of a normalized phone; the length
			// check and guardian lookup only run when gPhone is non-empty, and lengths outside 10
			// to 11 only warn.
			string gPhone = (IsScientific(row.GuardianPhone) ? daa.hnb.cr() : StudentService.NormalizePhone(row.GuardianPhone));
			if (gPhone.Length > 0)
			{
				if (gPhone.Length < 10 || gPhone.Length > 11)
				{
					warnings.Add(daa.hnb.cjo() + row.GuardianPhone + daa.hnb.cjP());
				}
				if (guardiansByPhone.TryGetValue(gPhone, out (string Name, int OtherStudents) gx))
				{
					dupKind = daa.hnb.cjp() + gx.Name + ((gx.OtherStudents > 0) ? $"{daa.hnb.cjQ()}{gx.OtherStudents}{daa.hnb.cjq()}" : daa.hnb.cr());
				}
			}
			if (dupKind == null && !string.IsNullOrWhiteSpace(guardianName))
			{
				dupKind = daa.hnb.cjR() + guardianName;
			}
			string stuPhone = row.Phone;
			if (stuPhone != null && !IsScientific(stuPhone))
			{
				// For the student's phone an empty normalized value passes, while lengths from 1
				// to 9 or above 11 warn.
				int phoneLength = StudentService.NormalizePhone(stuPhone).Length;
				if ((phoneLength > 0 && phoneLength < 10) || phoneLength > 11)
				{
					warnings.Add(daa.hnb.cjr() + stuPhone + daa.hnb.cjP());
				}
			}
			// Runs the same input check StudentService applies, passing cjS in place of an empty
			// name, which is already a problem above.
			string problem = StudentService.StudentInputProblem(fullName.Length > 0 ? fullName : daa.hnb.cjS(), birth, row.Phone, guardianName, row.GuardianPhone, row.StudentCode);
			if (problem != null)
			{
				problems.Add(problem);
			}
			// The national id is capped at 50 characters.
			if ((row.NationalID?.Length ?? 0) > 50)
			{
				problems.Add(daa.hnb.cjs());
			}
			(string Value, string Label)[] lengthFields = new (string, string)[4]
			{
				(row.MotherName, daa.hnb.BGb()),
				(row.ExamNumber, daa.hnb.BGe()),
				(row.RegistryNumber, daa.hnb.BGg()),
				(row.BirthPlace, daa.hnb.BGC())
			};
			// Limits are chosen by label: 120 characters for the birth place, 150 for the mother's
			// name and 40 for the exam and registry numbers.
			foreach (var (val, label) in lengthFields)
			{
				if ((val?.Length ?? 0) > ((label == daa.hnb.BGC()) ? 120 : ((label == daa.hnb.BGb()) ? 150 : 40)))
				{
					problems.Add(label + daa.hnb.cjT());
				}
			}
			// A code already in the database is a problem; otherwise a second use within the file
			// is. A code is recorded for the batch only when it does not clash with the database.
			if (!string.IsNullOrWhiteSpace(row.StudentCode))
			{
				if (codes.Contains(row.StudentCode.Trim()))
				{
					problems.Add(daa.hnb.CNX() + row.StudentCode + daa.hnb.cjt());
				}
				else if (!batchCodes.Add(row.StudentCode.Trim()))
				{
					problems.Add(daa.hnb.CNX() + row.StudentCode + daa.hnb.cjU());
				}
			}
			int? resolvedClassId = null;
			int? resolvedSectionId = null;
			string effClass = null;
			// BXv mode with a known class: the class is fixed, and the label adds the class name
			// only when the grade has more than one class.
			if (opt.Mode == daa.hnb.BXv() && fixedClass.HasValue)
			{
				(ImportStructureStage Stage, ImportStructureGrade Grade, ImportStructureClass Class) fc = fixedClass.Value;
				resolvedClassId = fc.Class.ClassID;
				effClass = fc.Grade.GradeName + ((fc.Grade.Classes.Count > 1) ? (daa.hnb.aCo() + fc.Class.ClassName) : daa.hnb.cr());
				// A section chosen in the options must belong to the fixed class.
				if (opt.SectionMode == daa.hnb.ceJ() && opt.SectionId.HasValue)
				{
					int sid = opt.SectionId.Value;
					ImportStructureSection sec = fc.Class.Sections.FirstOrDefault((ImportStructureSection s) => s.SectionID == sid);
					if (sec == null)
					{
						problems.Add(daa.hnb.CMK());
					}
					else
					{
						resolvedSectionId = sec.SectionID;
						effClass = effClass + daa.hnb.gr() + SectionLabel(sec);
					}
				}
				// With sections taken from the file, a blank section warns and the class is kept
				// without a section; a name or code is compared through SectionKey, so number and
				// letter forms match.
				if (opt.SectionMode == daa.hnb.cJY())
				{
					if (string.IsNullOrWhiteSpace(row.Section))
					{
						warnings.Add(daa.hnb.cju());
					}
					else
					{
						ImportStructureSection match = fc.Class.Sections.FirstOrDefault((ImportStructureSection s) => SectionKey(s.SectionName) == SectionKey(row.Section) || (s.SectionCode != null && SectionKey(s.SectionCode) == SectionKey(row.Section)));
						if (match == null)
						{
							problems.Add($"{daa.hnb.BDa()}{row.Section}{daa.hnb.cjV()}{fc.Grade.GradeName}{daa.hnb.cjv()}{SectionList(fc.Class)}{daa.hnb.iF()}");
						}
						else
						{
							resolvedSectionId = match.SectionID;
							effClass = effClass + daa.hnb.gr() + SectionLabel(match);
						}
					}
				}
				// A grade in the file that resolves to another grade than the fixed one only
				// warns; the fixed class still applies.
				if (!string.IsNullOrWhiteSpace(row.Grade))
				{
					ImportStructureGrade rg = ResolveGrade(stages, row.Grade, row.Stage).Grade;
					if (rg != null && rg.GradeID != fc.Grade.GradeID)
					{
						warnings.Add($"{daa.hnb.cjW()}{row.Grade}{daa.hnb.cjw()}{fc.Grade.GradeName}{daa.hnb.ic()}");
					}
				}
			}
			else if (opt.Mode == daa.hnb.cJY() && year.HasValue)
			{
				// In the cJY mode the class comes from the file; a blank grade only warns and
				// leaves the row without a class.
				if (string.IsNullOrWhiteSpace(row.Grade))
				{
					warnings.Add(daa.hnb.cjX());
				}
				else
				{
					var (grade, _, gradeProblem) = ResolveGrade(stages, row.Grade, row.Stage);
					if (gradeProblem != null)
					{
						problems.Add(gradeProblem);
					}
					else if (grade != null)
					{
						// A grade with one class places the student without needing a section;
						// with several classes the section decides.
						ImportStructureClass cls = ((grade.Classes.Count == 1) ? grade.Classes[0] : null);
						ImportStructureSection sec2 = null;
						if (!string.IsNullOrWhiteSpace(row.Section))
						{
							// A section is matched across all classes of the grade by name or code
							// through SectionKey; when several match, the first in structure order
							// is used with its class.
							List<(ImportStructureClass c, ImportStructureSection s)> match2 = (from c in grade.Classes
								from s in c.Sections
								select (c, s) into x
								where SectionKey(x.s.SectionName) == SectionKey(row.Section) || (x.s.SectionCode != null && SectionKey(x.s.SectionCode) == SectionKey(row.Section))
								select x).ToList();
							if (match2.Count == 0)
							{
								problems.Add($"{daa.hnb.BDa()}{row.Section}{daa.hnb.cjV()}{grade.GradeName}{daa.hnb.cjv()}{string.Join(daa.hnb.cu(), grade.Classes.Select(SectionList))}{daa.hnb.iF()}");
							}
							else
							{
								(cls, sec2) = match2[0];
							}
						}
						else if (grade.Classes.Count > 1)
						{
							// No section while the grade has several classes leaves the class
							// unknown, which is a problem.
							problems.Add($"{daa.hnb.cjx()}{grade.GradeName}{daa.hnb.cjY()}");
						}
						else
						{
							warnings.Add(daa.hnb.cju());
						}
						// Without a class no ids are set and the row gets no class label.
						if (cls != null)
						{
							resolvedClassId = cls.ClassID;
							resolvedSectionId = sec2?.SectionID;
							effClass = grade.GradeName + ((sec2 != null) ? (daa.hnb.gr() + SectionLabel(sec2)) : daa.hnb.cr());
						}
					}
				}
			}
			else if (opt.Mode == daa.hnb.agu())
			{
				// The agu mode gets a fixed label and no class.
				effClass = daa.hnb.cjy();
			}
			// A plan named in the file must match exactly one active plan by normalized name,
			// within the loaded year when there is one; zero or several matches are problems.
			// ExecuteAsync relies on this when it picks the plan with First.
			if (opt.FeePlanMode == daa.hnb.cJY() && !string.IsNullOrWhiteSpace(row.FeePlan))
			{
				string want = StudentService.NormalizeArabicText(row.FeePlan);
				int pn = plans.Where((FeePlanListItem p) => StudentService.NormalizeArabicText(p.PlanName) == want && (!year.HasValue || p.AcademicYearID == year.Value.YearID)).ToList().Count;
				if (pn == 0)
				{
					problems.Add(daa.hnb.cjZ() + row.FeePlan + daa.hnb.cjz());
				}
				else if (pn > 1)
				{
					problems.Add(daa.hnb.cKA() + row.FeePlan + daa.hnb.kC());
				}
			}
			string nName = StudentService.NormalizeArabicText(fullName);
			string nPhone = StudentService.NormalizePhone(row.Phone);
			string dup = null;
			// Duplicate tests run in order and stop at the first hit: name with guardian phone,
			// name with student phone, then national id. A hit marks the row as a duplicate; a
			// match on name alone only warns.
			if (nName.Length > 0)
			{
				Existing hit;
				if (gPhone.Length > 0 && (hit = byNameGuardian[(nName, gPhone)].FirstOrDefault()) != null)
				{
					dup = $"{daa.hnb.cKa()}{hit.Name}{daa.hnb.fa()}{hit.Code}{daa.hnb.ic()}";
				}
				else if (nPhone.Length > 0 && (hit = byNamePhone[(nName, nPhone)].FirstOrDefault()) != null)
				{
					dup = $"{daa.hnb.cKB()}{hit.Name}{daa.hnb.fa()}{hit.Code}{daa.hnb.ic()}";
				}
				else if (!string.IsNullOrWhiteSpace(row.NationalID) && (hit = byNid[row.NationalID.Trim().ToUpperInvariant()].FirstOrDefault()) != null)
				{
					dup = $"{daa.hnb.cKb()}{hit.Name}{daa.hnb.fa()}{hit.Code}{daa.hnb.ic()}";
				}
				else if ((hit = byName[nName].FirstOrDefault()) != null)
				{
					warnings.Add($"{daa.hnb.cKC()}{hit.Name}{daa.hnb.fa()}{hit.Code}{daa.hnb.cKc()}");
				}
				// Batch key: normalized name, the aJs value, then the guardian phone, else the
				// parsed birth date in the qT format, else nothing. Two rows with the same name
				// and neither phone nor birth date share a key; the later one is marked as
				// repeating the first one's row number unless a database duplicate was already
				// found.
				string key = nName + daa.hnb.aJs() + ((gPhone.Length > 0) ? gPhone : (ParseDate(row.BirthDate)?.ToString(daa.hnb.qT()) ?? daa.hnb.cr()));
				if (batchKeys.TryGetValue(key, out var firstRow))
				{
					if (dup == null)
					{
						dup = $"{daa.hnb.cKD()}{firstRow}{daa.hnb.iF()}";
					}
				}
				else
				{
					batchKeys[key] = row.RowNum;
				}
			}
			// Seats are counted only for rows that will be imported, and the count carries across
			// rows: with capacity 30 and 28 taken, the next two rows pass, the second with a
			// full-section warning, and a third becomes a problem.
			if (problems.Count == 0 && dup == null && resolvedSectionId.HasValue && seats.TryGetValue(resolvedSectionId.Value, out (int Capacity, int Count, string Label) seat))
			{
				if (seat.Count + 1 > seat.Capacity)
				{
					problems.Add($"{daa.hnb.BDa()}{seat.Label}{daa.hnb.cKd()}{seat.Count}{daa.hnb.agE()}{seat.Capacity}{daa.hnb.cKE()}");
				}
				else
				{
					seats[resolvedSectionId.Value] = (seat.Capacity, seat.Count + 1, seat.Label);
					if (seat.Count + 1 == seat.Capacity)
					{
						warnings.Add($"{daa.hnb.cKe()}{seat.Label}{daa.hnb.jG()}{seat.Capacity}{daa.hnb.agE()}{seat.Capacity}{daa.hnb.ic()}");
					}
				}
			}
			// Status priority: any problem, then duplicate, then warnings, then clean. Messages
			// list problems first, then the duplicate message, then warnings.
			string status = ((problems.Count > 0) ? daa.hnb.ciR() : ((dup != null) ? daa.hnb.BMJ() : ((warnings.Count <= 0) ? daa.hnb.zx() : daa.hnb.caa())));
			List<string> all = problems.Concat((dup != null) ? new string[1] { dup } : Array.Empty<string>()).Concat(warnings).ToList();
			results.Add(new ImportRowResult(row.RowNum, fullName, status, effClass, dupKind, all, resolvedClassId, resolvedSectionId, null, null));
		}
		// Totals count rows by status; the first number is the count of input rows.
		return new ImportValidation(rows.Count, results.Count((ImportRowResult r) => r.Status == daa.hnb.zx()), results.Count((ImportRowResult r) => r.Status == daa.hnb.caa()), results.Count((ImportRowResult r) => r.Status == daa.hnb.ciR()), results.Count((ImportRowResult r) => r.Status == daa.hnb.BMJ()), rows, results, notes);
	}

	/// <summary>
	/// Column definition used by the template, the help table, the CSV template and header
	/// matching; Aliases are extra header spellings.
	/// </summary>
	private sealed record Col(string Key, string Header, bool Required, string Hint, string Format, string Example, int Width, bool Text, params string[] Aliases);

	/// <summary>
	/// Snapshot of a stored student used only for duplicate tests and their messages.
	/// </summary>
	private sealed record Existing(string NormName, string NormGuardianPhone, string NormPhone, string Code, string Name, string NationalID);

	/// <summary>
	/// Section names of a class for problem messages, or the BFi value when it has none.
	/// </summary>
	private static string SectionList(ImportStructureClass c)
	{
		if (c.Sections.Count <= 0)
		{
			return daa.hnb.BFi();
		}
		return string.Join(daa.hnb.cu(), c.Sections.Select((ImportStructureSection s) => s.SectionName));
	}

	/// <summary>
	/// Display label for a section, prefixed with BFJ unless the name already starts with BFF.
	/// </summary>
	private static string SectionLabel(ImportStructureSection s)
	{
		if (!s.SectionName.TrimStart().StartsWith(daa.hnb.BFF()))
		{
			return daa.hnb.BFJ() + s.SectionName;
		}
		return s.SectionName;
	}

	/// <summary>
	/// Maps gender text, after NormalizeArabicText and trimming, to BCv or BCw from fixed lists
	/// that include 2 and f. Blank gives null without setting bad; any other unmatched text sets
	/// bad.
	/// </summary>
	private static string MapGender(string v, out bool bad)
	{
		bad = false;
		if (string.IsNullOrWhiteSpace(v))
		{
			return null;
		}
		string n = StudentService.NormalizeArabicText(v).Trim();
		if (n == daa.hnb.BFj() || n == daa.hnb.BFK() || n == daa.hnb.BFk() || n == daa.hnb.BFL() || n == daa.hnb.BFl() || n == daa.hnb.pc())
		{
			return daa.hnb.BCv();
		}
		if (n == daa.hnb.BFm() || n == daa.hnb.BFM() || n == "2" || n == "f" || n == daa.hnb.BFN() || n == daa.hnb.BFn() || n == daa.hnb.BFO())
		{
			return daa.hnb.BCw();
		}
		bad = true;
		return null;
	}

	/// <summary>
	/// Same scheme for the guardian relation after removing BFd: two exact lists give BFQ and BFS,
	/// and a third, which also accepts any text containing BFs, gives BFw.
	/// </summary>
	private static string MapRelation(string v, out bool bad)
	{
		bad = false;
		if (string.IsNullOrWhiteSpace(v))
		{
			return null;
		}
		string n = StudentService.NormalizeArabicText(v).Replace(daa.hnb.BFd(), daa.hnb.cr()).Trim();
		if (n == daa.hnb.BFo() || n == daa.hnb.BFP() || n == daa.hnb.BFp())
		{
			return daa.hnb.BFQ();
		}
		if (n == daa.hnb.BFq() || n == daa.hnb.BFR() || n == daa.hnb.BFr())
		{
			return daa.hnb.BFS();
		}
		if (n.Contains(daa.hnb.BFs()) || n == daa.hnb.BFt() || n == daa.hnb.BFU() || n == daa.hnb.BFu() || n == daa.hnb.BFV() || n == daa.hnb.BFv() || n == daa.hnb.BFW() || n == daa.hnb.BFT())
		{
			return daa.hnb.BFw();
		}
		bad = true;
		return null;
	}

	/// <summary>
	/// Drops the student's first word and keeps the rest as the guardian's name: A B C D gives B C
	/// D. With more than two words, when the first is one of three fixed values or the second is in
	/// CompoundTail, two words are dropped, so A B C D gives C D. Returns null when nothing
	/// remains.
	/// </summary>
	private static string DeriveGuardianName(string fullName)
	{
		string[] parts = fullName.Split(new char[1] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
		int skip = 1;
		if (parts.Length > 2 && (parts[0] == daa.hnb.BFX() || parts[0] == daa.hnb.BFx() || parts[0] == daa.hnb.BFY() || CompoundTail.Contains(parts[1])))
		{
			skip = 2;
		}
		if (parts.Length <= skip)
		{
			return null;
		}
		return string.Join(daa.hnb.Db(), parts.Skip(skip));
	}

	/// <summary>
	/// Runs ValidateAsync again on the submitted rows, so statuses reflect the database at
	/// execution time rather than the earlier preview, then creates students one row at a time.
	/// Results line up with req.Rows by index because validation returns one result per row in
	/// order.
	/// </summary>
	public async Task<ImportResult> ExecuteAsync(ImportExecuteRequest req, int userId)
	{
		ImportOptions opt = req.Options ?? new ImportOptions();
		ImportValidation first = await ValidateAsync(req.Rows, opt);
		// Plans and the year are loaded again to build each row's input; the structure itself is
		// not needed here.
		List<FeePlanListItem> plans = (await _feePlans.GetFeePlansAsync()).Where((FeePlanListItem p) => p.IsActive).ToList();
		var (year, _) = await LoadStructureAsync(opt.YearId);
		int created = 0;
		int failed = 0;
		int skipped = 0;
		List<ImportError> errors = new List<ImportError>();
		for (int i = 0; i < first.Results.Count; i++)
		{
			ImportRowResult r = first.Results[i];
			ImportRow row = req.Rows[i];
			// Errors and duplicates are skipped and reported with their first message, or the
			// status text when there is none.
			if (r.Status == daa.hnb.ciR() || r.Status == daa.hnb.BMJ())
			{
				skipped++;
				errors.Add(new ImportError(r.RowNum, r.FullName, r.Messages.FirstOrDefault() ?? daa.hnb.ciR()));
				continue;
			}
			// Outside the mode that skips enrolment, a row that is valid but has no resolved class,
			// for example because its grade was left blank, is dropped without being counted as
			// created, failed or skipped.
			if (!r.ClassId.HasValue && opt.Mode != daa.hnb.agu())
			{
				continue;
			}
			// The plan comes from the file's plan name or from opt.FeePlanId, depending on mode;
			// validation has already turned a missing match into a problem or a block, so First
			// finds one for rows that get here. Any other mode gives no plan.
			FeePlanListItem chosenPlan = ((opt.FeePlanMode == daa.hnb.cJY() && !string.IsNullOrWhiteSpace(row.FeePlan)) ? plans.First((FeePlanListItem p) => StudentService.NormalizeArabicText(p.PlanName) == StudentService.NormalizeArabicText(row.FeePlan) && (!year.HasValue || p.AcademicYearID == year.Value.YearID)) : ((opt.FeePlanMode == daa.hnb.BXv()) ? plans.First((FeePlanListItem p) => p.FeePlanID == opt.FeePlanId) : null));
			// Validation blocks every row when no year was loaded in any mode except the one that
			// skips enrolment, where year and class may be absent and 0 is passed instead. The
			// last bool tells CreateAsync whether to enrol the student in the class.
			StudentService.AdmissionInput dto = new StudentService.AdmissionInput(row.FullName, MapGender(row.Gender, out var _), row.BirthDate, row.IssueDate, row.Phone, row.GuardianName, MapRelation(row.Relation, out var _), row.GuardianPhone, row.StudentCode, row.NationalID, year?.YearID ?? 0, r.ClassId ?? 0, r.SectionId, opt.Mode != daa.hnb.agu(), ParseDate(row.EnrollmentDate), row.MotherName, row.ExamNumber, row.RegistryNumber, row.BirthPlace, ParseDate(row.RegistryIssueDate), row.Stage, row.HealthNotes, chosenPlan?.FeePlanID, chosenPlan?.AcademicYearID, ReceiptMode: false, 0m, null, null, null, null, PendingOnly: false);
			// Each row is created on its own; a failure is recorded with its error and the loop
			// goes on, so rows created earlier stay created.
			CreateStudentResult res = await _students.CreateAsync(dto);
			if (res.Success)
			{
				created++;
				continue;
			}
			failed++;
			errors.Add(new ImportError(r.RowNum, r.FullName, res.Error));
		}
		// The result carries the created and skipped counts and every collected error, failed rows
		// included.
		return new ImportResult(created, skipped, errors);
	}

	/// <summary>
	/// Runs after the static field initializers, so Columns is already filled when the header index
	/// is built from it.
	/// </summary>
	static StudentsImportService()
	{
		HeaderIndex = BuildHeaderIndex();
		Abjad = new string[10]
		{
			daa.hnb.NM(),
			daa.hnb.BGV(),
			daa.hnb.BGv(),
			daa.hnb.BGW(),
			daa.hnb.NO(),
			daa.hnb.BGw(),
			daa.hnb.BGX(),
			daa.hnb.BGx(),
			daa.hnb.BGY(),
			daa.hnb.NP()
		};
		Latin = new string[10]
		{
			daa.hnb.BGy(),
			daa.hnb.Vc(),
			daa.hnb.qS(),
			daa.hnb.BGZ(),
			daa.hnb.BGz(),
			daa.hnb.BgA(),
			daa.hnb.Bga(),
			daa.hnb.ik(),
			daa.hnb.Vd(),
			daa.hnb.BgB()
		};
		CompoundTail = new HashSet<string>
		{
			daa.hnb.Bgb(), daa.hnb.BgC(), daa.hnb.Bgc(), daa.hnb.BgD(), daa.hnb.Bgd(), daa.hnb.BgE(), daa.hnb.Bge(), daa.hnb.BgF(), daa.hnb.Bgf(), daa.hnb.BgG(),
			daa.hnb.Bgg()
		};
	}
}

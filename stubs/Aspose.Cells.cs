// Stand-in for Aspose.Cells (a paid library, not served): the members that MasterMigration calls, over ClosedXML.
// Rows and columns are zero-based, as in Aspose.Cells.
using ClosedXML.Excel;

namespace Aspose.Cells
{
    public class Workbook
    {
        private readonly XLWorkbook workbook;

        public Workbook(string path)
        {
            workbook = new XLWorkbook(path);
            Worksheets = new WorksheetCollection(workbook);
        }

        public WorksheetCollection Worksheets { get; private set; }

        public void Save(string path)
        {
            workbook.SaveAs(path);
        }
    }

    public class WorksheetCollection
    {
        private readonly XLWorkbook workbook;

        internal WorksheetCollection(XLWorkbook workbook)
        {
            this.workbook = workbook;
        }

        //Null where there is no such sheet
        public Worksheet this[string name]
        {
            get { return workbook.TryGetWorksheet(name, out IXLWorksheet sheet) ? new Worksheet(sheet) : null; }
        }
    }

    public class Worksheet
    {
        internal Worksheet(IXLWorksheet sheet)
        {
            Cells = new Cells(sheet);
        }

        public Cells Cells { get; private set; }
    }

    public class Cells
    {
        private readonly IXLWorksheet sheet;

        internal Cells(IXLWorksheet sheet)
        {
            this.sheet = sheet;
        }

        public Cell this[int row, int column]
        {
            get { return new Cell(sheet.Cell(row + 1, column + 1)); }
        }

        /// <summary>
        /// Unlike Aspose.Cells, where MaxRow also counts rows that hold only formatting, this stub
        /// returns MaxDataRow and so counts only rows with a value.
        /// </summary>
        public int MaxRow
        {
            get { return MaxDataRow; }
        }

        //Index of the last row holding a value, -1 when none
        public int MaxDataRow
        {
            get { return (sheet.LastRowUsed()?.RowNumber() ?? 0) - 1; }
        }

        public int MaxDataColumn
        {
            get { return (sheet.LastColumnUsed()?.ColumnNumber() ?? 0) - 1; }
        }

        //The first cell of the area, row by row, whose value is the whole text
        public Cell FindString(string text, Cell previousCell, CellArea area, bool lookAtPart)
        {
            // This stub ignores previousCell and lookAtPart, so each call starts again at the
            // area's top-left corner and matches whole text only, whereas Aspose.Cells resumes
            // after previousCell and accepts partial matches when lookAtPart is true.
            for (int row = area.StartRow; row <= area.EndRow; row++)
            {
                for (int column = area.StartColumn; column <= area.EndColumn; column++)
                {
                    Cell cell = this[row, column];
                    if (text.Equals(cell.Value as string))
                    {
                        return cell;
                    }
                }
            }
            return null;
        }
    }

    public class Cell
    {
        private readonly IXLCell cell;

        internal Cell(IXLCell cell)
        {
            this.cell = cell;
        }

        public int Row
        {
            get { return cell.Address.RowNumber - 1; }
        }

        public int Column
        {
            get { return cell.Address.ColumnNumber - 1; }
        }

        //Null for an empty cell, else its typed value
        public object Value
        {
            get
            {
                XLCellValue value = cell.Value;
                switch (value.Type)
                {
                    case XLDataType.Blank:
                        return null;
                    case XLDataType.Number:
                        return value.GetNumber();
                    case XLDataType.DateTime:
                        return value.GetDateTime();
                    case XLDataType.Boolean:
                        return value.GetBoolean();
                    default:
                        return value.ToString();
                }
            }
            set { cell.Value = XLCellValue.FromObject(value); }
        }
    }

    public struct CellArea
    {
        public int StartRow;
        public int StartColumn;
        public int EndRow;
        public int EndColumn;
    }
}

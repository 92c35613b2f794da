/*
 * Builds or loads a legacy binary Excel workbook (.xls) with NPOI, fills it cell by cell for a
 * report, and then streams it to the browser or saves it to disk. A derived page first calls
 * createExcel, initExcel or UploadFile to set hssfworkbook, and then assigns iSheet itself. The
 * helpers that take rIdx/cIdx all go through iSheet and expect the row to exist; most also expect
 * the cell to exist. The formula helpers turn indices into A1-style references through
 * getExcelChar. The header and money styles are built lazily and shared. DownLoadFile or
 * WriteToFile serialises the workbook and clears both fields.
 */
using System;
using System.Web;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.HPSF;
using NPOI.SS.Util;
using Utils;

namespace SiteCore
{
    /// <summary>
    /// Extends BasePage so the export methods can use the page's Response and SiteName.
    /// </summary>
    public class ReportBase : BasePage
    {
        /// <summary>
        /// Workbook being built or filled; it is null again after DownLoadFile or WriteToFile, so
        /// it must be created or loaded before another export.
        /// </summary>
        public HSSFWorkbook hssfworkbook;
        /// <summary>
        /// Sheet used by every rIdx/cIdx helper; none of the load methods assign it, so the caller
        /// sets it, for example from hssfworkbook.GetSheetAt(0).
        /// </summary>
        public ISheet iSheet;

        /// <summary>
        /// Becomes the summary Subject when a workbook is created or loaded, and the download name
        /// before ".xls" is appended, so set it before those calls.
        /// </summary>
        public string excelName = "";
        /// <summary>
        /// Character code of 'A'; getExcelChar adds a zero-based column index to it.
        /// </summary>
        public int AIdx = 65;

        /// <summary>
        /// Built on first use and then reused, so every header or money cell shares one style
        /// object instead of adding a new style per cell.
        /// </summary>
        private ICellStyle headStyle = null;
        private ICellStyle moneyStyle = null;

        public ReportBase()
        {
        }

        /// <summary>
        /// Bold (weight 700), 10-point, centred header style, created in hssfworkbook on the first
        /// call; hssfworkbook must already be set.
        /// </summary>
        private ICellStyle GetHeadStyle()
        {
            if (headStyle == null)
            {
                headStyle = hssfworkbook.CreateCellStyle();
                IFont ifont = hssfworkbook.CreateFont();
                ifont.FontName = "宋体";
                ifont.FontHeightInPoints = 10;
                ifont.Boldweight = (short)700;
                headStyle.SetFont(ifont);
                headStyle.Alignment = HorizontalAlignment.CENTER;
                headStyle.VerticalAlignment = VerticalAlignment.CENTER;
            }
            return headStyle;
        }

        /// <summary>
        /// The format "#,##0.0##" groups thousands and shows one to three decimals, so 1234 shows
        /// as 1,234.0 and 1234.5678 as 1,234.568.
        /// </summary>
        private ICellStyle GetMoneyStyle()
        {
            if (moneyStyle == null)
            {
                moneyStyle = hssfworkbook.CreateCellStyle();
                IDataFormat dformat = hssfworkbook.CreateDataFormat();
                moneyStyle.DataFormat = dformat.GetFormat("#,##0.0##");
            }
            return moneyStyle;
        }

        /// <summary>
        /// Maps a zero-based column index to letters: 0 gives "A" and 25 gives "Z". Above 25 it
        /// subtracts 26 and prefixes "A", so 27 gives "AB". Only one prefix letter is ever added,
        /// giving the range 0 to 51.
        /// </summary>
        public string getExcelChar(int idx)
        {
            string h = "";
            if (idx > 25)
            {
                idx -= 26; h = "A";
            }
            return h + Convert.ToChar(idx + AIdx).ToString();
        }

        /// <summary>
        /// Creates the cell at cIdx in the given row and gives it the header style and the text.
        /// </summary>
        public void createHeadCell(IRow row, int cIdx, string key)
        {
            ICell cell = row.CreateCell(cIdx);
            cell.CellStyle = GetHeadStyle();
            cell.SetCellValue(key);
        }

        /// <summary>
        /// Column SUM over rows s to e, which are 1-based row numbers written as given, unlike
        /// rIdx/cIdx. For example, rIdx=10, cIdx=2, s=2, e=10 puts SUM(C2:C10) in C11. The row must
        /// exist; the cell is created if missing because setFormulaCell does not create it.
        /// </summary>
        public void setVSumCell(int rIdx, int cIdx, int s, int e)
        {
            string ch = getExcelChar(cIdx);
            if (iSheet.GetRow(rIdx).GetCell(cIdx) == null) iSheet.GetRow(rIdx).CreateCell(cIdx);
            setFormulaCell(rIdx, cIdx, string.Format("SUM({0}{1}:{0}{2})", ch, s, e));
        }

        /// <summary>
        /// Row SUM between 1-based columns s and e (converted through s-1 and e-1), with rIdx+1 as
        /// the row number. For example, rIdx=4, s=2, e=5 gives SUM(B5:E5). The target cell must
        /// already exist.
        /// </summary>
        public void setHSumCell(int rIdx, int cIdx, int s, int e)
        {
            string sh = getExcelChar(s - 1);
            string eh = getExcelChar(e - 1);
            setFormulaCell(rIdx, cIdx, string.Format("SUM({0}{1}:{2}{1})", sh, rIdx + 1, eh));
        }

        /// <summary>
        /// Product of two cells in column cIdx at 1-based rows s and e: cIdx=3, s=4, e=5 gives
        /// D4*D5. The target cell must already exist.
        /// </summary>
        public void setVMultCell(int rIdx, int cIdx, int s, int e)
        {
            string ch = getExcelChar(cIdx);
            setFormulaCell(rIdx, cIdx, string.Format("{0}{1}*{0}{2}", ch, s, e));
        }

        /// <summary>
        /// Product of two cells in row rIdx at 1-based columns s and e: rIdx=0, s=1, e=3 gives
        /// A1*C1.
        /// </summary>
        public void setHMultCell(int rIdx, int cIdx, int s, int e)
        {
            string sh = getExcelChar(s - 1);
            string eh = getExcelChar(e - 1);
            setFormulaCell(rIdx, cIdx, string.Format("{0}{1}*{2}{1}", sh, rIdx + 1, eh));
        }


        /// <summary>
        /// Row and cell are looked up without null checks, so both must exist.
        /// </summary>
        public void setFormulaCell(int rIdx, int cIdx, string v)
        {
            iSheet.GetRow(rIdx).GetCell(cIdx).SetCellFormula(v);
        }

        /// <summary>
        /// A null value is skipped and the cell is left untouched; otherwise ToString() is written
        /// as text, and the cell is created if missing (the row must exist).
        /// </summary>
        public void setStringCell(int rIdx, int cIdx, object v)
        {
            if (v == null) return;
            if (iSheet.GetRow(rIdx).GetCell(cIdx) == null) iSheet.GetRow(rIdx).CreateCell(cIdx).SetCellValue(v.ToString());
            else
                iSheet.GetRow(rIdx).GetCell(cIdx).SetCellValue(v.ToString());
        }

        public void setMoneyCell(int rIdx, int cIdx, object v)
        {
            ICell cell = iSheet.GetRow(rIdx).GetCell(cIdx);
            cell.CellStyle = GetMoneyStyle();
            cell.SetCellValue(Convert.ToDouble(v));
        }

        /// <summary>
        /// Same as setMoneyCell, but creates the cell in the given row.
        /// </summary>
        public void createMoneyCell(IRow row, int cIdx, object v)
        {
            ICell cell = row.CreateCell(cIdx);
            cell.CellStyle = GetMoneyStyle();
            cell.SetCellValue(Convert.ToDouble(v));
        }

        /// <summary>
        /// Row-object form of setMoneyCell; the cell must already exist in row.
        /// </summary>
        public void setMoneyCell(IRow row, int cIdx, object v)
        {
            ICell cell = row.GetCell(cIdx);
            cell.CellStyle = GetMoneyStyle();
            cell.SetCellValue(Convert.ToDouble(v));
        }

        /// <summary>
        /// Writes formatted text to an existing cell of iSheet.
        /// </summary>
        public void setRichTextCell(int rIdx, int cIdx, IRichTextString v)
        {
            iSheet.GetRow(rIdx).GetCell(cIdx).SetCellValue(v);
        }

        /// <summary>
        /// Leaves the cell blank when v prints as "" or "0", so zero amounts do not appear, while
        /// "0.0" or 0.5 are still written. v must not be null because ToString is called on it, and
        /// the cell must exist.
        /// </summary>
        public void setDoubleCell(IRow row, int cIdx, object v)
        {
            if (v.ToString() == "" || v.ToString() == "0") return;
            row.GetCell(cIdx).SetCellValue(Convert.ToDouble(v));
        }

        /// <summary>
        /// Because the cell is created only after the check, a skipped value leaves no cell at all
        /// at cIdx.
        /// </summary>
        public void createDoublCell(IRow row, int cIdx, object v)
        {
            if (v.ToString() == "" || v.ToString() == "0") return;
            row.CreateCell(cIdx).SetCellValue(Convert.ToDouble(v));
        }

        /// <summary>
        /// Index-based form with the same "" and "0" skip; the cell is created if missing, but the
        /// row must exist.
        /// </summary>
        public void setDoubleCell(int rIdx, int cIdx, object v)
        {
            if (v.ToString() == "" || v.ToString() == "0") return;
            if (iSheet.GetRow(rIdx).GetCell(cIdx) == null) iSheet.GetRow(rIdx).CreateCell(cIdx).SetCellValue(Convert.ToDouble(v));
            else
                iSheet.GetRow(rIdx).GetCell(cIdx).SetCellValue(Convert.ToDouble(v));
        }

        /// <summary>
        /// Writes zero as well and skips only an empty value; the cell must exist.
        /// </summary>
        public void setDoubleCellWithZero(int rIdx, int cIdx, object v)
        {
            if (v.ToString() == "") return;
            iSheet.GetRow(rIdx).GetCell(cIdx).SetCellValue(Convert.ToDouble(v));
        }

        /// <summary>
        /// Reads the text of an existing cell through iSheet.
        /// </summary>
        public string getStringCell(int rIdx, int cIdx)
        {
            return iSheet.GetRow(rIdx).GetCell(cIdx).StringCellValue;
        }

        public IRichTextString GetRichStringCell(int rIdx, int cIdx)
        {
            return iSheet.GetRow(rIdx).GetCell(cIdx).RichStringCellValue;
        }

        /// <summary>
        /// Reads the numeric value of an existing cell through iSheet.
        /// </summary>
        public double getDoubleCell(int rIdx, int cIdx)
        {
            return iSheet.GetRow(rIdx).GetCell(cIdx).NumericCellValue;
        }

        /// <summary>
        /// Copies rows 0 to lastIdx-1 of iSheet to consecutive rows starting at sIdx, then gives
        /// each copy its source row's height. For example, lastIdx=3 and sIdx=10 copy rows 0, 1 and
        /// 2 to rows 10, 11 and 12.
        /// </summary>
        public void CopyRowCells(int lastIdx, int sIdx)
        {
            for (int i = 0; i < lastIdx; i++)
            {
                // sIdx is incremented after use, so sIdx - 1 below is the row just written.
                iSheet.CopyRow(i, sIdx++);
                IRow o = iSheet.GetRow(i);
                if (o != null)
                {
                    IRow n = iSheet.GetRow(sIdx - 1);
                    if (n != null) n.Height = o.Height;
                }
            }
        }

        /// <summary>
        /// When LastRowNum is 9 and rowIndex is 3, rows 4 to 9 move up to 3 to 8. When rowIndex is
        /// the last row, that row object is removed instead. Negative indices, or indices past the
        /// last row, change nothing.
        /// </summary>
        public void removeRow(int rowIndex)
        {
            int lastRowNo = iSheet.LastRowNum;
            if (rowIndex >= 0 && rowIndex < lastRowNo)
            {
                iSheet.ShiftRows(rowIndex + 1, lastRowNo, -1);//将行号为rowIndex+1一直到行号为lastRowNo的单元格全部上移一行，以便删除rowIndex行
            }
            if (rowIndex == lastRowNo)
            {
                IRow removingRow = iSheet.GetRow(rowIndex);
                if (removingRow != null)
                {
                    iSheet.RemoveRow(removingRow);
                }
            }
        }

        /// <summary>
        /// 插入无样式的新行
        /// </summary>
        /// <param name="sheet">插入的表格</param>
        /// <param name="rowIdx">插入的位置</param>
        /// <param name="rowNum">插入的行数</param>
        /// <param name="sourceRow">源行</param>
        public void insertNoStyleRow(ISheet sheet, int rowIdx, int rowNum, IRow sourceRow)
        {
            // Moves rowIdx through the last row down by rowNum; the two flags keep each moved
            // row's height. For example, rowIdx=5 and rowNum=3 move row 5 to row 8, leaving rows 5
            // to 7 free.
            sheet.ShiftRows(rowIdx, sheet.LastRowNum, rowNum, true, false);
            // Fills rows rowIdx+1 to rowIdx+rowNum-1 (rows 6 and 7 in the example) with blank
            // cells in each column where sourceRow has a cell; no style or value is copied.
            for (int i = rowIdx; i < rowIdx + rowNum - 1; i++)
            {
                IRow newRow = null;
                ICell oldCell = null;
                ICell newCell = null;
                newRow = sheet.CreateRow(i + 1);
                for (int j = sourceRow.FirstCellNum; j < sourceRow.LastCellNum; j++)
                {
                    oldCell = sourceRow.GetCell(j);
                    if (oldCell == null)
                    {
                        continue;
                    }
                    newCell = newRow.CreateCell(j);
                }
            }
            ICell dCell = null;
            // The first free row, rowIdx, is created last with the same blank cell layout.
            IRow newDestinationRow = sheet.CreateRow(rowIdx);
            for (int j = sourceRow.FirstCellNum; j < sourceRow.LastCellNum; j++)
            {
                dCell = sourceRow.GetCell(j);
                if (dCell == null)
                {
                    continue;
                }
                ICell newDestinationCell = newDestinationRow.CreateCell(j);
            }
        }

        /// <summary>
        /// 插入带有样式的新行
        /// </summary>
        /// <param name="sheet">插入的表格</param>
        /// <param name="rowIdx">插入的位置</param>
        /// <param name="rowNum">插入的行数</param>
        /// <param name="sourceRow">源行，用来为新行提供样式</param>
        public void insertRow(ISheet sheet, int rowIdx, int rowNum, IRow sourceRow)
        {
            // Same shift as insertNoStyleRow, leaving rows rowIdx to rowIdx+rowNum-1 free.
            sheet.ShiftRows(rowIdx, sheet.LastRowNum, rowNum, true, false);
            // Each free row gets sourceRow's height and, for every source cell, a new cell with
            // the same style and cell type but no value.
            for (int i = rowIdx; i < rowIdx + rowNum; i++)
            {
                IRow newRow = null;
                ICell oldCell = null;
                ICell newCell = null;
                newRow = sheet.CreateRow(i);
                newRow.Height = sourceRow.Height;
                int cellnum = sourceRow.Cells.Count;
                for (int j = sourceRow.FirstCellNum; j < sourceRow.LastCellNum; j++)
                {
                    oldCell = sourceRow.GetCell(j);
                    if (oldCell == null)
                    {
                        continue;
                    }
                    newCell = newRow.CreateCell(j);
                    newCell.CellStyle = oldCell.CellStyle;
                    newCell.SetCellType(oldCell.CellType);
                }
            }
        }

        /// <summary>
        /// Copies a single cell on the workbook's active sheet, which need not be iSheet. The
        /// target row and cell are created if missing, and nothing happens if the source cell is
        /// absent. With onlyData only the value is copied; otherwise only the style (and the
        /// comment, if copyComment is set) is copied, and the target keeps its value.
        /// </summary>
        public void CopyRange(int fromRowIndex, int fromColIndex, int toRowIndex, int toColIndex, bool onlyData, bool copyComment)
        {
            IRow fromRow = hssfworkbook.GetSheetAt(hssfworkbook.ActiveSheetIndex).GetRow(fromRowIndex);
            ICell fromCell = fromRow != null ? fromRow.GetCell(fromColIndex) : null;
            if (fromRow != null && fromCell != null)
            {
                IRow toRow = null;
                ICell toCell = null;
                toRow = hssfworkbook.GetSheetAt(hssfworkbook.ActiveSheetIndex).GetRow(toRowIndex);
                if (toRow == null)
                    toRow = hssfworkbook.GetSheetAt(hssfworkbook.ActiveSheetIndex).CreateRow(toRowIndex);
                toCell = toRow.GetCell(toColIndex);
                if (toCell == null)
                    toCell = toRow.CreateCell(toColIndex);
                if (onlyData)
                {
                    // && binds tighter than ||, so this holds for numeric cells and for formulas
                    // whose cached result is numeric; any other type is read as a string.
                    if (fromCell.CellType == CellType.Numeric || fromCell.CellType == CellType.Formula && fromCell.CachedFormulaResultType == CellType.Numeric)
                        toCell.SetCellValue(fromCell.NumericCellValue);
                    else
                        toCell.SetCellValue(fromCell.StringCellValue);
                }
                else
                {
                    toCell.CellStyle = fromCell.CellStyle;
                    if (copyComment)
                    {
                        if (fromCell.CellComment != null)
                        {
                            IDrawing drawing = hssfworkbook.GetSheetAt(hssfworkbook.ActiveSheetIndex).CreateDrawingPatriarch();    //创建批注
                            // The anchor spans exactly the target cell, from its own column and
                            // row to the next ones.
                            IClientAnchor anchor = new HSSFClientAnchor(0, 0, 0, 0, toColIndex, toRowIndex, toColIndex + 1, toRowIndex + 1); //批注位置
                            IComment comment = drawing.CreateCellComment(anchor);
                            // Only the comment's plain text is carried over, so formatting runs in
                            // the source comment are dropped.
                            comment.String = new HSSFRichTextString(fromCell.CellComment.String.ToString());
                            comment.Author = fromCell.CellComment.Author;
                            toCell.CellComment = comment;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rows sr to er and columns sc to ec are zero-based and inclusive.
        /// </summary>
        public void mergeCell(ISheet sheet, int sr, int er, int sc, int ec)
        {
            //CellRangeAddress(s1,e1,s2,e2)：纵向开始行数，纵向结束行数，横向开始列数，横向结束列数；
            CellRangeAddress c = new CellRangeAddress(sr, er, sc, ec);
            sheet.AddMergedRegion(c);
        }

        /// <summary>
        /// Starts an empty workbook with one sheet named "1", with SiteName as Company and
        /// excelName as Subject; iSheet is not assigned here.
        /// </summary>
        public void createExcel()
        {
            hssfworkbook = new HSSFWorkbook();
            DocumentSummaryInformation dsi = PropertySetFactory.CreateDocumentSummaryInformation();
            dsi.Company = SiteName;
            hssfworkbook.DocumentSummaryInformation = dsi;

            SummaryInformation si = PropertySetFactory.CreateSummaryInformation();
            si.Subject = excelName;
            hssfworkbook.SummaryInformation = si;
            hssfworkbook.CreateSheet("1");
        }

        /// <summary>
        /// Loads an .xls template read-only. The stream is closed once parsed, and the document
        /// properties are replaced with a fixed company and excelName as Subject.
        /// </summary>
        public void initExcel(string fname)
        {
            using (System.IO.FileStream file = new System.IO.FileStream(fname, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                hssfworkbook = new HSSFWorkbook(file);
            }

            DocumentSummaryInformation dsi = PropertySetFactory.CreateDocumentSummaryInformation();
            dsi.Company = "搅拌站";
            hssfworkbook.DocumentSummaryInformation = dsi;

            SummaryInformation si = PropertySetFactory.CreateSummaryInformation();
            si.Subject = excelName;
            hssfworkbook.SummaryInformation = si;
        }

        /// <summary>
        /// The workbook is serialised into memory before Response is touched, so an error while
        /// writing is raised before any headers are sent.
        /// </summary>
        public void DownLoadFile()
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                hssfworkbook.Write(ms);
                Response.Clear();
                Response.Buffer = true;

                // A past expiry time plus no-cache headers stop browsers and proxies from reusing
                // an earlier download.
                Response.ExpiresAbsolute = System.DateTime.Now.AddSeconds(-1);
                Response.Expires = 0;
                Response.AddHeader("pragma", "no-cache");
                Response.AddHeader("cache-control", "private");
                Response.CacheControl = "no-cache";

                // The name is URL-encoded as UTF-8 so non-ASCII report names survive in the
                // header; ".xls" is appended here.
                Response.Charset = "UTF-8"; Response.AppendHeader("Content-Disposition", "attachment;filename=" + HttpUtility.UrlEncode(excelName + ".xls", System.Text.Encoding.UTF8));
                Response.ContentEncoding = System.Text.Encoding.GetEncoding("GB2312");
                Response.ContentType = "application/ms-excel"; ms.WriteTo(Response.OutputStream);
                Response.Flush();
                // Clearing both fields means the workbook must be created or loaded again before
                // it can be written again.
                hssfworkbook = null; iSheet = null;
            }
            // Response.End stops the request, so page code after DownLoadFile does not run.
            Response.End();
        }

        /// <summary>
        /// FileMode.Create overwrites any existing file; an empty path does nothing and leaves both
        /// fields set.
        /// </summary>
        public void WriteToFile(string exFile)
        {
            if (exFile == "") return;
            using (System.IO.FileStream file = new System.IO.FileStream(exFile, System.IO.FileMode.Create))
            {
                hssfworkbook.Write(file);
                hssfworkbook = null;
                iSheet = null;
            }
        }

        /// <summary>
        /// Parses an uploaded .xls from the posted file's stream and sets the same document
        /// properties as initExcel; the stream is not disposed here.
        /// </summary>
        public void UploadFile(HttpPostedFile file)
        {
            System.IO.Stream stream = file.InputStream;
            hssfworkbook = new HSSFWorkbook(stream);
            DocumentSummaryInformation dsi = PropertySetFactory.CreateDocumentSummaryInformation();
            dsi.Company = "搅拌站";
            hssfworkbook.DocumentSummaryInformation = dsi;
            SummaryInformation si = PropertySetFactory.CreateSummaryInformation();
            si.Subject = excelName;
            hssfworkbook.SummaryInformation = si;
        }
    }
}

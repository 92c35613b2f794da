/*
 * Gives .xlsx reports the same cell, formula and row helpers as the .xls base, working on an NPOI
 * XSSFWorkbook. It also defines a MemoryStream whose closing can be switched off. A derived page
 * loads xssfworkbook, assigns iSheet, fills cells through the index helpers and exports with a
 * download method or WriteToFile, each of which clears both fields. It differs from the .xls base
 * in several ways: a 9-point header font, a new sheet named "Sheet1" with no document properties,
 * download methods that neither flush nor end the response, and insertSimpleRow, which only shifts
 * rows.
 */
using System;
using System.Web;
using NPOI.XSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.HSSF.UserModel;
using Utils;

namespace SiteCore
{
    /// <summary>
    /// Close does nothing while AllowClose is false. Since Stream.Dispose calls Close, even a using
    /// block then leaves the stream open for reading; set AllowClose to true to close it.
    /// </summary>
    public class NpoiMemoryStream : System.IO.MemoryStream
    {
        public NpoiMemoryStream()
        {
            // Defaults to true so the stream behaves like a plain MemoryStream until a caller
            // switches it off.
            AllowClose = true;
        }

        public bool AllowClose { get; set; }
        public override void Close()
        {
            if (this.AllowClose) { base.Close(); }
        }
    }

    /// <summary>
    /// Page base for .xlsx reports; it uses the page's Response for downloads.
    /// </summary>
    public class ReportBaseX : BasePage
    {
        /// <summary>
        /// Set by createExcel, initExcel or UploadFile and nulled by each export method.
        /// </summary>
        public XSSFWorkbook xssfworkbook;
        /// <summary>
        /// Target sheet of every rIdx/cIdx helper; the caller must assign it after loading.
        /// </summary>
        public ISheet iSheet;
        /// <summary>
        /// Used only as the download name, with ".xlsx" appended.
        /// </summary>
        public string excelName = "";
        /// <summary>
        /// Character code of 'A', the base for getExcelChar.
        /// </summary>
        public int AIdx = 65;

        /// <summary>
        /// Created on first use and shared by all header or money cells of the current workbook.
        /// </summary>
        private ICellStyle headStyle = null;
        private ICellStyle moneyStyle = null;

        public ReportBaseX()
        {

        }

        /// <summary>
        /// Bold, 9-point, centred header style created in xssfworkbook, which must already be set.
        /// </summary>
        private ICellStyle GetHeadStyle()
        {
            if (headStyle == null)
            {
                headStyle = xssfworkbook.CreateCellStyle();
                IFont ifont = xssfworkbook.CreateFont(); ifont.FontName = "宋体";
                ifont.FontHeightInPoints = 9;
                ifont.Boldweight = (short)700;
                headStyle.SetFont(ifont);
                headStyle.Alignment = HorizontalAlignment.CENTER;
                headStyle.VerticalAlignment = VerticalAlignment.CENTER;
            }
            return headStyle;
        }

        /// <summary>
        /// With "#,##0.0##", 0.5 shows as 0.5 and 1000000 as 1,000,000.0.
        /// </summary>
        private ICellStyle GetMoneyStyle()
        {
            if (moneyStyle == null)
            {
                moneyStyle = xssfworkbook.CreateCellStyle();
                IDataFormat dformat = xssfworkbook.CreateDataFormat();
                moneyStyle.DataFormat = dformat.GetFormat("#,##0.0##");
            }
            return moneyStyle;
        }

        /// <summary>
        /// For example, 2 gives "C" and 30 gives "AE": 30 minus 26 is 4, which maps to E, with "A"
        /// prefixed.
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

        public void createHeadCell(IRow row, int cIdx, string key)
        {
            ICell cell = row.CreateCell(cIdx);
            cell.CellStyle = GetHeadStyle();
            cell.SetCellValue(key);
        }

        /// <summary>
        /// rIdx=20, cIdx=0, s=1, e=20 puts SUM(A1:A20) in A21; s and e are 1-based. The cell is
        /// created if missing, but the row must exist.
        /// </summary>
        public void setVSumCell(int rIdx, int cIdx, int s, int e)
        {
            string ch = getExcelChar(cIdx);
            if (iSheet.GetRow(rIdx).GetCell(cIdx) == null) iSheet.GetRow(rIdx).CreateCell(cIdx);
            setFormulaCell(rIdx, cIdx, string.Format("SUM({0}{1}:{0}{2})", ch, s, e));
        }

        /// <summary>
        /// rIdx=2, s=1, e=3 gives SUM(A3:C3); s and e are 1-based columns, and the target cell must
        /// exist.
        /// </summary>
        public void setHSumCell(int rIdx, int cIdx, int s, int e)
        {
            string sh = getExcelChar(s - 1);
            string eh = getExcelChar(e - 1);
            setFormulaCell(rIdx, cIdx, string.Format("SUM({0}{1}:{2}{1})", sh, rIdx + 1, eh));
        }

        /// <summary>
        /// cIdx=1, s=2, e=3 gives B2*B3; the target cell must exist.
        /// </summary>
        public void setVMultCell(int rIdx, int cIdx, int s, int e)
        {
            string ch = getExcelChar(cIdx);
            setFormulaCell(rIdx, cIdx, string.Format("{0}{1}*{0}{2}", ch, s, e));
        }

        /// <summary>
        /// rIdx=6, s=2, e=4 gives B7*D7.
        /// </summary>
        public void setHMultCell(int rIdx, int cIdx, int s, int e)
        {
            string sh = getExcelChar(s - 1);
            string eh = getExcelChar(e - 1);
            setFormulaCell(rIdx, cIdx, string.Format("{0}{1}*{2}{1}", sh, rIdx + 1, eh));
        }


        /// <summary>
        /// Both row and cell must exist, as neither lookup is checked.
        /// </summary>
        public void setFormulaCell(int rIdx, int cIdx, string v)
        {
            iSheet.GetRow(rIdx).GetCell(cIdx).SetCellFormula(v);
        }

        /// <summary>
        /// Skips null; otherwise writes the text, creating the cell if needed in an existing row.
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
        /// Creates the cell before styling it, so it works on a fresh row.
        /// </summary>
        public void createMoneyCell(IRow row, int cIdx, object v)
        {
            ICell cell = row.CreateCell(cIdx);
            cell.CellStyle = GetMoneyStyle();
            cell.SetCellValue(Convert.ToDouble(v));
        }

        /// <summary>
        /// The cell must already exist in row.
        /// </summary>
        public void setMoneyCell(IRow row, int cIdx, object v)
        {
            ICell cell = row.GetCell(cIdx);
            cell.CellStyle = GetMoneyStyle();
            cell.SetCellValue(Convert.ToDouble(v));
        }

        public void setRichTextCell(int rIdx, int cIdx, IRichTextString v)
        {
            iSheet.GetRow(rIdx).GetCell(cIdx).SetCellValue(v);
        }

        /// <summary>
        /// Values printing as "" or "0" leave the cell blank; v must not be null.
        /// </summary>
        public void setDoubleCell(IRow row, int cIdx, object v)
        {
            if (v.ToString() == "" || v.ToString() == "0") return;
            row.GetCell(cIdx).SetCellValue(Convert.ToDouble(v));
        }

        /// <summary>
        /// A skipped value leaves no cell created at cIdx.
        /// </summary>
        public void createDoublCell(IRow row, int cIdx, object v)
        {
            if (v.ToString() == "" || v.ToString() == "0") return;
            row.CreateCell(cIdx).SetCellValue(Convert.ToDouble(v));
        }

        /// <summary>
        /// Creates the cell if missing, in an existing row, after the same "" and "0" check.
        /// </summary>
        public void setDoubleCell(int rIdx, int cIdx, object v)
        {
            if (v.ToString() == "" || v.ToString() == "0") return;
            if (iSheet.GetRow(rIdx).GetCell(cIdx) == null) iSheet.GetRow(rIdx).CreateCell(cIdx).SetCellValue(Convert.ToDouble(v));
            else
                iSheet.GetRow(rIdx).GetCell(cIdx).SetCellValue(Convert.ToDouble(v));
        }

        /// <summary>
        /// Zero is written; only an empty string is skipped.
        /// </summary>
        public void setDoubleCellWithZero(int rIdx, int cIdx, object v)
        {
            if (v.ToString() == "") return;
            iSheet.GetRow(rIdx).GetCell(cIdx).SetCellValue(Convert.ToDouble(v));
        }

        public string getStringCell(int rIdx, int cIdx)
        {
            return iSheet.GetRow(rIdx).GetCell(cIdx).StringCellValue;
        }

        public IRichTextString GetRichStringCell(int rIdx, int cIdx)
        {
            return iSheet.GetRow(rIdx).GetCell(cIdx).RichStringCellValue;
        }

        public double getDoubleCell(int rIdx, int cIdx)
        {
            return iSheet.GetRow(rIdx).GetCell(cIdx).NumericCellValue;
        }

        /// <summary>
        /// For example, lastIdx=2 and sIdx=5 copy rows 0 and 1 to rows 5 and 6 along with their
        /// heights.
        /// </summary>
        public void CopyRowCells(int lastIdx, int sIdx)
        {
            for (int i = 0; i < lastIdx; i++)
            {
                // Post-increment makes sIdx - 1 the destination row below.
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
        /// Shifts the rows after rowIndex up by one, or removes the row object when rowIndex is the
        /// last row; other indices change nothing.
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
            // With rowIdx=2 and rowNum=4, rows from 2 onward move to 6 onward, and the flags keep
            // their heights.
            sheet.ShiftRows(rowIdx, sheet.LastRowNum, rowNum, true, false);
            // Creates rows rowIdx+1 to rowIdx+rowNum-1 (rows 3 to 5 in the example) with blank
            // cells matching sourceRow's layout.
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
            // Row rowIdx gets the same unstyled blank cells.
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
        /// 将插入位置及其后的行下移，留出空位
        /// </summary>
        /// <param name="sheet">插入的表格</param>
        /// <param name="rowIdx">插入的位置</param>
        /// <param name="rowNum">插入的行数</param>
        /// <param name="sourceRow">源行（未使用）</param>
        public void insertSimpleRow(ISheet sheet, int rowIdx, int rowNum, IRow sourceRow)
        {
            // The rows left free have no row objects, so they must be created before the iSheet
            // helpers touch them, because those call GetRow without a check.
            sheet.ShiftRows(rowIdx, sheet.LastRowNum, rowNum, true, false);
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
            // Frees rows rowIdx to rowIdx+rowNum-1 by moving later rows down, keeping their
            // heights.
            sheet.ShiftRows(rowIdx, sheet.LastRowNum, rowNum, true, false);
            // Each free row copies sourceRow's height, and each existing source cell's style and
            // type, without values.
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
        /// Copies one cell on the active sheet, creating the target row and cell as needed.
        /// onlyData copies the value only; otherwise only the style and an optional comment are
        /// copied.
        /// </summary>
        public void CopyRange(int fromRowIndex, int fromColIndex, int toRowIndex, int toColIndex, bool onlyData, bool copyComment)
        {
            IRow fromRow = xssfworkbook.GetSheetAt(xssfworkbook.ActiveSheetIndex).GetRow(fromRowIndex);
            ICell fromCell = fromRow != null ? fromRow.GetCell(fromColIndex) : null;
            if (fromRow != null && fromCell != null)
            {
                IRow toRow = null;
                ICell toCell = null;
                toRow = xssfworkbook.GetSheetAt(xssfworkbook.ActiveSheetIndex).GetRow(toRowIndex);
                if (toRow == null)
                    toRow = xssfworkbook.GetSheetAt(xssfworkbook.ActiveSheetIndex).CreateRow(toRowIndex);
                toCell = toRow.GetCell(toColIndex);
                if (toCell == null)
                    toCell = toRow.CreateCell(toColIndex);
                if (onlyData)
                {
                    // True for numeric cells and for formulas with a cached numeric result;
                    // everything else is read as a string.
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
                            IDrawing drawing = xssfworkbook.GetSheetAt(xssfworkbook.ActiveSheetIndex).CreateDrawingPatriarch();    //创建批注
                            // The anchor covers exactly the target cell.
                            IClientAnchor anchor = new XSSFClientAnchor(0, 0, 0, 0, toColIndex, toRowIndex, toColIndex + 1, toRowIndex + 1); //批注位置
                            IComment comment = drawing.CreateCellComment(anchor);
                            // Only the plain text of the comment is carried over.
                            comment.String = new XSSFRichTextString(fromCell.CellComment.String.ToString());
                            comment.Author = fromCell.CellComment.Author;
                            toCell.CellComment = comment;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Creates an empty workbook with one sheet named "Sheet1"; iSheet is not assigned and no
        /// document properties are set.
        /// </summary>
        public void createExcel()
        {
            xssfworkbook = new XSSFWorkbook();
            xssfworkbook.CreateSheet("Sheet1");

        }

        /// <summary>
        /// Loads an .xlsx template read-only, closing the stream once parsed; the workbook's
        /// document properties are left as loaded.
        /// </summary>
        public void initExcel(string fname)
        {
            using (System.IO.FileStream file = new System.IO.FileStream(fname, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                xssfworkbook = new XSSFWorkbook(file);
            }
            NPOI.HPSF.DocumentSummaryInformation dsi = NPOI.HPSF.PropertySetFactory.CreateDocumentSummaryInformation();
        }

        /// <summary>
        /// Writes to memory first, then sends the bytes with an .xlsx name URL-encoded as UTF-8. No
        /// cache headers are set, and the response is neither flushed nor ended, so page code after
        /// the call still runs.
        /// </summary>
        public void DownLoadFile()
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                xssfworkbook.Write(ms);
                Response.Clear();
                Response.Buffer = true;
                Response.Charset = "UTF-8"; Response.AppendHeader("Content-Disposition", "attachment;filename=" + HttpUtility.UrlEncode(excelName + ".xlsx", System.Text.Encoding.UTF8));
                Response.ContentEncoding = System.Text.Encoding.GetEncoding("GB2312");
                Response.ContentType = "application/ms-excel"; ms.WriteTo(Response.OutputStream);
                // Both fields are cleared, so another export needs a fresh load.
                xssfworkbook = null; iSheet = null;
            }
        }

        /// <summary>
        /// Takes the same steps as DownLoadFile.
        /// </summary>
        public void DownLoadXLSXFile()
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                xssfworkbook.Write(ms);
                Response.Clear();
                Response.Buffer = true;
                Response.Charset = "UTF-8"; Response.AppendHeader("Content-Disposition", "attachment;filename=" + HttpUtility.UrlEncode(excelName + ".xlsx", System.Text.Encoding.UTF8));
                Response.ContentEncoding = System.Text.Encoding.GetEncoding("GB2312");
                Response.ContentType = "application/ms-excel"; ms.WriteTo(Response.OutputStream);
                xssfworkbook = null; iSheet = null;
            }
        }

        /// <summary>
        /// FileMode.Create overwrites an existing file; an empty path returns at once and keeps the
        /// workbook.
        /// </summary>
        public void WriteToFile(string exFile)
        {
            if (exFile == "") return;
            using (System.IO.FileStream file = new System.IO.FileStream(exFile, System.IO.FileMode.Create))
            {
                xssfworkbook.Write(file);
                xssfworkbook = null;
                iSheet = null;
            }
        }

        /// <summary>
        /// Parses the uploaded .xlsx from the posted stream without changing document properties;
        /// iSheet still has to be assigned.
        /// </summary>
        public void UploadFile(HttpPostedFile file)
        {
            System.IO.Stream stream = file.InputStream;
            xssfworkbook = new XSSFWorkbook(stream);
        }
    }

}

/*
 * Reads worksheet rows into cell text, parses that text into substitute transfer rows and
 * total/lost demand rows, and packages the results as DoingObj changes to a DocumentObj's
 * substitute data sets. ReadSheet flattens a sheet into lists of cell text aligned by column. The
 * positional and matrix overloads of ReadTransferRows and ReadTotalLostRows then pick fields out
 * of those lists by 1-based column numbers. TransferImport and TotalLostImport join the parsed
 * rows to code-to-product matches and turn rows for unmatched codes into string records through
 * UnmatchedRecord. Those records store figures as Base64 of the double's bytes. UnmatchedCodes,
 * Summarise and MatchUpdate read kept records with the same field layout from
 * document.unmatchedSubstitutes, one list per set position.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace Spanner2
{
    /// <summary>
    /// Pure data handling for importing substitute transfer data, separated out to be reusable and testable.
    /// </summary>
    public static class SubstituteImport
    {

        /// <summary>
        /// Read a worksheet into memory as rows of column text, in the same way as the rest of Spanner.
        /// </summary>
        /// <param name="spreadsheet">The loaded spreadsheet.</param>
        /// <param name="sheetName">The name of the worksheet to read.</param>
        /// <param name="rows">The list to read the rows into.</param>
        /// <param name="progress">The reported progress.</param>
        public static void ReadSheet(SpreadsheetDocument spreadsheet, string sheetName, List<List<string>> rows, Action<double> progress = null)
        {
            // The shared string table is optional, and when present its items are turned into a
            // list only at the first shared-string cell, so a sheet with no text cells never
            // builds it.
            var stringTable = spreadsheet.WorkbookPart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();
            List<string> strings = null;
            var sheetData = ExcelFunctions.SheetDataRows(spreadsheet, sheetName);
            // The row count is used only to scale the progress fraction.
            double total = Convert.ToDouble(sheetData.Count());
            int i = 0;
            foreach (Row r in sheetData)
            {
                List<string> cells = new List<string>();
                foreach (Cell c in r.Elements<Cell>())
                {
                    // A cell that throws anywhere in this block is dropped with no error. Each
                    // later cell still pads by its own column number, so the cells after it keep
                    // their columns.
                    try
                    {
                        if ((c != null) && (c.CellReference != null) && c.CellReference.HasValue)
                        {
                            // The padding treats ColNo's result as a 1-based column: blanks are
                            // added until the list holds column-1 entries. A cell in column 3 with
                            // nothing before it makes two blanks and lands at index 2.
                            int colNumber = ExcelFunctions.ColNo(c.CellReference.Value);
                            while (cells.Count < colNumber - 1)
                                cells.Add(string.Empty);
                            if (c.InnerText != null)
                            {
                                // A shared-string cell holds an index into the table, parsed with
                                // the invariant culture. Without a table, such a cell falls
                                // through to its stored value below.
                                if ((c.DataType != null) && (c.DataType.Value == CellValues.SharedString)
                                        && (stringTable != null))
                                {
                                    if (strings == null)
                                        strings = stringTable.SharedStringTable.Select(element => element.InnerText).ToList();
                                    cells.Add(strings[Convert.ToInt32(c.InnerText, System.Globalization.CultureInfo.InvariantCulture)]);
                                }
                                else if ((c.CellValue != null) && (c.CellValue.InnerText != null))
                                {
                                    string val = c.CellValue.InnerText;
                                    // A value such as 1.23456789012E12 becomes the 13-digit text
                                    // 1234567890120 when it passes the checks that follow.
                                    if (val.EndsWith("E12") || val.EndsWith("E11"))   // restore 13-digit UPC which may have been read as scientific notation
                                    {
                                        // len is the length of the mantissa before the exponent
                                        // marker.
                                        int len = val.EndsWith("E12") ? val.IndexOf("E12") : val.IndexOf("E11");
                                        // Requiring more than 7 mantissa characters leaves short
                                        // values such as 1.5E12, where len is 3, exactly as read.
                                        if (len > 7)
                                        {
                                            string num = val.Substring(0, len);             // convert can fail for large numbers
                                            // An E11 mantissa has one digit fewer before the
                                            // point, so a leading zero is added: 1.23456789012E11
                                            // gives 01.23456789012 and later 0123456789012.
                                            if (val.EndsWith("E11"))
                                                num = "0" + num;
                                            // Only ASCII digits and the decimal point are allowed,
                                            // so a sign or any other character keeps the value as
                                            // read.
                                            if (num.All(ch => ((ch > 0x2F) && (ch < 0x3a)) || (ch == '.')))
                                            {
                                                num = num.Replace(".", string.Empty);
                                                // Scientific form drops trailing zero digits, so
                                                // zeros are appended to reach 13 digits:
                                                // 1.2345678901E12 gives 12345678901 and then
                                                // 1234567890100.
                                                while (num.Length < 13)
                                                    num += "0";
                                                // The digit text replaces the value only when its
                                                // 13th character equals SpannerFunctions.CheckDigit
                                                // of the first 12. Any other number, including one
                                                // with more than 13 digits, keeps its scientific
                                                // form.
                                                var checkDigit = SpannerFunctions.CheckDigit(num.Substring(0, 12)).ToString();
                                                if (checkDigit == num.Substring(12))
                                                    val = num;
                                            }
                                        }
                                    }
                                    cells.Add(val);
                                }
                                else
                                    cells.Add(c.InnerText);
                            }
                            else
                                cells.Add(string.Empty);
                        }
                    }
                    catch
                    { }
                }
                // An empty row still becomes one blank cell, so the output keeps one entry per
                // sheet row.
                if (cells.Count == 0)
                    cells.Add(string.Empty);
                rows.Add(cells);
                i++;
                // Progress is reported every 100 rows as a fraction. For 250 rows it reports 0.4
                // and 0.8, and nothing here reports 1.0.
                if ((i % 100) == 0)
                    progress?.Invoke(i / total);
            }
        }

        /// <summary>
        /// Read a worksheet into memory as rows of column text.
        /// </summary>
        /// <param name="spreadsheet">The loaded spreadsheet.</param>
        /// <param name="sheetName">The name of the worksheet to read.</param>
        /// <param name="progress">The reported progress.</param>
        public static List<List<string>> ReadSheet(SpreadsheetDocument spreadsheet, string sheetName, Action<double> progress = null)
        {
            // Same reading as the overload above, into a new list.
            var rows = new List<List<string>>();
            ReadSheet(spreadsheet, sheetName, rows, progress);
            return rows;
        }

        /// <summary>
        /// The text of a cell in a row (columns are 1-based), empty if the cell is missing.
        /// </summary>
        private static string CellText(List<string> row, int column)
        {
            // Rows are ragged because trailing cells are never padded, so a column past a row's
            // end reads as empty rather than throwing.
            if ((column < 1) || (column > row.Count) || (row[column - 1] == null))
                return string.Empty;
            return row[column - 1];
        }

        /// <summary>
        /// The number of columns sheet data contains.
        /// </summary>
        private static int ColumnCount(IList<List<string>> rows)
        {
            // The widest row stands for the sheet's width, because shorter rows simply end early.
            return ((rows == null) || (rows.Count == 0)) ? 0 : rows.Max(row => row.Count);
        }

        /// <summary>
        /// Read transfer rows from sheet data using column positions (columns are 1-based).
        /// Rows with an unreadable amount are skipped in the same way as demand data.
        /// When <paramref name="separateDescriptions"/> is false the product and substitute
        /// descriptions are the identifiers themselves, which is how the data is treated when
        /// no description columns are allocated.
        /// </summary>
        public static List<TransferRow> ReadTransferRows(IList<List<string>> rows,
            int productColumn, int productDescriptionColumn, int substituteColumn,
            int substituteDescriptionColumn, int transferColumn, bool separateDescriptions)
        {
            var transferData = new List<TransferRow>();
            int cols = ColumnCount(rows);
            // A required column below 1 or past the widest row gives an empty list rather than
            // partial data.
            if ((productColumn < 1) || (substituteColumn < 1) || (transferColumn < 1)
                    || (cols < transferColumn) || (cols < productColumn) || (cols < substituteColumn))
                return transferData;
            foreach (var row in rows)
            {
                // A row is used only when its product cell has text and its transfer cell parses
                // under NumberStyles.Any with the invariant culture. That accepts forms such as
                // "1,234.5" (1234.5) and "(5)" (-5). Rows with headings or blank amounts fall out
                // here.
                if ((!string.IsNullOrEmpty(CellText(row, productColumn)))
                        && double.TryParse(CellText(row, transferColumn), NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out double amount))
                {
                    // Descriptions are read only when separateDescriptions is set and both
                    // description columns are valid. If either is out of range, both descriptions
                    // become the identifiers.
                    if (separateDescriptions && (productDescriptionColumn >= 1) && (substituteDescriptionColumn >= 1)
                            && (cols >= productDescriptionColumn) && (cols >= substituteDescriptionColumn))
                        transferData.Add(new TransferRow
                        {
                            ProductID = CellText(row, productColumn),
                            ProductDescription = CellText(row, productDescriptionColumn),
                            SubstituteID = CellText(row, substituteColumn),
                            SubstituteDescription = CellText(row, substituteDescriptionColumn),
                            Amount = amount
                        });
                    else
                        transferData.Add(new TransferRow
                        {
                            ProductID = CellText(row, productColumn),
                            ProductDescription = CellText(row, productColumn),
                            SubstituteID = CellText(row, substituteColumn),
                            SubstituteDescription = CellText(row, substituteColumn),
                            Amount = amount
                        });
                }
            }
            return transferData;
        }

        /// <summary>
        /// Read total/lost rows from sheet data using column positions (columns are 1-based).
        /// Rows without a readable total, or lost, are skipped in the same way as demand data.
        /// </summary>
        public static List<TotalLostRow> ReadTotalLostRows(IList<List<string>> rows,
            int productColumn, int productDescriptionColumn, int totalColumn, int lostColumn, bool separateDescriptions)
        {
            var totalLostData = new List<TotalLostRow>();
            int cols = ColumnCount(rows);
            // At least one of total and lost must have a column, and the product column must be
            // positive. A column past the widest row returns an empty list.
            if (((totalColumn <= 0) && (lostColumn <= 0)) || (productColumn <= 0)
                    || (cols < productColumn) || (cols < lostColumn) || (cols < totalColumn))
                return totalLostData;

            // Each figure stays NaN when its column is zero, because such a column is never parsed
            // and the variable is never assigned.
            double total = double.NaN, lost = double.NaN;
            foreach (var row in rows)
            {
                // Each figure is parsed only when its column is nonzero, and a failed parse skips
                // the row. The lost cell is not read once the total fails.
                if (((totalColumn == 0) || double.TryParse(CellText(row, totalColumn), NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out total))
                        && ((lostColumn == 0) || double.TryParse(CellText(row, lostColumn), NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out lost)))
                {
                    // With no valid description column, the product identifier doubles as the
                    // description.
                    if (separateDescriptions && (productDescriptionColumn >= 1) && (cols >= productDescriptionColumn))
                        totalLostData.Add(new TotalLostRow
                        {
                            ProductID = CellText(row, productColumn),
                            Description = CellText(row, productDescriptionColumn),
                            Total = total,
                            Lost = lost
                        });
                    else
                        totalLostData.Add(new TotalLostRow
                        {
                            ProductID = CellText(row, productColumn),
                            Description = CellText(row, productColumn),
                            Total = total,
                            Lost = lost
                        });
                }
            }
            // discard products that appear more than once, as their data cannot be attributed to one product
            if (totalLostData.Count > 0)
                totalLostData = totalLostData.GroupBy(tpl => tpl.ProductID).Where(g => g.Count() == 1).Select(g => g.First()).ToList();
            // After grouping, a product code seen twice has both its rows dropped: two rows for
            // "A" leave no "A" at all.
            return totalLostData;
        }

        /// <summary>
        /// The code part of some text, the first match of the code pattern, trimmed.
        /// Returns the trimmed text when there is no code pattern or it has no match.
        /// </summary>
        public static string CodeOf(string text, Regex codePattern)
        {
            // Null text is treated as empty, and the text is trimmed before matching.
            string s = (text ?? string.Empty).Trim();
            if ((codePattern == null) || (s.Length == 0))
                return s;
            try
            {
                // Only the first match counts. With the pattern \((\d+)\), "Widget (12345)" gives
                // "12345".
                var m = codePattern.Match(s);
                if (!m.Success)
                    return s;
                // The first capture group wins when the pattern has one and it took part in the
                // match, otherwise the whole match is used. A code that trims to nothing falls
                // back to the full text.
                string code = ((m.Groups.Count > 1) && m.Groups[1].Success ? m.Groups[1].Value : m.Value).Trim();
                return (code.Length > 0) ? code : s;
            }
            catch (RegexMatchTimeoutException)
            {
                // A match timeout can only arise when the pattern was built with a timeout; the
                // full text is then used as the code.
                return s;
            }
        }

        /// <summary>
        /// Read a number from text which may contain a percent sign or other characters.
        /// A percent sign divides the number by 100.
        /// Returns false when the text does not contain a number, or it is infinite.
        /// </summary>
        public static bool TryNumber(string text, out double value)
        {
            // value is NaN on every false return.
            value = double.NaN;
            string s = (text ?? string.Empty).Trim();
            if (s.Length == 0)
                return false;
            // Only one trailing percent sign is stripped: "12.5%" reads as 12.5 and then becomes
            // 0.125.
            bool percent = s.EndsWith("%");
            if (percent)
                s = s.Substring(0, s.Length - 1).Trim();
            // NumberStyles.Any with the invariant culture also allows thousands separators,
            // exponents, signs and parentheses.
            if (!double.TryParse(s, NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double n))
                return false;
            // A parsed value too large for a double, such as "1e400", is infinite and is rejected.
            if (!double.IsFinite(n))
                return false;
            value = percent ? (n / 100.0) : n;
            return true;
        }

        /// <summary>
        /// Read substitution data from a matrix of sheet rows supplied by the user.
        /// Each row pairs a product with one or more substitutes, each with its own set of
        /// columns; the transferred amount is the product of its amount columns.
        /// Substitutes with an unreadable or non-positive amount are not used, nor are
        /// those whose code is the product's own.
        /// The product and substitute codes are the code part of each cell, obtained by the
        /// code pattern. The cell text serves as the description when there is no description
        /// column allocated, or the description is empty.
        /// Repeated pairings of a product and substitute are added together.
        /// </summary>
        public static List<TransferRow> ReadTransferRows(IList<List<string>> rows,
            int productColumn, int productDescriptionColumn,
            IList<SubstituteColumns> substitutes, Regex codePattern)
        {
            var transferData = new List<TransferRow>();
            // A null row list, no product column, or no substitute list gives an empty result.
            if ((rows == null) || (productColumn < 1) || (substitutes == null))
                return transferData;
            // This maps a (product code, substitute code) pair to the row already emitted for it,
            // so repeated pairs add to that row.
            var seen = new Dictionary<(string, string), TransferRow>();
            foreach (var row in rows)
            {
                // A row whose product cell is blank is skipped entirely, whatever its substitute
                // cells hold.
                string productText = CellText(row, productColumn).Trim();
                if (productText.Length == 0)
                    continue;
                string productId = CodeOf(productText, codePattern);
                // The description column's text is used when allocated and non-empty, otherwise
                // the full cell text, which may be longer than the code.
                string productDescription = (productDescriptionColumn >= 1)
                    ? CellText(row, productDescriptionColumn).Trim() : productText;
                if (productDescription.Length == 0)
                    productDescription = productText;
                foreach (var sub in substitutes)
                {
                    // A substitute entry without a code column or without amount columns is
                    // ignored for every row.
                    if ((sub == null) || (sub.CodeColumn < 1) || (sub.AmountColumns == null) || (sub.AmountColumns.Count == 0))
                        continue;
                    string subText = CellText(row, sub.CodeColumn).Trim();
                    if (subText.Length == 0)
                        continue;
                    // The amount starts at 1 and is multiplied by every amount column. Cells of
                    // 200 and "25%" give 200 × 0.25 = 50.
                    double amount = 1.0;
                    bool ok = true;
                    foreach (var col in sub.AmountColumns)
                    {
                        // One unreadable or missing factor discards this substitute for this row.
                        if (TryNumber(CellText(row, col), out double v))
                            amount *= v;
                        else
                        {
                            ok = false;
                            break;
                        }
                    }
                    // Zero, negative or non-finite products are not used. A negative factor
                    // therefore drops the substitute unless paired with another negative.
                    if (!ok || !double.IsFinite(amount) || (amount <= 0.0))
                        continue;
                    string subId = CodeOf(subText, codePattern);
                    if (subId == productId)
                        continue;           // internal substitutes are not transferred
                    // The row found for a repeated pair is the same object already in
                    // transferData, so adding here changes the returned row. Its descriptions stay
                    // those of the first occurrence.
                    if (seen.TryGetValue((productId, subId), out var prior))
                    {
                        prior.Amount += amount;
                        continue;
                    }
                    // The substitute description follows the same fallback as the product's: the
                    // allocated column when non-empty, otherwise the cell text.
                    string subDescription = (sub.DescriptionColumn >= 1)
                        ? CellText(row, sub.DescriptionColumn).Trim() : subText;
                    if (subDescription.Length == 0)
                        subDescription = subText;
                    var tr = new TransferRow
                    {
                        ProductID = productId,
                        ProductDescription = productDescription,
                        SubstituteID = subId,
                        SubstituteDescription = subDescription,
                        Amount = amount
                    };
                    // The same row object goes into both the dictionary and the result list.
                    seen[(productId, subId)] = tr;
                    transferData.Add(tr);
                }
            }
            return transferData;
        }

        /// <summary>
        /// Read total demand and lost demand data from a matrix of sheet rows supplied by
        /// the user. Rows without readable figures are skipped, and products which appear
        /// more than once are discarded.
        /// </summary>
        public static List<TotalLostRow> ReadTotalLostRows(IList<List<string>> rows,
            int productColumn, int productDescriptionColumn, int totalColumn, int lostColumn, Regex codePattern)
        {
            var totalLostData = new List<TotalLostRow>();
            // With neither a total nor a lost column there is nothing to read.
            if ((rows == null) || (productColumn < 1) || ((totalColumn < 1) && (lostColumn < 1)))
                return totalLostData;
            foreach (var row in rows)
            {
                string productText = CellText(row, productColumn).Trim();
                if (productText.Length == 0)
                    continue;
                // The figures are reset for each row, and a figure with no column stays NaN.
                double total = double.NaN, lost = double.NaN;
                // Any allocated figure that TryNumber cannot read skips the row, so "50%" reads as
                // 0.5 and "n/a" drops the row.
                if (((totalColumn >= 1) && !TryNumber(CellText(row, totalColumn), out total))
                        || ((lostColumn >= 1) && !TryNumber(CellText(row, lostColumn), out lost)))
                    continue;
                // An empty or unallocated description falls back to the full product cell text.
                string description = (productDescriptionColumn >= 1)
                    ? CellText(row, productDescriptionColumn).Trim() : productText;
                totalLostData.Add(new TotalLostRow
                {
                    ProductID = CodeOf(productText, codePattern),
                    Description = description.Length == 0 ? productText : description,
                    Total = total,
                    Lost = lost
                });
            }
            // Duplicates are judged by the code part, so cells "Tea (12)" and "Tea pack (12)" with
            // a pattern taking 12 are both discarded.
            return totalLostData.GroupBy(tpl => tpl.ProductID).Where(g => g.Count() == 1).Select(g => g.First()).ToList();
        }

        /// <summary>
        /// Note the substitute products which exist in substitute data
        /// but are not listed as products, keeping the supplied descriptions.
        /// </summary>
        public static List<ExternalProduct> ExternalProducts(IEnumerable<TransferRow> demandData)
        {
            // The input is materialised once because it is grouped twice.
            var fullDemandData = demandData.ToList();
            List<ExternalProduct> externalProducts = new List<ExternalProduct>();
            // One entry per distinct product code, taking the description from that code's first
            // row.
            externalProducts.AddRange(fullDemandData.GroupBy(tpl => tpl.ProductID).Select(g => new { id = g.Key, description = g.First().ProductDescription })
                .Select(dd => new ExternalProduct { ID = dd.id, Description = dd.description }));
            // Then one entry per distinct substitute code that is not already a product code,
            // again with its first description. The result holds both kinds of code.
            externalProducts.AddRange(fullDemandData.GroupBy(tpl => tpl.SubstituteID).Select(g => new { id = g.Key, description = g.First().SubstituteDescription })
                .GroupJoin(externalProducts, dd => dd.id, tpl => tpl.ID, (dd, tpl) => new { id = dd.id, description = dd.description, aditional = (tpl.Count() == 0) })
                .Where(fn => fn.aditional).Select(dd => new ExternalProduct { ID = dd.id, Description = dd.description }));
            // The entries are sorted by description. OrderBy is stable, so equal descriptions keep
            // their insertion order.
            return externalProducts.OrderBy(tpl => tpl.Description).ToList();
        }

        /// <summary>
        /// The record stored for a kept row which could not be matched to the products,
        /// as text fields.
        /// </summary>
        public static List<string> UnmatchedRecord(TransferRow row)
        {
            // Field layout: 0 "TRANSFER", 1 product code, 2 product description, 3 substitute
            // code, 4 substitute description, 5 amount. The amount is Base64 of BitConverter's
            // eight bytes, so the exact double, NaN included, survives as text.
            return new List<string> { "TRANSFER", row.ProductID, row.ProductDescription,
                row.SubstituteID, row.SubstituteDescription, Convert.ToBase64String(BitConverter.GetBytes(row.Amount)) };
        }
        /// <summary>
        /// Field layout: 0 "TOTALLOST", 1 product code, 2 description, 3 total, 4 lost. The figures
        /// use the same Base64 byte encoding as transfer amounts.
        /// </summary>
        public static List<string> UnmatchedRecord(TotalLostRow row)
        {
            return new List<string> { "TOTALLOST", row.ProductID, row.Description,
                Convert.ToBase64String(BitConverter.GetBytes(row.Total)), Convert.ToBase64String(BitConverter.GetBytes(row.Lost)) };
        }
        /// <summary>
        /// This inverts the Base64 byte encoding of UnmatchedRecord. Text that is not Base64, or
        /// that decodes to fewer than eight bytes, throws and gives NaN.
        /// </summary>
        private static double FromBase64(string text)
        {
            try
            {
                return BitConverter.ToDouble(Convert.FromBase64String(text));
            }
            catch
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// The kept transfer rows, as transfer rows.
        /// </summary>
        public static List<TransferRow> UnmatchedTransferRows(IEnumerable<List<string>> records)
        {
            // Records that are null, too short or of the other type are skipped. Unreadable
            // amounts come back as NaN rather than failing.
            return records.Where(lst => (lst != null) && (lst.Count > 5) && (lst[0] == "TRANSFER"))
                .Select(lst => new TransferRow { ProductID = lst[1], ProductDescription = lst[2],
                    SubstituteID = lst[3], SubstituteDescription = lst[4], Amount = FromBase64(lst[5]) }).ToList();
        }
        /// <summary>
        /// Rebuilds total/lost rows from records with at least five fields tagged "TOTALLOST"; bad
        /// figures become NaN.
        /// </summary>
        public static List<TotalLostRow> UnmatchedTotalLostRows(IEnumerable<List<string>> records)
        {
            return records.Where(lst => (lst != null) && (lst.Count > 4) && (lst[0] == "TOTALLOST"))
                .Select(lst => new TotalLostRow { ProductID = lst[1], Description = lst[2], Total = FromBase64(lst[3]), Lost = FromBase64(lst[4]) }).ToList();
        }

        /// <summary>
        /// Transfer new substition values.
        /// </summary>
        public static DoingObj TransferImport(DocumentObj document, string subsName, string cmd, IList<(string, ProductObj)> matches, IList<TransferRow> demandData, out int productCount)
        {
            productCount = 0;
            // Without a set name nothing is built, and productCount stays 0.
            if (string.IsNullOrWhiteSpace(subsName))
                return null;

            // matches pairs each code with the product it matched, or null when it matched none.
            var products = matches.Where(sm => sm.Item2 != null).ToList();
            // Each matched code collects every transfer row for that code as a new value holding
            // the substitute code and amount. A product matched by two codes receives both codes'
            // rows.
            var matchedProducts = products.GroupJoin(demandData, m => m.Item1, dd => dd.ProductID, (m, dd) => new { match = m, demandData = dd.ToList() })
                .Where(fn => fn.demandData.Count > 0).SelectMany(fn => fn.demandData.Select(dd => new Tuple<ProductObj, SubstitutionObj.SubstitutionValueObj>(fn.match.Item2, new SubstitutionObj.SubstitutionValueObj { ID = dd.SubstituteID, TransferredDemand = dd.Amount }))).ToList();
            // Transfer rows whose product code matched no product become kept records carried in
            // the DoingObj.
            var unmatchedCodes = matches.Where(sm => sm.Item2 == null).GroupJoin(demandData, m => m.Item1, dd => dd.ProductID, (m, dd) => dd.ToList())
                .SelectMany(dd => dd).Select(tpl => UnmatchedRecord(tpl)).ToList();
            // A value whose substitute code is among the matched codes gets the first product
            // matched to that code. Values for unmatched substitute codes are left as created.
            matchedProducts.GroupJoin(products, pr => pr.Item2.ID, sm => sm.Item1, (pr, sm) => new { productWithDemandData = pr, product = sm.Select(m => m.Item2).FirstOrDefault() }).Where(fn => fn.product != null).ToList()
                        .ForEach(fn => fn.productWithDemandData.Item2.Product = fn.product);    // needed for matching correctly to existing data, and not tripping up notifications

            List<Tuple<ProductObj, SubstitutionObj>> unmatchedProducts = new List<Tuple<ProductObj, SubstitutionObj>>();
            foreach (var dd2 in matchedProducts.GroupBy(tpl => tpl.Item1))
            {
                SubstitutionObj ss = new SubstitutionObj();
                // Each product's new substitutes are added largest transferred demand first.
                foreach (var sv in dd2.Select(tpl => tpl.Item2).OrderByDescending(sv => sv.transferredDemand))
                {
                    ss.Substitutes.Add(sv);
                }
                unmatchedProducts.Add(new Tuple<ProductObj, SubstitutionObj>(dd2.Key, ss));
            }

            // These are matched pairs whose code is not yet one of the product's Matches, its ID
            // or its UPC, compared directly and after ProductCodes.Pad14. They are carried as text
            // to record against the product.
            var unmatchedText = products.Where(sm => !sm.Item2.Matches.Contains(sm.Item1) && (sm.Item2.ID != sm.Item1) && (sm.Item2.UPC != sm.Item1) && ((string.IsNullOrWhiteSpace(sm.Item2.UPC)) || (ProductCodes.Pad14(sm.Item2.UPC) != ProductCodes.Pad14(sm.Item1))))
                .Select(fn => new Tuple<ProductObj, string>(fn.Item2, fn.Item1)).ToList();

            // indx is -1 when no set of this name exists yet; the action is then "Add" and index1
            // is the count, so the set goes at the end.
            int indx = document.Substitutes.IndexOf(subsName);

            DoingObj doingObj = new DoingObj(document) { doingAction = (document.Substitutes.Contains(subsName) ? cmd : "Add") + " Substition Transfer Data", referenceObject2 = unmatchedText, referenceObject3 = unmatchedCodes, doingReference = subsName, index1 = (document.Substitutes.Contains(subsName)) ? document.Substitutes.IndexOf(subsName) : document.Substitutes.Count };
            // For a new set each document product gets its imported set or an empty one. For an
            // existing set the tuple holds the old set, or an empty one if the product's list is
            // short, and then the new set. Under "Update" a product with no imported data keeps
            // its old set as the new one; otherwise it gets an empty set.
            if (indx < 0)
                doingObj.referenceObject1 = document.Products.GroupJoin(unmatchedProducts, pr => pr, tpl => tpl.Item1, (pr, tpl) => new Tuple<ProductObj, SubstitutionObj>(pr, (tpl.Count() == 0) ? new SubstitutionObj() : tpl.First().Item2)).ToList();
            else if (cmd == "Update")
                doingObj.referenceObject1 = document.Products.GroupJoin(unmatchedProducts, pr => pr, tpl => tpl.Item1, (pr, tpl) => new Tuple<ProductObj, SubstitutionObj, SubstitutionObj>(pr, (pr.Substitutes.Count > indx) ? pr.Substitutes[indx] : new SubstitutionObj(), (tpl.Count() == 0) ? ((pr.Substitutes.Count > indx) ? pr.Substitutes[indx] : new SubstitutionObj()) : tpl.First().Item2)).ToList();
            else
                doingObj.referenceObject1 = document.Products.GroupJoin(unmatchedProducts, pr => pr, tpl => tpl.Item1, (pr, tpl) => new Tuple<ProductObj, SubstitutionObj, SubstitutionObj>(pr, (pr.Substitutes.Count > indx) ? pr.Substitutes[indx] : new SubstitutionObj(), (tpl.Count() == 0) ? new SubstitutionObj() : tpl.First().Item2)).ToList();

            // productCount is the number of products given data. With none, null is returned even
            // though productCount was set.
            productCount = unmatchedProducts.Count;
            if (unmatchedProducts.Count > 0)
                return doingObj;
            else
                return null;
        }

        /// <summary>
        /// Transfer new total lost values.
        /// </summary>
        public static DoingObj TotalLostImport(DocumentObj document, int indx, string cmd,
            IList<(string, ProductObj)> matches, IList<TotalLostRow> totalLostData,
            bool hasTotal, bool hasLost, out int productCount)
        {
            productCount = 0;
            // Total/lost figures can only go into an existing set.
            if ((indx < 0) || (indx >= document.Substitutes.Count))
                return null;

            // Only matched products that already have a set at indx are used. Each takes the first
            // row for its code, and ReadTotalLostRows leaves at most one row per code.
            var matchedProducts = matches.Where(sm => (sm.Item2 != null) && (sm.Item2.Substitutes.Count > indx)).GroupJoin(totalLostData, m => m.Item1, tpl => tpl.ProductID, (m, tpl) => new { match = m, data = tpl.FirstOrDefault() }).Where(fn => fn.data != null)
                .Select(fn => new { product = fn.match.Item2, total = fn.data.Total, lost = fn.data.Lost }).ToList();

            // Total/lost rows for codes that matched no product become kept records.
            var unmatchedCodes = matches.Where(sm => sm.Item2 == null).GroupJoin(totalLostData, m => m.Item1, tpl => tpl.ProductID, (m, tpl) => tpl.ToList())
                .SelectMany(tpl => tpl).Select(tpl => UnmatchedRecord(tpl)).ToList();
            List<Tuple<ProductObj, double>> unmatchedTotals = new List<Tuple<ProductObj, double>>(), unmatchedLosts = new List<Tuple<ProductObj, double>>();
            // When both figures were imported, each is taken wherever it is finite and
            // non-negative, independently of the other.
            if (hasTotal && hasLost)
            {
                unmatchedTotals = matchedProducts.Where(fn => double.IsFinite(fn.total) && (fn.total >= 0))
                        .Select(fn => new Tuple<ProductObj, double>(fn.product, fn.total)).ToList();
                unmatchedLosts = matchedProducts.Where(fn => double.IsFinite(fn.lost) && (fn.lost >= 0))
                        .Select(fn => new Tuple<ProductObj, double>(fn.product, fn.lost)).ToList();
            }
            else if (hasTotal)
            {
                // With only totals, lost demand is the total less the transfers already in the
                // set, floored at zero. Total 100 with transfers 30 and 20 gives lost 50; total 40
                // gives lost 0.
                unmatchedTotals = matchedProducts.Where(fn => double.IsFinite(fn.total) && (fn.total >= 0))
                        .Select(fn => new Tuple<ProductObj, double>(fn.product, fn.total)).ToList();
                unmatchedLosts = matchedProducts.Where(fn => double.IsFinite(fn.total) && (fn.total >= 0))
                        .Select(fn => new Tuple<ProductObj, double>(fn.product, Math.Max(0.0, fn.total - fn.product.Substitutes[indx].Substitutes.Sum(sv => sv.TransferredDemand)))).ToList();
            }
            else
            {
                // Otherwise lost demand is taken as read and total demand is lost plus existing
                // transfers, so lost 10 with transfers 50 gives a total of 60.
                unmatchedLosts = matchedProducts.Where(fn => double.IsFinite(fn.lost) && (fn.lost >= 0))
                            .Select(fn => new Tuple<ProductObj, double>(fn.product, fn.lost)).ToList();
                unmatchedTotals = matchedProducts.Where(fn => double.IsFinite(fn.lost) && (fn.lost >= 0))
                            .Select(fn => new Tuple<ProductObj, double>(fn.product, fn.lost + fn.product.Substitutes[indx].Substitutes.Sum(sv => sv.TransferredDemand))).ToList();
            }

            if (cmd == "Overwrite")
            {
                // Under "Overwrite" every product holding a set at indx gets an entry, 0 where the
                // import has no figure, so old figures are cleared. The first entry is taken when
                // a product appears more than once.
                var products = document.Products.Where(pr => (pr.Substitutes.Count > indx)).ToList();
                unmatchedTotals = products.GroupJoin(unmatchedTotals, pr => pr, tpl => tpl.Item1, (pr, tpl) => (tpl.Count() == 0) ? new Tuple<ProductObj, double>(pr, 0) : tpl.First()).ToList();
                unmatchedLosts = products.GroupJoin(unmatchedLosts, pr => pr, tpl => tpl.Item1, (pr, tpl) => (tpl.Count() == 0) ? new Tuple<ProductObj, double>(pr, 0) : tpl.First()).ToList();
            }

            if ((unmatchedTotals.Count > 0) || (unmatchedLosts.Count > 0))
            {
                List<ProductObj> unmatchedProducts = unmatchedTotals.Select(tpl => tpl.Item1).ToList();
                unmatchedProducts.AddRange(unmatchedLosts.Select(tpl => tpl.Item1));
                // A product can appear in both lists, or twice through two codes, so distinct
                // products are counted.
                productCount = unmatchedProducts.Distinct().Count();
                // referenceObject7 carries whether this is an overwrite.
                return new DoingObj(document) { doingAction = "Update Total Lost Demand", index1 = indx, referenceObject1 = unmatchedTotals, referenceObject2 = unmatchedLosts, referenceObject5 = unmatchedCodes, referenceObject7 = (cmd == "Overwrite"), doingReference = document.Substitutes[indx] };
            }
            else
                return null;
        }

        private static string RecordText(List<string> record, int position)
        {
            // Returns empty for a null record, a record too short for the position, or a null
            // field, so callers need no length checks.
            if ((record == null) || (record.Count <= position) || (record[position] == null))
                return string.Empty;
            return record[position];
        }

        /// <summary>
        /// The import rows kept for a data set, empty if there are none.
        /// </summary>
        private static List<List<string>> KeptRecords(DocumentObj document, int indx)
        {
            // document.unmatchedSubstitutes is indexed by set position, and a missing or null
            // entry reads as no kept rows.
            if ((document.unmatchedSubstitutes == null) || (indx < 0) || (indx >= document.unmatchedSubstitutes.Count)
                    || (document.unmatchedSubstitutes[indx] == null))
                return new List<List<string>>();
            // The stored list itself is returned, not a copy.
            return document.unmatchedSubstitutes[indx];
        }

        /// <summary>
        /// The codes in a substitute data set which are not linked to a product, with how
        /// often they are listed and the demand transferred to them, together with the codes
        /// of kept import rows which were not matched when the data was received, with their
        /// transfers and figures.
        /// Codes are returned largest transfer first.
        /// </summary>
        public static List<UnmatchedCode> UnmatchedCodes(DocumentObj document, int indx)
        {
            // This is keyed by code, so a code both listed in the set and found in kept rows
            // yields one entry that combines both.
            var codes = new Dictionary<string, UnmatchedCode>();
            if ((document == null) || (indx < 0) || (indx >= document.Substitutes.Count))
                return new List<UnmatchedCode>();
            // Fetches the entry for a code, creating it at first use.
            UnmatchedCode codeEntry(string code)
            {
                if (!codes.TryGetValue(code, out var unmatched))
                    codes[code] = unmatched = new UnmatchedCode { Code = code };
                return unmatched;
            }
            // Only links with no product and a non-blank code count; each listing adds to ListedBy
            // and its transferred demand to TransferTo.
            foreach (var pr in document.Products.Where(pr => pr.Substitutes.Count > indx))
                foreach (var sv in pr.Substitutes[indx].Substitutes.Where(sv => (sv.Product == null) && !string.IsNullOrWhiteSpace(sv.ID)))
                {
                    var unmatched = codeEntry(sv.ID);
                    unmatched.ListedBy++;
                    unmatched.TransferTo += sv.TransferredDemand;
                }
            // Descriptions are taken from the kept rows.
            var knownDescriptions = new Dictionary<string, string>();
            // Kept rows are credited to their product code, field 1, not to any substitute code.
            foreach (var record in KeptRecords(document, indx))
            {
                string type = RecordText(record, 0);
                string id = RecordText(record, 1);
                if (id.Length == 0)
                    continue;
                // A transfer row counts toward KeptRows, and its amount goes to TransferFrom only
                // when the stored amount decodes to a finite number.
                if ((type == "TRANSFER") && (record.Count > 5))
                {
                    var unmatched = codeEntry(id);
                    unmatched.KeptRows++;
                    double amount = FromBase64(record[5]);
                    if (double.IsFinite(amount))
                        unmatched.TransferFrom += amount;
                    // TryAdd keeps the first description seen for each code. Substitute codes in
                    // transfer rows also supply descriptions for codes listed in the set.
                    knownDescriptions.TryAdd(id, RecordText(record, 2));
                    if (RecordText(record, 3).Length > 0)
                        knownDescriptions.TryAdd(RecordText(record, 3), RecordText(record, 4));
                }
                else if ((type == "TOTALLOST") && (record.Count > 4))
                {
                    var unmatched = codeEntry(id);
                    unmatched.KeptRows++;
                    // Several total/lost rows for one code overwrite each other, so the last one
                    // read is shown.
                    unmatched.Total = FromBase64(record[3]);
                    unmatched.Lost = FromBase64(record[4]);
                    knownDescriptions.TryAdd(id, RecordText(record, 2));
                }
            }
            // A description equal to the code, which positional import stores when no description
            // column is given, is not shown.
            foreach (var unmatched in codes.Values)
            {
                if (knownDescriptions.TryGetValue(unmatched.Code, out var description) && (description != unmatched.Code))
                    unmatched.Description = description;
            }
            // Sorted by all transfer moved, to and from, descending, then by code in ordinal
            // order, so ties are stable across cultures.
            return codes.Values.OrderByDescending(unmatched => unmatched.TransferTo + unmatched.TransferFrom).ThenBy(unmatched => unmatched.Code, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Summarise the data held for a substitute data set, null if there is no such set.
        /// </summary>
        public static DataSetSummary Summarise(DocumentObj document, int indx)
        {
            if ((document == null) || (indx < 0) || (indx >= document.Substitutes.Count))
                return null;
            var summary = new DataSetSummary { Name = document.Substitutes[indx], Index = indx };
            var unlinkedCodes = new HashSet<string>();
            foreach (var pr in document.Products)
            {
                // A product whose list stops short of indx, or whose set has no positive total and
                // no links, counts as without data.
                var ss = (pr.Substitutes.Count > indx) ? pr.Substitutes[indx] : null;
                if ((ss == null) || ((ss.totalDemand <= 0) && (ss.Substitutes.Count == 0)))
                {
                    summary.ProductsWithoutData++;
                    continue;
                }
                // Products with a positive total and products with links are counted separately,
                // so one product can count in both.
                if (ss.totalDemand > 0)
                    summary.ProductsWithDemand++;
                if (ss.Substitutes.Count > 0)
                    summary.ProductsWithSubstitutes++;
                // Demand figures are summed only over products with data.
                summary.TotalDemand += ss.totalDemand;
                summary.LostDemand += ss.lostDemand;
                foreach (var sv in ss.Substitutes)
                {
                    summary.Links++;
                    summary.Transferred += sv.TransferredDemand;
                    // A link with no product points at a bare code. Its distinct non-blank codes
                    // give UnlinkedCodes.
                    if (sv.Product == null)
                    {
                        summary.LinksToCodes++;
                        summary.TransferredToCodes += sv.TransferredDemand;
                        if (!string.IsNullOrWhiteSpace(sv.ID))
                            unlinkedCodes.Add(sv.ID);
                    }
                }
            }
            summary.UnlinkedCodes = unlinkedCodes.Count;
            var kept = KeptRecords(document, indx);
            // Kept product codes are counted once each, across both record types.
            summary.KeptProductCodes = kept.Select(record => RecordText(record, 1)).Where(code => code.Length > 0).Distinct().Count();
            summary.KeptTransferRows = kept.Count(record => RecordText(record, 0) == "TRANSFER");
            summary.KeptTotalLostRows = kept.Count(record => RecordText(record, 0) == "TOTALLOST");
            return summary;
        }

        /// <summary>
        /// Counts and totals of the data held for one substitute data set.
        /// </summary>
        public sealed class DataSetSummary
        {
            /// <summary>
            /// Name is the set's entry in document.Substitutes, and Index is its position there.
            /// </summary>
            public string Name { get; set; }
            public int Index { get; set; }
            public int ProductsWithDemand { get; set; }
            public int ProductsWithSubstitutes { get; set; }
            /// <summary>
            /// Products with no set at this position, or with no positive total and no links.
            /// </summary>
            public int ProductsWithoutData { get; set; }
            public int Links { get; set; }
            /// <summary>
            /// Links whose substitute is a code with no product, out of all Links.
            /// </summary>
            public int LinksToCodes { get; set; }
            /// <summary>
            /// Distinct non-blank codes among those links.
            /// </summary>
            public int UnlinkedCodes { get; set; }
            public double TotalDemand { get; set; }
            public double LostDemand { get; set; }
            public double Transferred { get; set; }
            public double TransferredToCodes { get; set; }
            /// <summary>
            /// Distinct product codes across the kept import rows.
            /// </summary>
            public int KeptProductCodes { get; set; }
            public int KeptTransferRows { get; set; }
            public int KeptTotalLostRows { get; set; }
        }

        /// <summary>
        /// The counts of what a match update changed, and of the kept rows it left.
        /// </summary>
        public sealed class MatchUpdateCounts
        {
            /// <summary>
            /// Distinct codes that either gained a link or had kept rows applied.
            /// </summary>
            public int CodesMatched { get; set; }
            public int SubstitutesLinked { get; set; }
            /// <summary>
            /// Code links folded into an existing link to the same product.
            /// </summary>
            public int SubstitutesMerged { get; set; }
            public int ProductsGivenSubstitutes { get; set; }
            public int ProductsGivenTotals { get; set; }
            public int RowsApplied { get; set; }
            /// <summary>
            /// Kept rows whose product already had data, so they stay kept.
            /// </summary>
            public int RowsLeft { get; set; }
        }

        /// <summary>
        /// Link the unmatched substitute codes of a data set to the products they now match,
        /// merging them into existing links to the same product, and apply the kept import rows
        /// whose code now matches a product. Transfer rows are applied only to a product with no
        /// substitutes, and total/lost rows only to a product with no total and no lost demand.
        /// Other data sets are unchanged.
        /// </summary>
        public static DoingObj MatchUpdate(DocumentObj document, int indx, IDictionary<string, ProductObj> matches, out MatchUpdateCounts counts)
        {
            // The counts object is always returned, zeroed when nothing is done.
            counts = new MatchUpdateCounts();
            if ((document == null) || (matches == null) || (indx < 0) || (indx >= document.Substitutes.Count))
                return null;
            // Each new link holds the code value, the old product (null) and the product it now
            // gets.
            var links = new List<Tuple<SubstitutionObj.SubstitutionValueObj, ProductObj, ProductObj>>();
            // Each merge holds the link kept, its old and new amounts, its set, and the code
            // values folded into it.
            var datalinks = new List<Tuple<SubstitutionObj.SubstitutionValueObj, double, double, SubstitutionObj, List<SubstitutionObj.SubstitutionValueObj>>>();
            // Each total/lost change holds the product, its set, old total 0, new total, old lost
            // 0 and new lost.
            var crosses = new List<Tuple<ProductObj, SubstitutionObj, double, double, double, double>>();
            // Each transfer change holds the product, its empty set and the new values to add.
            var transfers = new List<Tuple<ProductObj, SubstitutionObj, List<SubstitutionObj.SubstitutionValueObj>>>();
            // Kept records that were applied. The method builds all changes as lists rather than
            // altering the links or sets it reads.
            var recordsUsed = new List<List<string>>();
            var codesMatched = new HashSet<string>();          // codes newly matched to products
            foreach (var pr in document.Products.Where(pr => pr.Substitutes.Count > indx))
            {
                var ss = pr.Substitutes[indx];
                // Only links that carry a code but no product can gain a link.
                var codes = ss.Substitutes.Where(sv => (sv.Product == null) && !string.IsNullOrWhiteSpace(sv.ID)).ToList();
                if (codes.Count == 0)
                    continue;
                // These are the products the set already links, keeping the first link per product
                // as the merge target.
                var linked = new Dictionary<ProductObj, SubstitutionObj.SubstitutionValueObj>();
                foreach (var link in ss.Substitutes.Where(sv => sv.Product != null))
                    linked.TryAdd(link.Product, link);
                var merged = new Dictionary<SubstitutionObj.SubstitutionValueObj, int>();
                foreach (var link in codes)
                {
                    string code = link.ID;
                    // A code absent from matches, matched to nothing, or matched to this same
                    // product is left alone.
                    if (!matches.TryGetValue(code, out var substitute) || (substitute == null) || (substitute == pr))
                        continue;
                    codesMatched.Add(code);
                    // When the set already links that product, the code's demand is folded into
                    // the existing link rather than duplicating it.
                    if (linked.TryGetValue(substitute, out var existing))
                    {
                        if (merged.TryGetValue(existing, out var index))
                        {
                            // Later codes for the same target update its single entry. An existing
                            // link of 30 absorbing codes of 5 and 7 ends as 30 → 42 with both
                            // codes listed.
                            var r = datalinks[index];
                            r.Item5.Add(link);
                            datalinks[index] = new Tuple<SubstitutionObj.SubstitutionValueObj, double, double, SubstitutionObj, List<SubstitutionObj.SubstitutionValueObj>>(existing, r.Item2, r.Item3 + link.TransferredDemand, ss, r.Item5);
                        }
                        else
                        {
                            // merged records where this target's entry sits in datalinks.
                            merged[existing] = datalinks.Count;
                            datalinks.Add(new Tuple<SubstitutionObj.SubstitutionValueObj, double, double, SubstitutionObj, List<SubstitutionObj.SubstitutionValueObj>>(existing, existing.TransferredDemand, existing.TransferredDemand + link.TransferredDemand, ss, new List<SubstitutionObj.SubstitutionValueObj> { link }));
                        }
                        counts.SubstitutesMerged++;
                    }
                    else
                    {
                        // Old product null, new product the match.
                        links.Add(new Tuple<SubstitutionObj.SubstitutionValueObj, ProductObj, ProductObj>(link, null, substitute));
                        // Registering the new link means a later code in this set matching the
                        // same product merges into this link, with its current amount as the old
                        // amount.
                        linked[substitute] = link;
                        counts.SubstitutesLinked++;
                    }
                }
            }
            var importRecords = KeptRecords(document, indx);
            // Kept records are grouped by product code, keeping only codes that now match a
            // product.
            var importByCode = importRecords.Where(record => RecordText(record, 1).Length > 0).GroupBy(record => RecordText(record, 1)).Where(g => matches.TryGetValue(g.Key, out var matched) && (matched != null)).ToList();
            if (importByCode.Count > 0)
            {
                // Substitute codes of the kept transfer rows are looked up against the document's
                // products through ProductMatching.MatchCodes.
                var knownByCode = ProductMatching.MatchCodes(importByCode.SelectMany(g => g).Where(record => RecordText(record, 0) == "TRANSFER" && record.Count > 5).Select(record => RecordText(record, 3)).Where(code => code.Length > 0).Distinct(), document.Products);
                // A substitute code resolves through the caller's matches first, then through
                // MatchCodes, and null means it stays a bare code.
                ProductObj Resolve(string code)
                {
                    if (matches.TryGetValue(code, out var matched) && (matched != null))
                        return matched;
                    return knownByCode.TryGetValue(code, out var known) ? known.Product : null;
                }
                var transferredProducts = new HashSet<ProductObj>();
                var totalledProducts = new HashSet<ProductObj>();
                foreach (var group in importByCode)
                {
                    // group.Key is in matches with a non-null product, as the filter above
                    // ensured.
                    var pr = matches[group.Key];
                    if (pr.Substitutes.Count <= indx)
                        continue;
                    var ss = pr.Substitutes[indx];
                    bool given = false;
                    double transferGiven = 0.0;
                    var transferRecords = group.Where(record => RecordText(record, 0) == "TRANSFER" && record.Count > 5).ToList();
                    if (transferRecords.Count > 0)
                    {
                        // Transfer rows apply only to a product whose set has no substitutes, and
                        // only once per call. If two codes match one product, the first group's
                        // rows are applied and the other's rows are left.
                        if ((ss.Substitutes.Count == 0) && transferredProducts.Add(pr))
                        {
                            var linked = new Dictionary<ProductObj, SubstitutionObj.SubstitutionValueObj>();
                            var codes = new Dictionary<string, SubstitutionObj.SubstitutionValueObj>();
                            var fresh = new List<SubstitutionObj.SubstitutionValueObj>();
                            foreach (var record in transferRecords)
                            {
                                string id = RecordText(record, 3);
                                double amount = FromBase64(record[5]);
                                // Rows with no substitute code or a non-finite or non-positive
                                // amount are skipped but still count as applied.
                                if ((id.Length == 0) || !double.IsFinite(amount) || (amount <= 0))
                                    continue;
                                ProductObj substitute = Resolve(id);
                                // A substitute resolving to the product itself is dropped.
                                if (substitute == pr)
                                    continue;
                                SubstitutionObj.SubstitutionValueObj existing = null;
                                // Rows for the same resolved product, or for the same unresolved
                                // code, are summed into one new value.
                                if (substitute != null ? linked.TryGetValue(substitute, out existing) : codes.TryGetValue(id, out existing))
                                    existing.TransferredDemand += amount;
                                else
                                {
                                    var row = new SubstitutionObj.SubstitutionValueObj { ID = id, TransferredDemand = amount };
                                    if (substitute != null)
                                    {
                                        row.Product = substitute;
                                        linked[substitute] = row;
                                    }
                                    else
                                        codes[id] = row;
                                    fresh.Add(row);
                                }
                            }
                            // The new values are ordered largest first, and their total feeds the
                            // total/lost derivation below.
                            if (fresh.Count > 0)
                            {
                                fresh = fresh.OrderByDescending(link => link.TransferredDemand).ToList();
                                transfers.Add(new Tuple<ProductObj, SubstitutionObj, List<SubstitutionObj.SubstitutionValueObj>>(pr, ss, fresh));
                                transferGiven = fresh.Sum(link => link.TransferredDemand);
                                counts.ProductsGivenSubstitutes++;
                            }
                            // All the group's transfer rows are marked used even when none
                            // produced a value.
                            recordsUsed.AddRange(transferRecords);
                            counts.RowsApplied += transferRecords.Count;
                            given = true;
                        }
                        else
                            counts.RowsLeft += transferRecords.Count;
                    }
                    // Only the group's first total/lost row is considered.
                    var totals = group.FirstOrDefault(record => RecordText(record, 0) == "TOTALLOST" && record.Count > 4);
                    if (totals != null)
                    {
                        double total = FromBase64(totals[3]);
                        double lost = FromBase64(totals[4]);
                        // The transfers recorded for the product, with those given here, make up
                        // the difference between total and lost demand.
                        double existingTransferred = ss.Substitutes.Sum(sv => sv.TransferredDemand) + transferGiven;
                        double totalGiven = 0.0, lostGiven = 0.0;
                        // Both figures are taken when both are positive. With only a total, lost
                        // is the total less the transfers; with only lost, total is lost plus
                        // transfers. Total 100 with 60 newly given and none existing gives lost
                        // 40.
                        if (double.IsFinite(total) && double.IsFinite(lost) && (total > 0) && (lost > 0))
                        {
                            totalGiven = total;
                            lostGiven = lost;
                        }
                        else if (double.IsFinite(total) && (total > 0))
                        {
                            totalGiven = total;
                            lostGiven = Math.Max(0.0, total - existingTransferred);
                        }
                        else if (double.IsFinite(lost) && (lost > 0))
                        {
                            lostGiven = lost;
                            totalGiven = lost + existingTransferred;
                        }
                        // Figures apply only to a set whose total and lost are both zero, only
                        // when something positive was derived, and once per product.
                        if ((ss.totalDemand == 0) && (ss.lostDemand == 0) && ((totalGiven > 0) || (lostGiven > 0))
                                && totalledProducts.Add(pr))
                        {
                            // Old total and old lost are recorded as 0, which the zero check above
                            // guarantees.
                            crosses.Add(new Tuple<ProductObj, SubstitutionObj, double, double, double, double>(pr, ss, 0.0, totalGiven, 0.0, lostGiven));
                            recordsUsed.Add(totals);
                            counts.ProductsGivenTotals++;
                            counts.RowsApplied++;
                            given = true;
                        }
                        else
                            counts.RowsLeft++;
                    }
                    // A code counts as matched only if some of its rows were applied.
                    if (given)
                        codesMatched.Add(group.Key);
                }
            }
            counts.CodesMatched = codesMatched.Count;
            // With no change of any kind there is no DoingObj.
            if ((links.Count == 0) && (datalinks.Count == 0) && (crosses.Count == 0) && (transfers.Count == 0) && (recordsUsed.Count == 0))
                return null;
            // As in TransferImport, these are matched codes not yet recorded against their product
            // by Matches, ID or UPC.
            var unmatchedCodes = codesMatched.Select(kk => (code: kk, product: matches[kk])).Where(fn => !fn.product.Matches.Contains(fn.code) && (fn.product.ID != fn.code) && (fn.product.UPC != fn.code) && ((string.IsNullOrWhiteSpace(fn.product.UPC)) || (ProductCodes.Pad14(fn.product.UPC) != ProductCodes.Pad14(fn.code)))).Select(fn => new Tuple<ProductObj, string>(fn.product, fn.code)).ToList();
            return new DoingObj(document) { doingAction = "Manage Substitute Data", index1 = indx, targetObject = document, referenceObject1 = links, referenceObject2 = datalinks, referenceObject3 = crosses, referenceObject4 = transfers, referenceObject5 = recordsUsed, referenceObject6 = unmatchedCodes };
        }

        /// <summary>
        /// A row of substitute transfer data read from a sheet.
        /// </summary>
        public sealed class TransferRow
        {
            /// <summary>
            /// The product's code; the code part of the cell in matrix import.
            /// </summary>
            public string ProductID { get; set; }
            public string ProductDescription { get; set; }
            public string SubstituteID { get; set; }
            public string SubstituteDescription { get; set; }
            /// <summary>
            /// The demand moved to the substitute. In matrix import it is the product of the amount
            /// columns and sums repeated pairs.
            /// </summary>
            public double Amount { get; set; }
        }

        /// <summary>
        /// A row of total and lost demand data read from a sheet.
        /// </summary>
        public sealed class TotalLostRow
        {
            public string ProductID { get; set; }
            /// <summary>
            /// When no description is given, this holds the product cell text.
            /// </summary>
            public string Description { get; set; }
            /// <summary>
            /// NaN when the figure had no column; Lost likewise.
            /// </summary>
            public double Total { get; set; }
            public double Lost { get; set; }
        }

        /// <summary>
        /// An external product which may be added when transferring substitutes.
        /// </summary>
        public sealed class ExternalProduct
        {
            /// <summary>
            /// A product or substitute code from the transfer data, with its first description.
            /// </summary>
            public string ID { get; set; }
            public string Description { get; set; }
        }

        /// <summary>
        /// The columns within a spreadsheet matrix which make up one substitute:
        /// its product code, its description, and those of its transferred demand factors.
        /// </summary>
        public sealed class SubstituteColumns
        {
            /// <summary>
            /// 1-based; below 1 means this substitute is never read.
            /// </summary>
            public int CodeColumn { get; set; }
            /// <summary>
            /// Below 1 means the code cell text is used as the description.
            /// </summary>
            public int DescriptionColumn { get; set; }
            /// <summary>
            /// Every listed column must read as a number, and the values are multiplied together.
            /// </summary>
            public List<int> AmountColumns { get; set; } = new List<int>();
        }

        /// <summary>
        /// An unmatched code within a substitute data set, with how often it is listed,
        /// the demand transferred to it, and what the kept import rows hold for it.
        /// </summary>
        public sealed class UnmatchedCode
        {
            public string Code { get; set; }
            /// <summary>
            /// Left empty unless a kept row gives a description that differs from the code.
            /// </summary>
            public string Description { get; set; } = string.Empty;
            /// <summary>
            /// The number of links in the set that list this code without a product.
            /// </summary>
            public int ListedBy { get; set; }
            /// <summary>
            /// Demand the set's links transfer to this code.
            /// </summary>
            public double TransferTo { get; set; }
            /// <summary>
            /// NaN unless a kept total/lost row exists for the code; Lost likewise.
            /// </summary>
            public double Total { get; set; } = double.NaN;
            public double Lost { get; set; } = double.NaN;

            /// <summary>
            /// Kept import rows of either type whose product code is this code.
            /// </summary>
            public int KeptRows { get; set; }
            /// <summary>
            /// The sum of finite amounts in this code's kept transfer rows.
            /// </summary>
            public double TransferFrom { get; set; }
        }
    }
}

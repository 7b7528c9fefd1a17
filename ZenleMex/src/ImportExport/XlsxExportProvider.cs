/*
 * Writes a batch of tasks to an .xlsx workbook with one worksheet. DoExport opens the target
 * stream, sets the page layout and named cell styles, then walks the task enumerator. On the first
 * accepted task it writes custom header rows and column names. Each task is then split into value
 * groups, and the matching rules append rows either from the task's own values or from a
 * downloaded CSV attachment. A row counter is passed through every writer, and each writer returns
 * the next free row; footer rows follow the tasks before the workbook is saved and optionally
 * moved.
 */
using CsvHelper;
using CsvHelper.Configuration;
using Newtonsoft.Json;
using TalraVan.Exceptions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using ZenleMex.Api;
using ZenleMex.ImportExport.OOXML;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ZenleMex.ImportExport
{
    public class XlsxExportProvider : ExportProvider
    {
        /// <summary>
        /// Starts as Stream.Null so the finally block in DoExport can tell whether a real stream
        /// was ever opened.
        /// </summary>
        private Stream saveStream = Stream.Null;

        public XlsxExportProvider(
            int formId,
            List<FieldMetaData> form,
            ExportSettings settings,
            ApiCommunicator api,
            SyncItemsContainerV2 container,
            IWorkerLogger logger, 
            bool isRealTime) : base(formId, form, settings, api, container, logger, isRealTime)
        {
        }


        /// <summary>
        /// Expects the enumerator to be already positioned on its first task, because the loop
        /// reads Current before the first MoveNext. A LineAbortException fails only that task; any
        /// other exception ends the export after the finally block disposes the stream.
        /// </summary>
        public override void DoExport(IEnumerator<TaskWithNotes> tasks)
        {
            try
            {
                // The file name is built from the current time and the container user's first and
                // last name.
                string exportpath = Path.Combine(_settings.Path, _settings.GetFileName(DateTime.Now, _container.User.FirstName, _container.User.LastName));
                // FileMode.Create below overwrites an existing file of the same name; when the
                // directory is missing the workbook is built in a MemoryStream instead.
                if (Directory.Exists(_settings.Path))
                {
                    try
                    {
                        // открыть файл  
                        saveStream = new FileStream(exportpath, FileMode.Create);

                    }
                    catch(Exception e)
                    {
                        // Wraps the open failure in a JobAbortException carrying the path and the
                        // original message, which ends the whole export.
                        throw new JobAbortException(string.Format(TalraVan.Resources.SyncText.ExportFileError, exportpath, e.Message), e);
                    }
                    

                }
                else
                {
                    // открыть поток в памяти
                    _logger.Log(SyncText.ExportUseMS);
                    saveStream = new MemoryStream();
                }
                _logger.Log(SyncText.ExportWriteInto, exportpath);

                // заполнить файл
                using (var doc = new SpreadsheetDocument())
                {
                    // появляется книга
                    doc.Worksheets.Add(_settings.Name);

                    // лист
                    Worksheet ws = doc.Worksheets[0];
                    BuildWorkSheet(ws);

                    // Headers are delayed until the first task that passes the step check, since
                    // custom header cells can read values from that task's form.
                    bool firstRow = true;

                    List<string> headers = CalculateHeaders(_settings.Rules.OfType<ExportRule>().ToArray());
                    int rowNumber = 0;

                    do
                    {
                        TaskWithNotes task = tasks.Current;

                        // In a do-while, continue jumps to the MoveNext condition, so a skipped
                        // task still advances the enumerator.
                        if (!RegisterHelper.CheckRequestedStep(_settings, task, _logger))
                            continue;

                        if (firstRow)
                        {
                           
                                // Returns the first row below the headers, for example 4 after two
                                // custom header rows and the column-name row.
                                rowNumber = WriteHeaders(ws, headers, task, _form);
                                firstRow = false;
                            
                        }
                        try
                        {
                            // Each task may append zero or more rows; the returned index is where
                            // the next task starts.
                            rowNumber = ExportTask(ws, headers, task, rowNumber);
                            _logger.Log(SyncText.ExportTaskSaved, task.Id);
                            Success++;
                        }
                        catch (LineAbortException aex)
                        {
                            _logger.LogError(SyncText.ExportTaskAborted, task?.Id.ToString() ?? "", aex.Reason);
                            Errors++;
                        }
                    }
                    while (tasks.MoveNext());

                    // Footer arrays that are null or empty are skipped; each remaining array
                    // becomes one row after the last task.
                    foreach (string[] hs in _settings.CustomFooter?.Where(hs => hs != null && hs.Length > 0) ?? Enumerable.Empty<string[]>())
                        rowNumber = WriteStringArray(ws, hs, rowNumber);

                    // записать файл на диск
                    doc.Save(saveStream);
                }


                // закрыть поток до перемещения
                saveStream.Dispose();

                // переместить файл
                if (!string.IsNullOrWhiteSpace(_settings.MovePath))
                {
                    // The stream was disposed above so the file is no longer held open when
                    // File.Move runs; a failed move is only logged as a warning.
                    try
                    {
                        _logger.Log(SyncText.ExportMoveMessage, _settings.MovePath);

                        // Keeps the file name and only replaces the directory.
                        var newPlace = Path.Combine(_settings.MovePath, Path.GetFileName(exportpath));
                        File.Move(exportpath, newPlace);
                    }
                    catch (Exception e)
                    {
                        _logger.LogWarning(SyncText.ImportMoveError, e.Message);
                    }
                }
                
            }
            finally
            {
                // уничтожить файловый поток
                if (saveStream != null && saveStream != Stream.Null)
                    saveStream.Dispose();
                
            }
        }

        /// <summary>
        /// Sets the print layout and registers the three named styles Date, Money and Number that
        /// the Add helpers look up by name.
        /// </summary>
        private void BuildWorkSheet(Worksheet ws)
        {
            // orientation
            ws.PageSetup.Orientation = PageOrientation.Landscape;
            // scale (размер страницы)  - по ширине весь лист вмещается
            ws.PageSetup.FitToPage = true;
            // формат бумаги a4
            ws.PageSetup.PaperSize = PaperSize.A4;


            //  первая строка данные - переходим ко второй
            ws.FirstDataRow = 2;

            // стилизация 
            Stylesheet stylesheet = ws.Stylesheet;

            // для даты 
            Style numberDate = ws.Stylesheet.CreateNamedStyle("Date");
            // Date cells use the mm-dd-yy format, right aligned without wrapping.
            numberDate.Alignment = stylesheet.Add(new Alignment() { HorizontalAlignment = HorizontalAlignment.Right, WrapText = false });
            numberDate.NumberFormat = stylesheet.Add(new NumberFormat("mm-dd-yy"));

            //  для денег
            Style numberMoney = ws.Stylesheet.CreateNamedStyle("Money");
            numberMoney.Alignment = new Alignment() { HorizontalAlignment = HorizontalAlignment.Right, WrapText = false };
            // Money cells show two decimals; Number cells below show whole numbers.
            numberMoney.NumberFormat = new NumberFormat("0.00");

            //  для целых
            Style numberInt = ws.Stylesheet.CreateNamedStyle("Number");
            numberInt.Alignment = new Alignment() { HorizontalAlignment = HorizontalAlignment.Right, WrapText = false };
            numberInt.NumberFormat = new NumberFormat("0");

        }

        /// <summary>
        /// Формирует список столбцов из настроек 
        /// </summary>
        private List<string> CalculateHeaders(ExportRule[] rules)
        {
            // Collects each distinct column name in first-seen order across all rules, so every
            // row uses the same column positions. Example: maps [Name, Sum] and [Sum, Date] give
            // [Name, Sum, Date].
            List<string> headers = new List<string>();
            foreach (ExportRule rule in rules)
            {
                foreach (ColumnMap column in rule.Map)
                {
                    if (!headers.Contains(column.CsvColumnName)) headers.Add(column.CsvColumnName);
                }
            }
            return headers;
        }

        /// <summary>
        /// Добавление заголовков в документ
        /// </summary>
        private int WriteHeaders(Worksheet ws, List<string> headers, TaskWithNotes task, List<FieldMetaData> form)
        {
            // Row 1 is the first worksheet row; each non-empty custom header array takes one row,
            // then the column-name row follows unless SkipColumnNames is set.
            int rowIndex = 1;

            // заполняем наши кастомные заголовки
            foreach (string[] hs in _settings.CustomHeader?.Where(hs => hs != null && hs.Length > 0) ?? Enumerable.Empty<string[]>())
                WriteCustomHeader(ws, hs, rowIndex++, task);

            // если не запрошено не выводить заголовки столбцов
            if (!_settings.SkipColumnNames)
            {
                // теперь те что из мета дата
                for (int i = 1; i <= headers.Count; i++)
                {
                    // Columns are 1-based while the list is 0-based, hence headers[i - 1].
                    ws.Cells.AddCell(rowIndex, i, ws.Strings.AddString(headers[i - 1]), null, null);
                }
                rowIndex++;
            }

            // Returns the next free row, which is 1 when there are no custom headers and column
            // names are skipped.
            return rowIndex;
        }

        /// <summary>
        /// Запись кастомной шапки
        /// </summary>
        private void WriteCustomHeader(Worksheet ws, string[] array, int rowIndex, TaskWithNotes task)
        {
            int cellIndex = 1; // начните с первого столбца (1)
            foreach (string item in array)
            {
                WriteCustomHeaderValue(ws, rowIndex, cellIndex++, item, task);
            }
        }
        /// <summary>
        /// Each custom header item is either empty, a formula, a ${field} or ${field:format}
        /// placeholder, or literal text.
        /// </summary>
        private void WriteCustomHeaderValue(Worksheet ws, int rowIndex, int colIndex, string item, TaskWithNotes task)
        {
            // обработка специальных случаев
            if (string.IsNullOrEmpty(item))
            {
                ws.Cells.AddCell(rowIndex, colIndex, ws.Strings.AddString(""), null, null);
            } else if (item.StartsWith("formula:=")) 
            {
                // формула
                string s = item.Substring(8, item.Length-8);
                // Substring(8) drops only "formula:" and keeps the equals sign, so
                // "formula:=SUM(A2:A9)" becomes the formula "=SUM(A2:A9)", written with no string
                // value.
                ws.Cells.AddCell(rowIndex, colIndex, null, null, s);
            } else if (item.StartsWith("${") && item.EndsWith("}"))
            {
                // значение из формы, возможно с форматом
                var v = item.Substring(2, item.Length - 3);
                // Splitting on ':' turns "${Created:dd.MM.yyyy}" into field Created and format
                // dd.MM.yyyy; a format containing a colon, like HH:mm, yields three parts and
                // falls through to the plain text branch.
                var ma = v.Split(':');

                var one = ma.FirstOrDefault() ?? "";
                // Field names match case-insensitively; the first matching form value wins, and an
                // unmatched name writes an empty cell.
                var f = task.Form?.FirstOrDefault(x => x.Field?.Name.Equals(one, StringComparison.InvariantCultureIgnoreCase) ?? false);
                if (f == null)
                    ws.Cells.AddCell(rowIndex, colIndex, ws.Strings.AddString(""), null, null);
                else if (f.Date.HasValue && ma.Length == 2)
                    // формат поддерживается только для дат
                    ws.Cells.AddCell(rowIndex, colIndex, ws.Strings.AddString(f.Date.Value.ToString(ma[1])), null, null);
                else
                    ws.Cells.AddCell(rowIndex, colIndex, ws.Strings.AddString(f.GetText()), null, null);
            } else
            {
                ws.Cells.AddCell(rowIndex, colIndex, ws.Strings.AddString(item ?? ""), null, null);
            }
        }

        /// <summary>
        /// Запись строкового массива в виде строки
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="array"></param>
        /// <param name="rowIndex"></param>
        private int WriteStringArray(Worksheet ws, string[] array, int rowIndex)
        {
            
            // Writes the items left to right from column 1 and returns the row below.
            int cellIndex = 1; // начните с первого столбца (1)
            foreach (string item in array)
            {
                ws.Cells.AddCell(rowIndex, cellIndex++, ws.Strings.AddString(item), null, null);
            }
            return rowIndex + 1;
        }

        /// <summary>
        /// Запись списка в строку с распределением по столбцам в соответствии с правилом
        /// </summary>
        private int WriteValues(Worksheet ws, int taskId, ColumnMap[] map, List<string> headers, Dictionary<int, FormValue> taskValues, List<Tuple<int, FormValue>> tableValues, int rowIndex)
        {
            // With no column map no row is written and the row index is returned unchanged.
            if (map == null || map.Length == 0) return rowIndex;
            int colIndex = 1;
            foreach (string header in headers)
            {
                // A missing value becomes an empty string, which the date and number branches
                // write as an empty styled cell and the other branches as empty text.
                object value = FindValueObject(taskId, map, header, taskValues, tableValues, false) ?? "";
                var colMap = map.FirstOrDefault(x => x.CsvColumnName == header);

                // ExcelType picks the cell kind: date, number or text. When it is unset or
                // unknown, the kind is guessed from the value's runtime type.
                if (colMap?.ExcelType == "date")
                {
                    if (value is DateTime)
                    {
                        // DateTime пишем как дату с форматом
                        AddDate(ws, rowIndex, colIndex, value as DateTime?);
                    }
                    else
                    {
                        // неприводимые к дате типы в пустую ячейку
                        AddDate(ws, rowIndex, colIndex, null);
                    }
                }
                else if (colMap?.ExcelType == "number")
                {
                    if (value is int)
                    {
                        AddInt32(ws, rowIndex, colIndex, value as int?);
                    }
                    else if (value is long)
                    {
                        AddInt64(ws, rowIndex, colIndex, value as long?);
                    }
                    else if (value is DateTime)
                    {
                        // A DateTime in a number column is written as an empty date-styled cell.
                        AddDate(ws, rowIndex, colIndex, null);
                    }
                    else if (value is decimal)
                    {
                        AddMoney(ws, rowIndex, colIndex, value as decimal?);
                    }
                    else 
                    {
                        // String values are tried as int, then long, then decimal. Under a
                        // comma-decimal culture such as ru-RU, "12.5" fails the first two decimal
                        // attempts and succeeds as "12,5", giving 12.5. Text that parses under
                        // none of these is written as an empty Money cell.
                        string sva = value?.ToString();
                        if (int.TryParse(sva, out int r)) AddInt32(ws, rowIndex, colIndex, r);
                        else if (long.TryParse(sva, out long l)) AddInt64(ws, rowIndex, colIndex, l);
                        else if (decimal.TryParse(sva, NumberStyles.Float, CultureInfo.CurrentCulture, out decimal d)) AddMoney(ws, rowIndex, colIndex, d);
                        else if (sva != null && decimal.TryParse(sva.Replace(",", "."), out decimal dc)) AddMoney(ws, rowIndex, colIndex, dc);
                        else if (sva != null && decimal.TryParse(sva.Replace(".", ","), out decimal dr)) AddMoney(ws, rowIndex, colIndex, dr);
                        else AddMoney(ws, rowIndex, colIndex, null);
                    }
                    
                }
                else if (colMap?.ExcelType == "text") AddText(ws, rowIndex, colIndex, value?.ToString());
                else
                {

                    // не задано значит угадываем
                    if (value is int)
                    {
                        AddInt32(ws, rowIndex, colIndex, value as int?);
                    }
                    else if (value is long)
                    {
                        AddInt64(ws, rowIndex, colIndex, value as long?);
                    }
                    else if (value is DateTime)
                    {
                        AddDate(ws, rowIndex, colIndex, value as DateTime?);
                    }
                    else if (value is decimal)
                    {
                        AddMoney(ws, rowIndex, colIndex, value as decimal?);
                    }
                    else // по умолчанию текст
                    {
                        // Anything else, including strings, is written as shared-string text.
                        AddText(ws, rowIndex, colIndex, value?.ToString());
                    }
                }

                colIndex++;
            }
            return rowIndex + 1;
        }

        // далее по типам данных
        private static int AddText(Worksheet ws, int rowIndex, int colIndex, string obj)
        {
            ws.Cells.AddCell(rowIndex, colIndex++, ws.Strings.AddString(obj), null, null);
            return colIndex;
        }
        private static int AddMoney(Worksheet ws, int rowIndex, int colIndex, decimal? obj)
        {
            // Looks up the named style created in BuildWorkSheet and registers a cell style for it
            // on every call.
            CellStyle cellStyle = ws.Stylesheet.AddCellStyle("Money", ws.Stylesheet.GetStyleByName("Money"));
            Cell dataCell = ws.Cells.AddCell(rowIndex, colIndex++, (object)obj, cellStyle, null);
            return colIndex;
        }
        private static int AddDate(Worksheet ws, int rowIndex, int colIndex, DateTime? obj)
        {
            CellStyle cellStyle = ws.Stylesheet.AddCellStyle("Date", ws.Stylesheet.GetStyleByName("Date"));
            ws.Cells.AddCell(rowIndex, colIndex++, (object)obj, cellStyle, null);
            return colIndex;
        }
        private static int AddInt64(Worksheet ws, int rowIndex, int colIndex, long? obj)
        {
            CellStyle cellStyle = ws.Stylesheet.AddCellStyle("Number", ws.Stylesheet.GetStyleByName("Number"));
            ws.Cells.AddCell(rowIndex, colIndex++, (object)obj, cellStyle, null);
            return colIndex;
        }
        private static int AddInt32(Worksheet ws, int rowIndex, int colIndex, int? obj)
        {
            CellStyle cellStyle = ws.Stylesheet.AddCellStyle("Number", ws.Stylesheet.GetStyleByName("Number"));
            ws.Cells.AddCell(rowIndex, colIndex++, (object)obj, cellStyle, null);
            return colIndex;
        }

        /// <summary>
        /// Выгружает одну запись в лист
        /// </summary>
        private int ExportTask(Worksheet ws, List<string> headers, TaskWithNotes task, int rowIndex)
        {
            _logger.Log(SyncText.ExportProcessTask, task.Id);

            // When ProcessTaskAfterSuccessExport returns false the task adds no rows, yet DoExport
            // still counts it as saved.
            if (!ProcessTaskAfterSuccessExport(task.Id)) return rowIndex;

            // EnumerateTask yields value groups, each with a header, a table-footer flag and
            // values. Every rule that FindRule returns for a group appends its own rows in order,
            // so one group can produce several rows or none.
            foreach (var et in CsvExportProvider.EnumerateTask(_form, _settings.Rules, task, _settings.SkipEmptyTableFooter, _settings.SkipTaskValuesIfTableExists))
            {
                var rules = _settings.FindRule(et.Header, GetStringValues(et, String.IsNullOrEmpty(et.Header)), et.IsTableFooter);
                foreach (var rule in rules)
                    rowIndex = ApplyRule(ws, task.Id, headers, rule, et, rowIndex);
            }
            return rowIndex;
        }

        /// <summary>
        /// Применяет правило к строке задаче, определяет путь для файловых трансформаций и для прямых операций
        /// </summary>
        private int ApplyRule(Worksheet ws, int taskId, List<string> headers, ExportRule rule, ExportTaskValues taskValues, int rowIndex)
        {
            // File-transformation rules produce one row per record of an attached CSV; other rules
            // produce at most one row from the task values.
            if (rule.IsFileTransformation)
                return WriteWorksheet(ws, taskId, rule, headers, taskValues.Values, rowIndex);
            else
                return WriteValues(ws, taskId, rule.Map, headers, taskValues.Values, taskValues.TableValues, rowIndex);
        }

        /// <summary>
        /// Записывает строки из файла трансформации по указанному правилу
        /// </summary>
        private int WriteWorksheet(Worksheet ws, int taskId, ExportRule rule, List<string> headers, Dictionary<int, FormValue> taskValues, int rowIndex)
        {
            // Errors here never stop the export: they are logged and the current row index is
            // returned, so rows already written for earlier CSV records stay and later output
            // continues below them.
            try
            {
                HashSet<string> warnings = new HashSet<string>();

                //Ищем условие
                ExportConditionAnd condition = rule.Condition as ExportConditionAnd;
                // The rule must be an AND condition whose first part is a form-value condition;
                // that condition's field holds the CSV attachment.
                if (condition is null) throw new FileTransformException(SyncText.FileTransformInternalError);
                //ищем поле с параметром
                var field = condition.ConditionOne as ExportFormValueConition;
                if (field is null) throw new FileTransformException(SyncText.FileTransformInternalError);
                //Ищем вложение csv-файла с данными трансформации
                string fieldName = field.LorlerexFieldName;
                int? fieldId = field.LorlerexFieldId;
                if (fieldId is null)
                    throw new FileTransformException(SyncText.FileTransformCsvNotFound, fieldName);
                // Only the first attachment whose extension is exactly ".csv" is used, and the
                // comparison is case-sensitive. A field id missing from taskValues throws
                // KeyNotFoundException, which the general catch below logs.
                Attachment attachment = taskValues[(int)fieldId].Files.FirstOrDefault(x => Path.GetExtension(x.Name) == ".csv");
                if (attachment is null)
                    throw new FileTransformException(SyncText.FileTransformCsvNotFound, fieldName);

                //читаем файл трансформации
                using (var stream = _api.DownloadFileStream(attachment.DownloadUrl))
                using (StreamReader sr = new StreamReader(stream, _settings.GetEncoding(), false))
                using (CsvReader csv = new CsvReader(sr, new CsvConfiguration(CultureInfo.InvariantCulture) 
                { Delimiter = _settings.Delimiter ?? CultureInfo.CurrentCulture.TextInfo.ListSeparator }, false))
                {
                    // The delimiter falls back to the current culture's list separator; the first
                    // record is read as the header row and each later record becomes one worksheet
                    // row.
                    if (csv.Read()) csv.ReadHeader();
                    while (csv.Read())
                    {
                        int cellIndex = 1;
                        foreach (string header in headers)
                        {
                            // Columns follow the shared header order, so columns this rule does
                            // not map stay empty.
                            var columnMap = rule.Map.FirstOrDefault(x => x.CsvColumnName == header);

                            if (columnMap is null)
                            {
                                // пустая запись
                                ws.Cells.AddCell(rowIndex, cellIndex++, ws.Strings.AddString(""), null, null);
                            }
                            else if (columnMap.Type == ColumnType.TextFromFile && !string.IsNullOrWhiteSpace(columnMap.FieldInFile))
                            {
                                // A missing CSV field name is collected in a set, so each one is
                                // warned about once per call, and its cell is left empty.
                                if (!csv.HeaderRecord.Contains(columnMap.FieldInFile))
                                    warnings.Add(string.Format(SyncText.FileTransformFieldNotFoundInFile, columnMap.FieldInFile));
                                ws.Cells.AddCell(rowIndex, cellIndex++, ws.Strings.AddString(csv.HeaderRecord.Contains(columnMap.FieldInFile) ? csv[columnMap.FieldInFile] : ""), null, null);
                            }
                            else
                            {
                                // Other mapped columns take the task's own value, repeated on
                                // every CSV row.
                                ws.Cells.AddCell(rowIndex, cellIndex++, ws.Strings.AddString(FindValue(taskId, rule.Map, header, taskValues, null)), null, null);
                            }
                        }
                        rowIndex++;
                    }
                }

                // отобразить уведомления
                foreach (string warn in warnings) _logger.LogWarning(warn);

                return rowIndex;
            }
            catch (FileTransformException ex)
            {
                // FileTransformException carries a ready message in Reason; any other error is
                // logged with its message.
                _logger.LogError(ex.Reason);
                return rowIndex;
            }
            catch (Exception e)
            {
                _logger.LogError(SyncText.ExportFileTransformError, e.Message);
                return rowIndex;
            }
        }
    }
}

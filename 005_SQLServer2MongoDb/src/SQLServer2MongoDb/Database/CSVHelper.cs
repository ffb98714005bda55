/*
 * Reads delimited or fixed-width text files into rows for import, lists their columns, and writes
 * lists of dictionaries back out as delimited text. ReadData opens one file, or many files in
 * parallel, and passes each stream to GetRows. GetRows picks a reader by mode: one row whose cells
 * all hold the whole file, byte-counted fixed-width columns, batched CsvHelper reading converted
 * on worker tasks, or CsvHelper records read one by one. Each raw MyDataRow goes through the
 * caller's Func_DataRowToItem. The result is either collected and returned or pushed to a
 * MemoryOptimizationCallback through beforeSync, syncItem, releaseItem and afterSync. Integer
 * codes select encodings and delimiters, and isShowMsgBox decides whether failures show a message
 * box or become exceptions.
 */
using CsvHelper;
using CsvHelper.Configuration;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
namespace SQLServer2MongoDb.Database
{
	public static class CSVHelper
	{
		private static string excelOldVersionConnectionString;

		/// <summary>
		/// Reduces a path or connection-style string to a bare file name for messages. The text
		/// between ';Data Source=' (13 characters, hence the +13) and the next ';Extended' is taken
		/// first. Everything up to the last backslash, or the last slash if there is no backslash,
		/// is then dropped. Example: 'x;Data Source=dir\f.csv;Extended y' gives 'dir\f.csv', then
		/// 'f.csv'. Without ';Extended' the whole string goes on to the path step. Null or empty
		/// input returns an empty string.
		/// </summary>
		private static string FormatFileName(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
			{
				return string.Empty;
			}
			if (fileName.Contains(";Data Source="))
			{
				checked
				{
					int num = fileName.IndexOf(";Data Source=") + 13;
					int num2 = fileName.IndexOf(";Extended", num + 1);
					if (num2 != -1)
					{
						fileName = fileName.Substring(num, num2 - num);
					}
				}
			}
			if (fileName.Contains("\\") || fileName.Contains("/"))
			{
				int num3 = fileName.LastIndexOf("\\");
				if (num3 == -1)
				{
					num3 = fileName.LastIndexOf("/");
				}
				fileName = fileName.Substring(num3 + 1);
			}
			return fileName;
		}

		/// <summary>
		/// Shows the message in a box, or throws it as an Exception when isShowMsgBox is false, so
		/// a caller passing false never reaches the code after the call. msg is always run through
		/// string.Format, so any literal braces in it must be escaped.
		/// </summary>
		private static void ShowMessage(bool isShowMsgBox, string fileName, string msg, params object[] list)
		{
			if (isShowMsgBox)
			{
				MessageBox.Show(FormatFileName(fileName) + ": " + string.Format(msg, list));
				return;
			}
			throw new Exception(FormatFileName(fileName) + ": " + string.Format(msg, list));
		}

		private static void ShowErrorMessage(bool isShowMsgBox, string fileName, string msg, params object[] list)
		{
			// msg is formatted only when arguments are given, so an exception message containing
			// braces passes through as plain text instead of being read as a format string.
			string text = FormatFileName(fileName) + ": " + (list == null || list.Length == 0 ? msg : string.Format(msg, list));
			// With a box the method returns normally and the caller carries on; without one the
			// throw takes the place of the caller's own return.
			if (isShowMsgBox)
			{
				MessageBox.Show(text, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
				return;
			}
			throw new Exception(text);
		}

		/// <summary>
		/// Opens the file read-only while letting other processes keep reading and writing it, so a
		/// file still held open elsewhere can be read. The caller owns the returned stream and must
		/// dispose it.
		/// </summary>
		public static FileStream GetConnection(FileInfo file)
		{
			return new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		}

		/// <summary>
		/// Maps the stored encoding choice 0–3 to a fixed code page. Any other value, negatives
		/// included, falls back to the same code page as 0. The result feeds Encoding.GetEncoding
		/// in every read and in ExportFile.
		/// </summary>
		public static int GetEncodingCodePage(int fileEncoding)
		{
			switch (fileEncoding)
			{
			case 0:
				return 65001;
			case 1:
				return 1200;
			case 2:
				return 1104;
			case 3:
				return 10001;
			default:
				return 65001;
			}
		}

		/// <summary>
		/// Returns the path unchanged, so the null checks after it in GetSheets and ReadColumns
		/// only trip when the caller passes null.
		/// </summary>
		private static string GetExcelTempPath(string filePath, bool isShowMsgBox)
		{
			return filePath;
		}

		private static void RemoveExcelTempPath(string filePath)
		{
		}

		/// <summary>
		/// Treats a text file as having a single sheet named after the file. On failure the error
		/// is shown and an empty array is returned. When isShowMsgBox is false, the exception
		/// thrown by ShowErrorMessage propagates instead, and the finally step runs either way.
		/// </summary>
		public static string[] GetSheets(string filePath, int fileEncoding, bool isShowMsgBox)
		{
			string text = GetExcelTempPath(filePath, isShowMsgBox);
			if (text == null)
			{
				return null;
			}
			List<string> list = null;
			try
			{
				checked
				{
					list = new List<string>
					{
						new FileInfo(text).Name
					};
					return (list != null) ? list.ToArray() : null;
				}
			}
			catch (Exception ex)
			{
				ShowErrorMessage(isShowMsgBox, filePath, "Read sheet fail: " + ex.Message);
				return new string[0];
			}
			finally
			{
				RemoveExcelTempPath(text);
			}
		}

		/// <summary>
		/// Runs GetSheets on a background task after a one-second pause and wraps the names as a
		/// tree: one 'File' root with a table node for each name. Any exception, including one
		/// thrown by ShowErrorMessage when isShowMsgBox is false, is caught and returned in
		/// ErrorMsg rather than faulting the task. The local time zone is reported as
		/// SQLServerTimeZone.
		/// </summary>
		public static Task<TestConnectDbResult> GetSheetsAsync(string filePath, int fileEncoding, bool isShowMsgBox)
		{
			return Task.Factory.StartNew(delegate
			{
				Thread.Sleep(1000);
				try
				{
					string[] sheets = GetSheets(filePath, fileEncoding, isShowMsgBox);
					List<SQLTableAndViewModel> list = new List<SQLTableAndViewModel>();
					SQLTableAndViewModel sQLTableAndViewModel = SQLTableAndViewModel.MakeRoot("File");
					checked
					{
						foreach (string text in sheets)
						{
							sQLTableAndViewModel.Children.Add(SQLTableAndViewModel.MakeTable("", text, false));
						}
						list.Add(sQLTableAndViewModel);
						return new TestConnectDbResult
						{
							TableAndViewList = list,
							SQLServerTimeZone = TimeZoneInfo.Local
						};
					}
				}
				catch (Exception ex)
				{
					return new TestConnectDbResult
					{
						ErrorMsg = ex.Message
					};
				}
			});
		}

		/// <summary>
		/// Lowercases the text and strips accents. FormD decomposition splits an accented letter
		/// into a base letter plus non-spacing marks, and the marks are dropped. 'đ' has no
		/// decomposition, so it is replaced explicitly. Example: 'Đà' becomes 'đà', decomposes to
		/// đ, a and a grave mark, loses the mark, then maps to 'da'. Null, empty or whitespace
		/// input returns an empty string.
		/// </summary>
		public static string ToUnsignedLowerText(string text)
		{
			checked
			{
				if (string.IsNullOrWhiteSpace(text))
				{
					return string.Empty;
				}
				text = text.ToLower();
				string text2 = text.Normalize(NormalizationForm.FormD);
				StringBuilder stringBuilder = new StringBuilder();
				int num = text2.Length - 1;
				for (int i = 0; i <= num; i++)
				{
					if (CharUnicodeInfo.GetUnicodeCategory(text2[i]) != UnicodeCategory.NonSpacingMark)
					{
						stringBuilder.Append(text2[i]);
					}
				}
				stringBuilder = stringBuilder.Replace('đ', 'd');
				return stringBuilder.ToString().Normalize(NormalizationForm.FormD);
			}
		}

		/// <summary>
		/// Maps each 1-based column key to its 0-based index, e.g. key 3 to 2. The keys come from a
		/// dictionary, so Add never sees a duplicate. An empty input gives an empty map, and a null
		/// input throws.
		/// </summary>
		private static Dictionary<int, int> ParseSupportColumnsIndex(Dictionary<int, ColumnImportInfo> supportColumns)
		{
			Dictionary<int, int> dictionary = new Dictionary<int, int>();
			checked
			{
				foreach (KeyValuePair<int, ColumnImportInfo> supportColumn in supportColumns)
				{
					dictionary.Add(supportColumn.Key, supportColumn.Key - 1);
				}
				return dictionary;
			}
		}

		/// <summary>
		/// Maps the delimiter code to the separator string used by CsvHelper, TextFieldParser and
		/// ExportFile. Codes outside 0–3 fall back to a comma, including 4 and 5, which ReadColumns
		/// and GetRows treat as special modes. Every result is a single character, which ExportFile
		/// relies on when it cuts off the trailing separator.
		/// </summary>
		private static string GetDelimiter(int delimiter)
		{
			switch (delimiter)
			{
			case 0:
				return ",";
			case 1:
				return "\t";
			case 2:
				return ";";
			case 3:
				return "|";
			default:
				return ",";
			}
		}

		/// <summary>
		/// Same mapping as GetDelimiter, returned as a char.
		/// </summary>
		private static char GetDelimiterChar(int delimiter)
		{
			switch (delimiter)
			{
			case 0:
				return ',';
			case 1:
				return '\t';
			case 2:
				return ';';
			case 3:
				return '|';
			default:
				return ',';
			}
		}

		/// <summary>
		/// Whole-file mode reads the entire stream as one string, so the whole file is held in
		/// memory at once. That string goes into every one of the totalColumn cells of a single
		/// row, which func converts with line number 1. An unknown column count (-1) becomes one
		/// cell. The returned list holds at most one item, and none when func returns null.
		/// </summary>
		private static List<QueryServiceInfomation.RowInfo> GetFull(QueryServiceInfomation queryService, FileStream fileStream, int fileCoding, int totalColumn, Func_DataRowToItem<QueryServiceInfomation.RowInfo> func, ReadExcelProcessInfo processInfo, ColumnDataManager columnDataManager)
		{
			List<QueryServiceInfomation.RowInfo> list = new List<QueryServiceInfomation.RowInfo>();
			Encoding encoding = Encoding.GetEncoding(GetEncodingCodePage(fileCoding));
			queryService.QueryV.UpdateQueryStatusText("Read csv data...", false, false);
			int num = totalColumn;
			if (num == -1)
			{
				num = 1;
			}
			checked
			{
				using (StreamReader streamReader = new StreamReader(fileStream, encoding))
				{
					string value = streamReader.ReadToEnd();
					MyDataRow myDataRow = new MyDataRow(num);
					int num2 = num - 1;
					for (int i = 0; i <= num2; i++)
					{
						if (i < num)
						{
							myDataRow.ItemArray[i] = value;
						}
						else
						{
							myDataRow.ItemArray[i] = null;
						}
					}
					QueryServiceInfomation.RowInfo rowInfo = func(myDataRow, processInfo, 1, columnDataManager);
					if (rowInfo != null)
					{
						list.Add(rowInfo);
					}
					myDataRow.ItemArray = null;
					myDataRow = null;
					return list;
				}
			}
		}

		/// <summary>
		/// Reads the stream into rows and sends each through func. Delimiter 5 hands off to
		/// GetFull, a non-null columnByteSizes selects fixed-width byte reading, and fastRead
		/// without a callback selects batched reading with parallel conversion. Anything else reads
		/// CsvHelper records one by one. With a callback, each converted row goes to syncItem then
		/// releaseItem and the returned list stays empty; without one, rows are collected and
		/// returned. isCallBeforeSync and isCallAfterSync decide whether this call brackets the
		/// read with beforeSync and afterSync, and ReadData turns both off when reading several
		/// files.
		/// </summary>
		private static List<QueryServiceInfomation.RowInfo> GetRows(QueryServiceInfomation queryService, MemoryOptimizationCallback callback, bool isCallBeforeSync, bool isCallAfterSync, FileStream fileStream, int fileCoding, int delimiter, int startRowIndex, int totalColumn, bool allowQuote, bool fastRead, int totalByteInLine, Dictionary<int, int> columnByteSizes, Func_DataRowToItem<QueryServiceInfomation.RowInfo> func, ReadExcelProcessInfo processInfo, ColumnDataManager columnDataManager, bool isFirstError = true)
		{
			checked
			{
				if (delimiter == 5)
				{
					return GetFull(queryService, fileStream, fileCoding, totalColumn, func, processInfo, columnDataManager);
				}
				bool flag = false;
				List<QueryServiceInfomation.RowInfo> retItems = new List<QueryServiceInfomation.RowInfo>();
				int num = totalColumn;
				Encoding encoding = Encoding.GetEncoding(GetEncodingCodePage(fileCoding));
				// Status text is updated here only when no callback is active or when this call
				// owns the sync bracket.
				if (isCallBeforeSync || callback == null)
				{
					queryService.QueryV.UpdateQueryStatusText("Read csv data...", false, false);
				}
				// flag2 records whether beforeSync(true, true) has been sent for the first row. If
				// no row is ever built, beforeSync(false, false) is sent at the end instead.
				bool flag2 = false;
				// Fixed-width mode reads byte by byte. With a byte cap, each column's bytes are
				// decoded together, so a multi-byte character inside a column stays whole.
				if (columnByteSizes != null)
				{
					int num2 = 0;
					// A totalByteInLine above 0 caps each record at that many bytes. num2 counts
					// the bytes read so far in the current record.
					bool isFixMaxByteInLine = totalByteInLine > 0;
					// num3 is the 0-based record index; it starts at -1 so the first increment
					// makes it 0.
					int num3 = -1;
					while (true)
					{
						if (!queryService.IsRunning)
						{
							break;
						}
						num3++;
						// Records whose index is below startRowIndex are skipped: with
						// startRowIndex 2, records 0 and 1 are passed over and record 2 is the
						// first one parsed. A skip ends at a decoded newline, at end of file, or,
						// with a cap, once the cap's byte count is reached.
						if (startRowIndex > 0 && num3 < startRowIndex)
						{
							bool flag3 = false;
							if (isFixMaxByteInLine)
							{
								num2 = 0;
							}
							while (true)
							{
								byte[] array = new byte[1];
								int num4 = fileStream.Read(array, 0, array.Length);
								if (isFixMaxByteInLine)
								{
									num2 += num4;
									if (num2 >= totalByteInLine)
									{
										break;
									}
								}
								if (num4 != 1)
								{
									flag3 = true;
									break;
								}
								if (encoding.GetString(array) == "\n")
								{
									break;
								}
							}
							// Reaching end of file while skipping ends the whole read.
							if (flag3)
							{
								break;
							}
						}
						else
						{
							try
							{
								MyDataRow myDataRow = null;
								if (isFixMaxByteInLine)
								{
									num2 = 0;
									// Each column's bytes are decoded on their own, so its cell
									// holds only its own slice of the record.
									foreach (KeyValuePair<int, int> item in columnByteSizes)
									{
										int num4 = 0;
										List<byte> columnBytes = new List<byte>();
										// Bytes are read one at a time so the record cap can be
										// checked after every byte. Example: cap 10 with columns
										// {1: 4, 2: 4} reads 8 bytes into two cells, then the
										// drain below reads 2 more. With {1: 6, 2: 6}, column 2
										// gets only 4 bytes and the row stops at the cap.
										while (num4 < item.Value)
										{
											byte[] array2 = new byte[1];
											int num5 = fileStream.Read(array2, 0, array2.Length);
											if (num5 == 1)
											{
												columnBytes.Add(array2[0]);
												num2 += num5;
												num4 += num5;
											}
											else
											{
												// End of file inside a column is an error naming the
												// column key and the 1-based record number. The
												// outer catch wraps this message a second time.
												string text = "Parse csv read byte at column: ";
												int num6 = item.Key;
												string text2 = text + num6.ToString() + " invalid, at line ";
												num6 = num3 + 1;
												throw new Exception(text2 + num6.ToString());
											}
											if (num2 >= totalByteInLine)
											{
												break;
											}
										}
										if (myDataRow == null)
										{
											myDataRow = new MyDataRow(num);
										}
										// Keys are 1-based, so key k fills cell k-1, and columns
										// not listed stay null.
										myDataRow.ItemArray[item.Key - 1] = encoding.GetString(columnBytes.ToArray());
										if (num2 >= totalByteInLine)
										{
											break;
										}
									}
									// Drains any bytes left under the cap so the stream sits at
									// the end of the record. End of file stops the drain without
									// an error.
									while (num2 < totalByteInLine)
									{
										byte[] buffer = new byte[1];
										int num7 = fileStream.Read(buffer, 0, buffer.Length);
										if (num7 != 1)
										{
											break;
										}
										num2 += num7;
									}
								}
								else
								{
									foreach (KeyValuePair<int, int> item2 in columnByteSizes)
									{
										// Without a cap, each column is read in a single call of
										// its byte width. A short read leaves that cell null
										// rather than failing.
										byte[] array3 = new byte[item2.Value];
										if (fileStream.Read(array3, 0, array3.Length) == array3.Length)
										{
											if (myDataRow == null)
											{
												myDataRow = new MyDataRow(num);
											}
											myDataRow.ItemArray[item2.Key - 1] = encoding.GetString(array3);
										}
									}
								}
								// When no cell was filled, the stream had no further full column,
								// and the loop ends here as end of data.
								if (myDataRow != null)
								{
									if (!flag2)
									{
										flag2 = true;
										// The first row triggers beforeSync(true, true), and a
										// false reply aborts the read before any row is converted.
										if (isCallBeforeSync && callback != null && !callback.beforeSync(true, true))
										{
											break;
										}
									}
									QueryServiceInfomation.RowInfo rowInfo = func(myDataRow, processInfo, checked(num3 - 1), columnDataManager);
									if (rowInfo != null)
									{
										if (callback != null)
										{
											callback.syncItem(rowInfo);
											callback.releaseItem(rowInfo);
										}
										else
										{
											retItems.Add(rowInfo);
										}
									}
									// Cells are dropped after conversion to free memory early.
									// Status is shown for every record only when nothing is
									// streamed to a callback.
									myDataRow.ItemArray = null;
									if (callback == null)
									{
										queryService.QueryV.UpdateQueryStatusText(string.Format("Parse csv data {0}...", num3), false, false);
									}
								}
								else
								{
									break;
								}
								// In both fixed-width modes, the rest of the physical line, up to
								// and including the next newline, is consumed before the next
								// record. End of file here ends the read.
								bool flag4 = false;
								while (true)
								{
									byte[] array4 = new byte[1];
									if (fileStream.Read(array4, 0, array4.Length) == 1)
									{
										if (!(encoding.GetString(array4) == "\n"))
										{
											continue;
										}
										break;
									}
									flag4 = true;
									break;
								}
								if (flag4)
								{
									break;
								}
							}
							catch (Exception ex)
							{
								// Any failure inside a record, a short column included, is
								// rethrown with the 1-based record number, and the read does not
								// resume.
								string text3 = "Parse csv format invalid: ";
								string message = ex.Message;
								string text4 = ", at line ";
								int num6 = num3 + 1;
								throw new Exception(text3 + message + text4 + num6.ToString());
							}
						}
					}
					// If no row reached the sync step, the callback still gets beforeSync(false,
					// false) so its calls stay paired. afterSync then gets the last record index.
					if (isCallBeforeSync && !flag2 && callback != null)
					{
						callback.beforeSync(false, false);
					}
					if (isCallAfterSync && callback != null)
					{
						callback.afterSync(num3);
					}
				}
				else if (fastRead && callback == null)
				{
					// In fast mode, records are parsed one after another into batches of 10000
					// rows, and conversion happens afterwards on parallel tasks. The raw rows of
					// the whole file are therefore held in memory before any func call.
					int num8 = 10000;
					ConcurrentQueue<List<MyDataRow>> batchData = new ConcurrentQueue<List<MyDataRow>>();
					int num9 = 0;
					queryService.QueryV.UpdateQueryStatusText("Open csv file...", false, false);
					using (StreamReader readerPropPath = new StreamReader(fileStream, encoding))
					{
						// HasHeaderRecord is set when the column count is unknown, and allowQuote
						// chooses between two quote characters. BadDataFound and MissingFieldFound
						// are null, so CsvHelper raises nothing for malformed quoting or short
						// records.
						CsvConfiguration configuration = new CsvConfiguration(CultureInfo.InvariantCulture)
						{
							Delimiter = GetDelimiter(delimiter),
							HasHeaderRecord = (totalColumn == -1),
							TrimOptions = TrimOptions.None,
							Quote = (allowQuote ? '꒳' : '"'),
							BadDataFound = null,
							MissingFieldFound = null
						};
						using (CsvReader csvReader = new CsvReader(readerPropPath, configuration))
						{
							// Skips the records before startRowIndex (counted from 1), as the
							// reader below does. When the column count is unknown (-1), the record
							// at startRowIndex sets it and is consumed as the header; with a fixed
							// count it is left to be read as the first data row.
							if (num == -1 || startRowIndex > 1)
							{
								while (csvReader.Read())
								{
									if (!queryService.IsRunning)
									{
										break;
									}
									num9++;
									// Example with a fixed count and startRowIndex 3: the loop
									// stops at num9 = 2, so record 3 is read next. With an unknown
									// count and startRowIndex 3, it stops at num9 = 3 and takes
									// that record's field count as the column count. A
									// startRowIndex of -1 stops on the first record.
									if (startRowIndex == -1 || num9 >= startRowIndex - (num == -1 ? 0 : 1))
									{
										if (num == -1)
										{
											num = csvReader.Parser.Record.Length;
										}
										break;
									}
								}
							}
							while (true)
							{
								List<MyDataRow> list = new List<MyDataRow>();
								int num4 = 0;
								// Each pass fills one batch with at most num8 rows. A full batch
								// goes round the outer loop again, while a shorter one means the
								// file has ended.
								while (num4 < num8 && csvReader.Read())
								{
									MyDataRow myDataRow2 = new MyDataRow(num);
									int num10 = num - 1;
									for (int i = 0; i <= num10; i++)
									{
										if (i < num)
										{
											// Every row has exactly num cells, filled by field
											// index from the current record.
											myDataRow2.ItemArray[i] = csvReader.GetField(i);
										}
										else
										{
											myDataRow2.ItemArray[i] = null;
										}
									}
									// A stop request discards the row just built and ends the
									// batch.
									if (!queryService.IsRunning)
									{
										break;
									}
									list.Add(myDataRow2);
									num4++;
								}
								if (list.Count > 0)
								{
									batchData.Enqueue(list);
								}
								if (list.Count >= num8)
								{
									if (queryService.IsRunning)
									{
										continue;
									}
									break;
								}
								break;
							}
						}
					}
					// On a stop request the buffered batches are cleared and an empty list is
					// returned without converting anything.
					if (!queryService.IsRunning)
					{
						foreach (List<MyDataRow> item3 in batchData)
						{
							item3.Clear();
						}
						batchData = null;
						return retItems;
					}
					object lockAll = new object();
					// Each batch is converted on its own task with line number -2, since rows in
					// this mode carry no line position. retItems is a shared List, so lockAll
					// serializes the additions, and rows from different batches can end up in any
					// order. Wait blocks until every batch is done and rethrows a func failure
					// wrapped in an AggregateException.
					Task.WhenAll(batchData.Select((List<MyDataRow> batch) => Task.Run(delegate
						{
							foreach (MyDataRow item4 in batch)
							{
								QueryServiceInfomation.RowInfo rowInfo2 = func(item4, processInfo, -2, columnDataManager);
								if (rowInfo2 != null)
								{
									lock (lockAll)
									{
										retItems.Add(rowInfo2);
									}
								}
								item4.ItemArray = null;
							}
							batch.Clear();
							batch = null;
						}))).Wait();
					batchData = null;
				}
				else if (!fastRead || callback != null)
				{
					// Sequential mode is used whenever a callback is present or fastRead is off.
					// Each record is converted and handed on as soon as it is read.
					using (StreamReader readerPropPath2 = new StreamReader(fileStream, encoding))
					{
						CsvConfiguration configuration2 = new CsvConfiguration(CultureInfo.InvariantCulture)
						{
							Delimiter = GetDelimiter(delimiter),
							HasHeaderRecord = (totalColumn == -1),
							TrimOptions = TrimOptions.None,
							Quote = (allowQuote ? '꒳' : '"'),
							BadDataFound = null,
							MissingFieldFound = null
						};
						using (CsvReader csvReader2 = new CsvReader(readerPropPath2, configuration2))
						{
							int num4 = 0;
							while (csvReader2.Read())
							{
								if (!queryService.IsRunning)
								{
									break;
								}
								num4++;
								// num4 counts records from 1, and records before startRowIndex are
								// skipped, so startRowIndex 3 makes record 3 the first one seen.
								if (startRowIndex != -1 && num4 < startRowIndex)
								{
									continue;
								}
								// With an unknown count, the first record seen is the header: its
								// field count fixes num, and it is not converted.
								if (num == -1)
								{
									num = csvReader2.Parser.Record.Length;
									continue;
								}
								MyDataRow myDataRow3 = new MyDataRow(num);
								int num11 = num - 1;
								for (int i = 0; i <= num11; i++)
								{
									if (i < num)
									{
										myDataRow3.ItemArray[i] = csvReader2.GetField(i);
									}
									else
									{
										myDataRow3.ItemArray[i] = null;
									}
								}
								if (!flag2)
								{
									flag2 = true;
									if (isCallBeforeSync && callback != null && !callback.beforeSync(true, true))
									{
										break;
									}
								}
								QueryServiceInfomation.RowInfo rowInfo3 = func(myDataRow3, processInfo, num4 - ((totalColumn == -1) ? 1 : 0), columnDataManager);
								if (rowInfo3 != null)
								{
									if (callback != null)
									{
										callback.syncItem(rowInfo3);
										callback.releaseItem(rowInfo3);
									}
									else
									{
										retItems.Add(rowInfo3);
									}
								}
								myDataRow3.ItemArray = null;
								myDataRow3 = null;
								// Progress is reported every 100 records, and once more after the
								// loop with the final count.
								if (callback == null && num4 % 100 == 0)
								{
									queryService.QueryV.UpdateQueryStatusText(string.Format("Parse csv data {0}...", num4), false, false);
								}
							}
							if (isCallBeforeSync && !flag2 && callback != null)
							{
								callback.beforeSync(false, false);
							}
							if (callback != null && isCallAfterSync)
							{
								callback.afterSync(num4);
							}
							if (callback == null)
							{
								queryService.QueryV.UpdateQueryStatusText(string.Format("Parse csv data {0}...", num4), false, false);
							}
						}
					}
				}
				if (flag & isFirstError)
				{
					using (FileStream fileStream2 = new FileStream(fileStream.Name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						return GetRows(queryService, callback, isCallBeforeSync, isCallAfterSync, fileStream2, fileCoding, delimiter, startRowIndex, totalColumn, allowQuote, fastRead, totalByteInLine, columnByteSizes, func, processInfo, columnDataManager, false);
					}
				}
				return retItems;
			}
		}

		/// <summary>
		/// Reads column names from the first record at or after startRowIndex, using
		/// TextFieldParser. Each field becomes a row with its 0-based ORDINAL_POSITION, its text as
		/// COLUMN_NAME (or its 1-based position when blank), and IS_NULLABLE "True". Example:
		/// fields id, blank, name give the names id, 2, name at positions 0, 1, 2. The first
		/// failure sets flag, and the file is parsed again with quoted fields turned off; a failure
		/// on that second pass throws with the record count. An empty file yields a table with no
		/// rows.
		/// </summary>
		private static DataTable GetColumnRows(FileStream fileStream, int fileCoding, int delimiter, int startRowIndex, bool isFirstError = true)
		{
			bool flag = false;
			DataTable columnRows = new DataTable();
			columnRows.Columns.Add("ORDINAL_POSITION", typeof(string));
			columnRows.Columns.Add("COLUMN_NAME", typeof(string));
			columnRows.Columns.Add("IS_NULLABLE", typeof(string));
			int num = -1;
			Encoding encoding = Encoding.GetEncoding(GetEncodingCodePage(fileCoding));
			checked
			{
				int num2;
				using (Microsoft.VisualBasic.FileIO.TextFieldParser textFieldParser = new Microsoft.VisualBasic.FileIO.TextFieldParser(fileStream, encoding))
				{
					num2 = 0;
					try
					{
						textFieldParser.TextFieldType = Microsoft.VisualBasic.FileIO.FieldType.Delimited;
						textFieldParser.SetDelimiters(GetDelimiter(delimiter));
						if (!isFirstError)
						{
							textFieldParser.HasFieldsEnclosedInQuotes = false;
						}
						while (!textFieldParser.EndOfData)
						{
							num2++;
							string[] array = textFieldParser.ReadFields();
							if (startRowIndex != -1 && num2 < startRowIndex)
							{
								continue;
							}
							// num becomes this record's field count. Only this one record is used,
							// and the loop breaks after it.
							num = array.Length;
							int num3 = num - 1;
							for (int i = 0; i <= num3; i++)
							{
								DataRow dataRow = columnRows.NewRow();
								dataRow["ORDINAL_POSITION"] = i.ToString();
								if (string.IsNullOrWhiteSpace(array[i]))
								{
									DataRow dataRow2 = dataRow;
									string columnName = "COLUMN_NAME";
									int num4 = i + 1;
									dataRow2[columnName] = num4.ToString();
								}
								else
								{
									dataRow["COLUMN_NAME"] = array[i];
								}
								dataRow["IS_NULLABLE"] = true.ToString();
								columnRows.Rows.Add(dataRow);
							}
							break;
						}
					}
					catch (Exception ex)
					{
						if (!isFirstError)
						{
							throw new Exception("Parse csv format invalid: " + ex.Message + ", at line " + num2.ToString());
						}
						flag = true;
					}
				}
				if (flag & isFirstError)
				{
					// The retry opens a new stream on the same path, so parsing starts again from
					// the beginning of the file.
					using (FileStream fileStream2 = new FileStream(fileStream.Name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						return GetColumnRows(fileStream2, fileCoding, delimiter, startRowIndex, false);
					}
				}
				return columnRows;
			}
		}

		/// <summary>
		/// Splits one comma-separated line by hand, honoring double-quoted fields. Doubled quotes
		/// collapse to one first. A line wrapped in quotes is unwrapped when its quote pairs
		/// outnumber numOfCol, and any doubled quote with numOfCol -1 throws. Quoted fields end at
		/// a quote followed by a comma, unquoted ones at the next comma. The value NULL or a single
		/// space is stored as an empty string, and a trailing comma adds a final empty field. When
		/// the remaining text becomes blank or NULL, a numOfCol other than -1 must match the field
		/// count or the call throws.
		/// </summary>
		private static List<string> ParseLine(string line, int lineIndex, int numOfCol = -1)
		{
			string text = line ?? "";
			if (line.Contains("\"\""))
			{
				if (numOfCol > 1 && line.StartsWith("\"") && line.EndsWith("\"") && checked(line.Count((char x) => x == '"') / 2 > numOfCol))
				{
					line = line.Substring(1, line.Length - 2);
				}
				else if (numOfCol == -1)
				{
					throw new Exception("Parse csv format invalid: " + text + " at line " + lineIndex.ToString());
				}
			}
			line = line.Replace("\"\"", "\"");
			List<string> list = new List<string>();
			while (true)
			{
				if (string.IsNullOrWhiteSpace(line) || line.Trim() == "NULL")
				{
					if (numOfCol != -1 && list.Count != numOfCol)
					{
						throw new Exception("Parse csv format invalid: " + text + " at line " + lineIndex.ToString());
					}
					return list;
				}
				if (line.StartsWith("\","))
				{
					list.Add(string.Empty);
					line = line.Substring(2);
					if (line.Trim() == ",")
					{
						list.Add(string.Empty);
						return list;
					}
					if (line.StartsWith(","))
					{
						line = line.Substring(1);
					}
					continue;
				}
				if (line.StartsWith("\""))
				{
					if (line == "\"")
					{
						list.Add(string.Empty);
						return list;
					}
					int num = line.IndexOf("\",", 1);
					if (num == -1)
					{
						if (line.EndsWith("\""))
						{
							num = line.IndexOf("\"", 1);
						}
						else
						{
							throw new Exception("Parse csv format invalid: " + text + " at line " + lineIndex.ToString());
						}
					}
					if (num == -1)
					{
						throw new Exception("Parse csv format invalid: " + text + " at line " + lineIndex.ToString());
					}
					if (num == 2)
					{
						list.Add(string.Empty);
						checked
						{
							line = line.Substring(num + 1);
						}
						if (line.Trim() == ",")
						{
							list.Add(string.Empty);
							return list;
						}
						if (line.StartsWith(","))
						{
							line = line.Substring(1);
						}
					}
					else
					{
						string text2 = line.Substring(1, num - 1);
						if (text2 == " ")
						{
							list.Add(string.Empty);
						}
						else
						{
							list.Add(text2);
						}
						checked
						{
							line = line.Substring(num + 1);
						}
						if (line.Trim() == ",")
						{
							list.Add(string.Empty);
							return list;
						}
						if (line.StartsWith(","))
						{
							line = line.Substring(1);
						}
					}
				}
				else
				{
					int num2 = line.IndexOf(",");
					if (num2 == -1)
					{
						list.Add(line);
						return list;
					}
					string text3 = line.Substring(0, num2);
					if (text3 == "NULL" || text3 == " ")
					{
						list.Add(string.Empty);
					}
					else
					{
						list.Add(text3);
					}
					checked
					{
						if (line.Trim().EndsWith(",") && line.Substring(num2 + 1).Trim() == "")
						{
							list.Add(string.Empty);
							return list;
						}
						if (line.Trim() == "\"")
						{
							list.Add(string.Empty);
							return list;
						}
						line = line.Substring(num2 + 1);
					}
				}
			}
		}

		/// <summary>
		/// Entry point for reading. With files null, the single file at filePath is read, and
		/// GetRows brackets it with beforeSync and afterSync itself. With a file list, the sync
		/// calls happen here instead: beforeSync(true, true) before the files and beforeSync(false,
		/// false) after them, both skipped when HasCallBeforeSync is set, then afterSync. Any
		/// exception goes to ShowErrorMessage, which either shows it and lets the list be returned
		/// as it stands, or rethrows it with the file name.
		/// </summary>
		public static List<QueryServiceInfomation.RowInfo> ReadData(QueryServiceInfomation queryService, ColumnDataManager columnDataManager, string filePath, string sheetName, int fileEncoding, int delimiter, int nThread, Dictionary<string, string> requiredColumns, Dictionary<int, ColumnImportInfo> supportColumns, Dictionary<int, int> columnByteSizes, List<string> files, bool addFileNameField, MemoryOptimizationCallback callback, Func_DataRowToItem<QueryServiceInfomation.RowInfo> func, int startRowIndex, int totalColumn, bool allowQuote, bool fastRead, int totalByteInLine, Action<string> onBeforeReadRow = null, bool isShowMsgBox = true)
		{
			List<QueryServiceInfomation.RowInfo> list = new List<QueryServiceInfomation.RowInfo>();
			try
			{
				checked
				{
					if (files == null)
					{
						FileInfo fileInfo = new FileInfo(filePath);
						ReadExcelProcessInfo readExcelProcessInfo = new ReadExcelProcessInfo();
						readExcelProcessInfo.FileName = fileInfo.Name;
						readExcelProcessInfo.SheetName = sheetName;
						using (FileStream file = GetConnection(fileInfo))
						{
							readExcelProcessInfo.IsFoundFirstRow = true;
							readExcelProcessInfo.SupportColumnsIndex = ParseSupportColumnsIndex(supportColumns);
							readExcelProcessInfo.SupportColumnsInfo = supportColumns;
							list = GetRows(queryService, callback, true, true, file, fileEncoding, delimiter, startRowIndex, totalColumn, allowQuote, fastRead, totalByteInLine, columnByteSizes, func, readExcelProcessInfo, columnDataManager);
							file.Close();
							return list;
						}
					}
					if (callback != null && !callback.HasCallBeforeSync)
					{
						callback.beforeSync(true, true);
					}
					List<GroupFileItem> list2 = new List<GroupFileItem>();
					foreach (string file in files)
					{
						list2.Add(new GroupFileItem
						{
							FilePath = file
						});
					}
					// Files are read concurrently, up to twice the processor count at a time. Each
					// worker opens its own stream and stores its rows in its own GroupFileItem, so
					// workers share no list. With a callback, syncItem and releaseItem are called
					// from several threads at once. A file that fails is written to the console
					// and adds no rows, while the other files continue.
					Parallel.ForEach(list2, new ParallelOptions
					{
						MaxDegreeOfParallelism = Environment.ProcessorCount * 2
					}, delegate(GroupFileItem file)
					{
						if (queryService.IsRunning)
						{
							try
							{
								ReadExcelProcessInfo readExcelProcessInfo = new ReadExcelProcessInfo();
								readExcelProcessInfo.FileName = new FileInfo(file.FilePath).Name;
								readExcelProcessInfo.SheetName = sheetName;
								// AddFileNameField is set only on this multi-file path.
								readExcelProcessInfo.AddFileNameField = addFileNameField;
								// Unlike GetConnection, this stream shares only read access and
								// asks for sequential scanning.
								using (FileStream fileStream = new FileStream(file.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan))
								{
									readExcelProcessInfo.IsFoundFirstRow = true;
									readExcelProcessInfo.SupportColumnsIndex = ParseSupportColumnsIndex(supportColumns);
									readExcelProcessInfo.SupportColumnsInfo = supportColumns;
									List<QueryServiceInfomation.RowInfo> rows = GetRows(queryService, callback, false, false, fileStream, fileEncoding, delimiter, startRowIndex, totalColumn, allowQuote, fastRead, totalByteInLine, columnByteSizes, func, readExcelProcessInfo, columnDataManager);
									if (rows != null)
									{
										file.Items = rows;
									}
								}
							}
							catch (Exception ex2)
							{
								Console.WriteLine(string.Format("Error read {0}: {1}", file, ex2.Message));
							}
						}
					});
					// A stop request returns before the merge, so the list is empty and no closing
					// sync calls are made.
					if (!queryService.IsRunning)
					{
						return list;
					}
					if (callback != null && !callback.HasCallBeforeSync)
					{
						callback.beforeSync(false, false);
					}
					// Results are merged in the order of the file list, not in completion order,
					// and each per-file list is released after it is copied.
					foreach (GroupFileItem item in list2)
					{
						if (item.Items != null)
						{
							list.AddRange(item.Items);
							item.Items = null;
						}
					}
					if (callback != null)
					{
						// afterSync gets the merged count plus one. With a callback, GetRows
						// streams rows to it and returns empty lists, so this count covers only
						// rows returned in lists.
						callback.afterSync(list.Count + 1);
					}
				}
			}
			catch (Exception ex)
			{
				ShowErrorMessage(isShowMsgBox, filePath, ex.Message);
			}
			return list;
		}

		/// <summary>
		/// Builds the column table shown for a file. With totalColumns -1, the names come from the
		/// file's header via GetColumnRows; otherwise columns named "1" up to totalColumns are
		/// generated. DATA_TYPE is always "string", and ALLOW_CHANGE_NAME and BYTESIZE are set only
		/// for generated columns.
		/// </summary>
		public static DataTable ReadColumns(string filePath, string sheetName, int fileEncoding, int delimiter, int startRowIndex, int totalColumns, bool isShowMsgBox)
		{
			string excelTempPath = GetExcelTempPath(filePath, isShowMsgBox);
			if (excelTempPath == null)
			{
				return null;
			}
			DataTable dataTable = new DataTable();
			dataTable.Columns.Add("INDEX", typeof(string));
			dataTable.Columns.Add("COLUMN_NAME", typeof(string));
			dataTable.Columns.Add("DATA_TYPE", typeof(string));
			dataTable.Columns.Add("IS_NULLABLE", typeof(string));
			dataTable.Columns.Add("ALLOW_CHANGE_NAME", typeof(string));
			dataTable.Columns.Add("BYTESIZE", typeof(string));
			checked
			{
				if (totalColumns == -1)
				{
					try
					{
						FileInfo file = new FileInfo(excelTempPath);
						ReadExcelProcessInfo readExcelProcessInfo = new ReadExcelProcessInfo();
						readExcelProcessInfo.FileName = file.Name;
						readExcelProcessInfo.SheetName = sheetName;
						using (FileStream file2 = GetConnection(file))
						{
							DataTable columnRows = GetColumnRows(file2, fileEncoding, delimiter, startRowIndex);
							file2.Close();
							// Rows are ordered by ORDINAL_POSITION parsed as an integer, which
							// keeps 10 after 9 where text order would put it after 1. Duplicate or
							// unparsable positions are dropped.
							SortedList<int, int> sortedList = new SortedList<int, int>();
							int num = 0;
							while (num < columnRows.Rows.Count)
							{
								if (int.TryParse(columnRows.Rows[num]["ORDINAL_POSITION"].ToString(), out var result) && !sortedList.ContainsKey(result))
								{
									sortedList.Add(result, num);
								}
								num = checked(num + 1);
							}
							int num2 = 1;
							foreach (KeyValuePair<int, int> item in sortedList)
							{
								DataRow dataRow = columnRows.Rows[item.Value];
								DataRow dataRow2 = dataTable.NewRow();
								dataRow2["INDEX"] = num2.ToString();
								dataRow2["COLUMN_NAME"] = dataRow["COLUMN_NAME"].ToString().Trim().Replace("ï»¿", "");
								dataRow2["DATA_TYPE"] = "string";
								dataRow2["IS_NULLABLE"] = dataRow["IS_NULLABLE"].ToString();
								dataTable.Rows.Add(dataRow2);
								num2++;
							}
							return dataTable;
						}
					}
					catch (Exception ex)
					{
						ShowErrorMessage(isShowMsgBox, filePath, ex.Message);
						// With isShowMsgBox false, ShowErrorMessage throws and this return is not
						// reached; the finally step still runs.
						return dataTable;
					}
					finally
					{
						RemoveExcelTempPath(excelTempPath);
					}
				}
				int num3 = 1;
				int num4 = 0;
				// Example: totalColumns 3 gives rows with INDEX and COLUMN_NAME "1", "2" and "3".
				// Zero, or any negative count other than -1, gives an empty table.
				while (num4 < totalColumns)
				{
					DataRow dataRow3 = dataTable.NewRow();
					dataRow3["INDEX"] = num3.ToString();
					dataRow3["COLUMN_NAME"] = (num4 + 1).ToString();
					dataRow3["DATA_TYPE"] = "string";
					dataRow3["IS_NULLABLE"] = true.ToString();
					dataRow3["ALLOW_CHANGE_NAME"] = "1";
					// Delimiter code 4 gives every generated column a starting BYTESIZE of "1".
					if (delimiter == 4)
					{
						dataRow3["BYTESIZE"] = "1";
					}
					dataTable.Rows.Add(dataRow3);
					num3++;
					num4++;
				}
				return dataTable;
			}
		}

		/// <summary>
		/// Builds the output path. A blank name becomes a timestamp in the form yyyy_MM_dd
		/// HH_mm_ss_fff plus the extension, taken from extFile after its leading '*'. A given name
		/// gets the extension appended only for the five listed patterns, and only when it does not
		/// already end with it, compared case-insensitively. So 'report' with '*.csv' gives
		/// 'report.csv', while 'Report.CSV' stays as it is. A null root returns the name alone;
		/// otherwise Path.Combine joins the two.
		/// </summary>
		public static string GetExportFilePath(string root, string fileName, string extFile)
		{
			if (string.IsNullOrWhiteSpace(fileName))
			{
				checked
				{
					fileName = DateTime.Now.ToString("yyyy_MM_dd HH_mm_ss_fff") + extFile.Substring(1);
				}
			}
			else if (extFile == "*.csv" && !fileName.ToLower().EndsWith(".csv"))
			{
				fileName += extFile.Substring(1);
			}
			else if (extFile == "*.txt" && !fileName.ToLower().EndsWith(".txt"))
			{
				fileName += extFile.Substring(1);
			}
			else if (extFile == "*.xlsx" && !fileName.ToLower().EndsWith(".xlsx"))
			{
				fileName += extFile.Substring(1);
			}
			else if (extFile == "*.xls" && !fileName.ToLower().EndsWith(".xls"))
			{
				fileName += extFile.Substring(1);
			}
			else if (extFile == "*.json" && !fileName.ToLower().EndsWith(".json"))
			{
				fileName += extFile.Substring(1);
			}
			if (root == null)
			{
				return fileName;
			}
			return Path.Combine(root, fileName);
		}

		/// <summary>
		/// Writes a list of dictionaries as delimited text in one call. Columns follow each
		/// dictionary's own key order, and the header uses only the keys of the first item. The
		/// whole text is built in memory, and File.WriteAllText replaces any existing file. Returns
		/// the path written, or an empty string when there is nothing to export.
		/// </summary>
		public static string ExportFile(string root, string fileName, string extFile, int fileEnconding, int delimiter, int newLineType, bool exportHeader, bool quotes, bool isExportEmpty, List<Dictionary<string, object>> data, Action<LogTypeEnum, string> log)
		{
			checked
			{
				if (data == null)
				{
					log(LogTypeEnum.Info, "No data to export");
					return string.Empty;
				}
				// An empty list is exported only when isExportEmpty is set.
				if (!isExportEmpty && data.Count == 0)
				{
					log(LogTypeEnum.Info, "No data to export");
					return string.Empty;
				}
				if (string.IsNullOrEmpty(extFile))
				{
					extFile = "*.csv";
				}
				string exportFilePath = GetExportFilePath(root, fileName, extFile);
				log(LogTypeEnum.Info, string.Format("Start export {0} items to file {1}", data.Count, exportFilePath));
				string delimiter2 = GetDelimiter(delimiter);
				// newLineType 0 gives CRLF, and every other value gives LF.
				string text = (newLineType == 0) ? "\r\n" : "\n";
				StringBuilder stringBuilder = new StringBuilder();
				if (exportHeader)
				{
					StringBuilder stringBuilder2 = new StringBuilder();
					foreach (KeyValuePair<string, object> datum in data[0])
					{
						// When quotes is false every header and string value is wrapped in quotes.
						// When true they are quoted only if they contain the delimiter. Embedded
						// quotes of a wrapped value are doubled.
						if (!quotes)
						{
							stringBuilder2.Append("\"");
							stringBuilder2.Append(datum.Key);
							stringBuilder2.Append("\"");
						}
						else
						{
							stringBuilder2.Append(AddQuotes(datum.Key, delimiter2));
						}
						stringBuilder2.Append(delimiter2);
					}
					if (stringBuilder2.Length > 0)
					{
						// Each field is followed by the delimiter, and the last one is cut off.
						// Cutting one character is exact because GetDelimiter always returns a
						// single character.
						stringBuilder.Append(stringBuilder2.ToString().Substring(0, stringBuilder2.Length - 1));
						stringBuilder.Append(text);
					}
				}
				// isExportEmpty clears the caller's own list after the header is built, so the
				// file gets only the header line.
				if (isExportEmpty)
				{
					data.Clear();
				}
				foreach (Dictionary<string, object> datum2 in data)
				{
					StringBuilder stringBuilder3 = new StringBuilder();
					foreach (KeyValuePair<string, object> item in datum2)
					{
						if (item.Value is string)
						{
							if (!quotes)
							{
								stringBuilder3.Append("\"");
								stringBuilder3.Append(item.Value.ToString().Replace("\"", "\"\""));
								stringBuilder3.Append("\"");
							}
							else
							{
								stringBuilder3.Append(AddQuotes(item.Value.ToString(), delimiter2));
							}
						}
						else if (item.Value is DateTime)
						{
							if (!quotes)
							{
								stringBuilder3.Append("\"");
								// DateTime values are converted to UTC and written in the
								// round-trip "o" format. ToUniversalTime treats a value of
								// Unspecified kind as local time.
								stringBuilder3.Append(((DateTime)item.Value).ToUniversalTime().ToString("o"));
								stringBuilder3.Append("\"");
							}
							else
							{
								stringBuilder3.Append(((DateTime)item.Value).ToUniversalTime().ToString("o"));
							}
						}
						else if (item.Value is bool)
						{
							// A bool is written in lowercase, as true or false.
							stringBuilder3.Append(item.Value.ToString().ToLower());
						}
						else if (item.Value is double)
						{
							// Numbers are formatted with the current culture, so a comma decimal
							// separator is swapped for a dot: 1,5 becomes 1.5. Doubles and floats
							// are never quoted.
							stringBuilder3.Append(item.Value.ToString().Replace(",", "."));
						}
						else if (item.Value is float)
						{
							stringBuilder3.Append(item.Value.ToString().Replace(",", "."));
						}
						else if (item.Value != null)
						{
							// Other non-null values are quoted only when they contain the
							// delimiter. A null value writes nothing, which leaves an empty field
							// between separators.
							stringBuilder3.Append(AddQuotes(item.Value.ToString(), delimiter2));
						}
						stringBuilder3.Append(delimiter2);
					}
					if (stringBuilder3.Length > 0)
					{
						stringBuilder.Append(stringBuilder3.ToString().Substring(0, stringBuilder3.Length - 1));
						stringBuilder.Append(text);
					}
				}
				// Encoding code 4 means UTF-8 without a byte order mark; every other code goes
				// through GetEncodingCodePage.
				Encoding encoding = (fileEnconding == 4) ? ((Encoding)new UTF8Encoding(false)) : Encoding.GetEncoding(GetEncodingCodePage(fileEnconding));
				File.WriteAllText(exportFilePath, stringBuilder.ToString(), encoding);
				log(LogTypeEnum.Success, string.Format("Export successful file: {0}", exportFilePath));
				return exportFilePath;
			}
		}

		/// <summary>
		/// Wraps the text in double quotes and doubles any inner quotes, but only when it contains
		/// the delimiter: a;b with ';' becomes "a;b" in quotes. Null is returned as null. Text
		/// without the delimiter comes back unchanged, even if it holds quotes or line breaks.
		/// </summary>
		public static string AddQuotes(string text, string delimiterStr)
		{
			if (text == null)
			{
				return text;
			}
			if (text.Contains(delimiterStr))
			{
				return "\"" + text.Replace("\"", "\"\"") + "\"";
			}
			return text;
		}

		/// <summary>
		/// Formats a value as an SQL literal. Strings have their quotes doubled, and null becomes
		/// ''. Doubles use the invariant culture, with no rounding or group separators.
		/// </summary>
		public static string ParseParam(object var)
		{
			string text = "''";
			if (var != null)
			{
				checked
				{
					if (var.GetType() == typeof(DateTime))
					{
						// A DateTime is written day first, as dd-MM-yyyy HH:mm:ss, inside single
						// quotes.
						text = string.Format("'{0}'", ((DateTime)var).ToString("dd-MM-yyyy HH:mm:ss"));
					}
					else if (var.GetType() == typeof(string) || var.GetType() == typeof(string))
					{
						text = string.Format("'{0}'", ((string)var).Replace("'", "''"));
					}
					else if (var.GetType() == typeof(Guid))
					{
						text = string.Format("'{0}'", var.ToString());
					}
					else if (var.GetType().IsEnum)
					{
						// The cast unboxes the enum as int, which works only for enums whose
						// underlying type is int; any other underlying type throws
						// InvalidCastException.
						text = string.Format("{0}", (int)var);
					}
					else if (var.GetType() == typeof(double))
					{
						text = ((double)var).ToString("R", CultureInfo.InvariantCulture);
					}
					else
					{
						// Remaining types use ToString, so float and decimal values follow the
						// current culture.
						text = var.ToString();
					}
				}
			}
			else
			{
				text = "''";
			}
			return text;
		}

		/// <summary>
		/// Replaces date and time tokens in a filter name with parts of the current local time. The
		/// time is read once, so every token comes from the same instant. Two-letter tokens are
		/// zero-padded and one-letter tokens are not: in March, [MM] gives 03 and [M] gives 3.
		/// Replace is case-sensitive, so [MM] is the month and [mm] the minute. [YY] keeps the year
		/// text from its third character on. Null or whitespace input is returned unchanged.
		/// </summary>
		public static string GetFormattedFilterFileName(string filterName)
		{
			if (string.IsNullOrWhiteSpace(filterName))
			{
				return filterName;
			}
			checked
			{
				DateTime now = DateTime.Now;
				filterName = filterName.Replace("[YYYY]", now.Year.ToString());
				filterName = filterName.Replace("[YY]", now.Year.ToString().Substring(2));
				filterName = filterName.Replace("[MM]", now.Month.ToString().PadLeft(2, '0'));
				filterName = filterName.Replace("[M]", now.Month.ToString());
				filterName = filterName.Replace("[DD]", now.Day.ToString().PadLeft(2, '0'));
				filterName = filterName.Replace("[D]", now.Day.ToString());
				filterName = filterName.Replace("[HH]", now.Hour.ToString().PadLeft(2, '0'));
				filterName = filterName.Replace("[H]", now.Hour.ToString());
				filterName = filterName.Replace("[mm]", now.Minute.ToString().PadLeft(2, '0'));
				filterName = filterName.Replace("[m]", now.Minute.ToString());
				filterName = filterName.Replace("[ss]", now.Second.ToString().PadLeft(2, '0'));
				filterName = filterName.Replace("[s]", now.Second.ToString());
				filterName = filterName.Replace("[fff]", now.Millisecond.ToString().PadLeft(3, '0'));
				filterName = filterName.Replace("[f]", now.Millisecond.ToString());
				return filterName;
			}
		}

		/// <summary>
		/// Lists input files under the folder reached from rootFilePath by
		/// GetRootFolderPathByLevel, and also returns that folder through folderPath. A folderLevel
		/// above 0 searches subfolders too. Files are selected in one of three ways: same name as
		/// rootFilePath, matching the ';'-separated filter patterns after date tokens are filled
		/// in, or all .csv and .txt files. sortFileBy 0 sorts with MyComparer, 1 by creation time
		/// and 2 by last write time. Any other value keeps the path order built here.
		/// </summary>
		public static string[] GetAllFileOnFolder(string rootFilePath, int sortFileBy, int folderLevel, bool equalsFileName, bool enableFilterName, string filterName, out string folderPath)
		{
			folderPath = GetRootFolderPathByLevel(rootFilePath, folderLevel);
			string[] result = null;
			if (equalsFileName)
			{
				string aFileName = Path.GetFileName(rootFilePath);
				// Name matching ignores case and still requires a .csv or .txt ending; with
				// subfolders, this finds the same name at every depth.
				result = (from x in (from s in Directory.GetFiles(folderPath, "*.*", (!(folderLevel > 0)) ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories)
						where string.Equals(Path.GetFileName(s), aFileName, StringComparison.OrdinalIgnoreCase) && (s.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
						select s).ToList()
					orderby x
					select x).ToArray();
			}
			else if (enableFilterName)
			{
				// Each pattern is searched on its own and its matches appended, so a file matched
				// by two patterns appears twice. No .csv or .txt restriction applies in this mode.
				string[] array = GetFormattedFilterFileName(filterName.Trim()).Split(';');
				List<string> list = new List<string>();
				string[] array2 = array;
				foreach (string searchPattern in array2)
				{
					string[] array3 = (from x in Directory.GetFiles(folderPath, searchPattern, (!(folderLevel > 0)) ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories)
						orderby x
						select x).ToArray();
					if (array3 != null && array3.Length != 0)
					{
						list.AddRange(array3);
					}
				}
				result = list.ToArray();
			}
			else
			{
				result = (from x in (from s in Directory.GetFiles(folderPath, "*.*", (!(folderLevel > 0)) ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories)
						where s.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
						select s).ToList()
					orderby x
					select x).ToArray();
			}
			if (result == null)
			{
				return new string[0];
			}
			if (sortFileBy == 0)
			{
				Array.Sort(result, new MyComparer());
				return result;
			}
			if (sortFileBy == 1)
			{
				List<FileInfo> list2 = new List<FileInfo>();
				string[] array4 = result;
				foreach (string path in array4)
				{
					FileInfo fileInfo = new FileInfo(path);
					if (fileInfo != null)
					{
						list2.Add(fileInfo);
					}
				}
				// OrderBy is stable, so files with equal times keep their path order.
				return (from x in (from x in list2
						orderby x.CreationTime
						select x).ToList()
					select x.FullName).ToArray();
			}
			if (sortFileBy == 2)
			{
				List<FileInfo> list3 = new List<FileInfo>();
				string[] array4 = result;
				foreach (string path2 in array4)
				{
					FileInfo fileInfo2 = new FileInfo(path2);
					if (fileInfo2 != null)
					{
						list3.Add(fileInfo2);
					}
				}
				return (from x in (from x in list3
						orderby x.LastWriteTime
						select x).ToList()
					select x.FullName).ToArray();
			}
			return result;
		}

		/// <summary>
		/// Returns the folder holding the file for level 0 or 1, and one parent further up for each
		/// level above 1. Example: root\a\b\f.csv at level 2 gives root\a. Negative levels behave
		/// like 1. Climbing past the drive root gives null, and the next FileInfo call then throws.
		/// </summary>
		public static string GetRootFolderPathByLevel(string rootFilePath, int level)
		{
			string fullName = new FileInfo(rootFilePath).DirectoryName;
			if (level == 0)
			{
				level = 1;
			}
			checked
			{
				for (int i = 2; i <= level; i++)
				{
					fullName = new FileInfo(fullName).DirectoryName;
				}
				return fullName;
			}
		}

		/// <summary>
		/// Per-file slot for the parallel read in ReadData. Each worker writes only its own Items,
		/// which are merged afterwards in file order.
		/// </summary>
		private class GroupFileItem
		{
			public string FilePath;

			public List<QueryServiceInfomation.RowInfo> Items;
		}

		/// <summary>
		/// Converts one raw row to an item, and every caller in this class skips a null result.
		/// line is the record position as each read mode counts it: 1 in whole-file mode and -2 in
		/// fast mode.
		/// </summary>
		public delegate T Func_DataRowToItem<T>(MyDataRow tbl, ReadExcelProcessInfo processInfo, int line, ColumnDataManager columnDataManager);

		public delegate void Func_DataToObjectArray<T>(T item, object[] output);
	}
}

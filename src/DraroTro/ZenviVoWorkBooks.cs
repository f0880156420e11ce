using ElveBex.GeneralObjects;
using ElveBex.Properties;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ElveBex.DraroTro {
	/// <summary>
	/// Управление открытыми excel файлами
	/// </summary>
	public class ZenviVoWorkBooks {
		// параметры открытых excel-файлов
		public Dictionary<string, (ZenviVoWrkBook, int)> WrkBooks { get; set; } = new Dictionary<string, (ZenviVoWrkBook, int)>();  // <FileName, ZenviVoWrkBook>
		// Данные для ИИ-модели
		public ZenviVoDataForAI DataForAI = new ZenviVoDataForAI();

		public ZenviVoWorkBooks() {
		}

		/// <summary>
		/// Синхронизация excel-файлов
		/// </summary>
		/// <param name="FModel">Полная модель АМК</param>
		/// <param name="ListWrkBkFileNames">Список имен файлов для синхронизации</param>
		/// <param name="ErrMessage">Сообщение об ошибке</param>
		/// <returns>Код ошибки</returns>
		public int SyncWorkBooks(ZenviVoFullModel FModel, List<string> ListWrkBkFileNames, out string ErrMessage) {
			// найдем WrkBk по ListWrkBkFileNames
			List<(string, ZenviVoWrkBook)> ListWrkBk = new List<(string, ZenviVoWrkBook)>();
			(ZenviVoWrkBook, int) keyDescrWB;
			// Names with no entry in WrkBooks are dropped without an error. If none match, the
			// other overload gets an empty list and returns 7046.
			foreach (var fn in ListWrkBkFileNames) {
				if (WrkBooks.TryGetValue(fn, out keyDescrWB)) {
					ListWrkBk.Add((fn, keyDescrWB.Item1));
				}
			}
			// синхронизируем
			return SyncWorkBooks(FModel, ListWrkBk, out ErrMessage);
		}
		/// <summary>
		/// Синхронизация excel-файлов
		/// </summary>
		/// <param name="FModel">Полная модель АМК</param>
		/// <param name="ListWrkBk">Список файлов для синхронизации</param>
		/// <param name="ErrMessage">Сообщение об ошибке</param>
		/// <returns>Код ошибки</returns>
		public int SyncWorkBooks(ZenviVoFullModel FModel, List<(string, ZenviVoWrkBook)> ListWrkBk, out string ErrMessage) {
			// The calculation mode is set to manual and events are switched off for the whole run.
			// At the end the mode becomes automatic when IsExcelAutoCalculation is set, otherwise
			// the saved mode is put back.
			var ErrCode = 0;
			ErrMessage = null;
			if (ListWrkBk != null && (ListWrkBk.Count()) > 0) {
				// Сообщения об ошибках генерации
				var errorText = new StringBuilder();
				var IsErrorGenerateWB = false;

				// словарь таблицы General
				var DicGeneral = FModel.Model.General;
				// сохраним 'Автоматический' режим пересчета формул
				var SaveAppCalculation = Globals.ThisAddIn.Application.Calculation;
				// переведем режим пересчета формул в режим 'Вручную'
				Globals.ThisAddIn.Application.Calculation = XlCalculation.xlCalculationManual;
				// выключим события
				Globals.ThisAddIn.ExcelReactionOff();
              
				// таймер вывода прогресса
				var pb = Globals.Ribbons.ZenviVoRibbon.PrgsBar;
				// SyncWorkBooks starts the bar with 8, while both create methods use 9.
				pb.Start(8, "Загрузка описания из репозитория");

				// Синхронизация
				// набор кодов таблиц для открытых книг
				var usingWB = new string[ListWrkBk.Count];
				// usingWB gets one slot per requested book, but only books that activate fill a
				// slot. string.Join writes empty text for the null slots, so 3 books with 2
				// activated are logged as "a,b,".
				int numUsingWB = 0;
				// загрузим в Model описание и данные 
				if ((ErrCode = FModel.Model.AllSheetsDictionariesLoadOpn(FModel, ListWrkBk.Select(s => s.Item2.WrkBookCode).ToList(), out ErrMessage)) == 0) {
					// сначала сформируем мнемосхемы
					foreach (var wb in ListWrkBk) {
						// активируем текущую excel-книгу
						if (Globals.ThisAddIn.ActiveWrkBook.SetActiveWorkBook(wb.Item2.Model.Vers, wb.Item1)) {
							// Находим словарное значение  файла modern excel-file 
							var WrkBookDicDV = DicGeneral.Values.Find(wbdv => wbdv.ValCode.Equals(wb.Item2.WrkBookCode));

							// сгенерируем  книгу
							if (WrkBookDicDV != null)
								ErrCode = FModel.GenerateWrkBk(Globals.ThisAddIn.ActiveWrkBook.GetExclWorkBook(), pb, WrkBookDicDV, wb.Item2.WrkBookDicDVCode, false, 1, out ErrMessage);

							// уже используемые книги
							usingWB[numUsingWB++] = Globals.ThisAddIn.ActiveWrkBook.WrkBook.FileName;

							// допустимые ошибки запоминаем и продолжаем
							switch (ErrCode) {
								// These four codes count as tolerated errors. The file name and
								// message are added to errorText, and ErrCode goes back to 0 so
								// the next book is still processed. Any other nonzero code stops
								// the loop.
								case 7002:
								case 5030:
								case 5040:
								case 5043:
									IsErrorGenerateWB = true;
									errorText.AppendLine(wb.Item2.FileName + ":");
									errorText.AppendLine(ErrMessage);
									ErrCode = 0;
									break;
							}
							if (ErrCode != 0) // где-то выдана ошибка
								break;
						}
					}
					// заполним ячейки из БД
					if (ErrCode == 0) {
						// The second pass, with true and 2, runs only if the first pass over every
						// book ended with ErrCode 0. Each book is saved right after its cells are
						// filled.
						foreach (var wb in ListWrkBk) {
							// активируем текущую excel-книгу
							if (Globals.ThisAddIn.ActiveWrkBook.SetActiveWorkBook(wb.Item2.Model.Vers, wb.Item1)) {
								// Находим словарное значение  файла modern excel-file 
								var WrkBookDicDV = DicGeneral.Values.Find(wbdv => wbdv.ValCode.Equals(wb.Item2.WrkBookCode));

								// сгенерируем  книгу
								if (WrkBookDicDV != null)
									ErrCode = FModel.GenerateWrkBk(Globals.ThisAddIn.ActiveWrkBook.GetExclWorkBook(), pb, WrkBookDicDV, wb.Item2.WrkBookDicDVCode, true, 2, out ErrMessage);

								// допустимые ошибки запоминаем и продолжаем
								switch (ErrCode) {
									case 7002:
									case 5030:
									case 5040:
									case 5043:
										IsErrorGenerateWB = true;
										errorText.AppendLine(wb.Item2.FileName + ":");
										errorText.AppendLine(ErrMessage);
										ErrCode = 0;
										break;
								}

								// On a hard generation error the book is still saved, but the
								// save's return code is ignored, so the generation code is what
								// the method returns. Only when generation returned 0 does a
								// failed save become the error.
								if (ErrCode != 0)
									Globals.ThisAddIn.ActiveWrkBook.SaveExclBook(out ErrMessage);
								else ErrCode = Globals.ThisAddIn.ActiveWrkBook.SaveExclBook(out ErrMessage);
								if (ErrCode != 0) // где-то выдана ошибка
									break;
							}
						}
					}
				}

				// остановим вывод прогресса
				pb.Stop();
				// выдадим результат
				if (ErrCode == 0 && !IsErrorGenerateWB)
					ZenviVoMessage.Information("Синхронизация файлов выполнена успешно!", "Сообщение");
				else if (ErrCode == 0)
					ZenviVoMessage.ZenviVoError(0, "Синхронизация файлов выполнена c ошибкой:" + Environment.NewLine + errorText.ToString(), "WARNING");
				// результат синхронизации в журнал
				if (Globals.ThisAddIn.ClntParameters.IsOperLog) {
					// The log always gets a line, with a different wording for success, warning
					// and hard error, even though a hard error is not shown on screen here.
					if (ErrCode == 0 && !IsErrorGenerateWB)
						ZenviVoMessage.InformationToLog("Синхронизация файлов: " + string.Join(",", usingWB) + " для версии '" + FModel.Model.Vers.ValName + "' выполнена успешно");
					else if (ErrCode == 0)
						ZenviVoMessage.InformationToLog("Синхронизация файлов: " + string.Join(",", usingWB) + " для версии '" + FModel.Model.Vers.ValName + "' выполнена с предупреждением" + Environment.NewLine + errorText.ToString());
					else ZenviVoMessage.InformationToLog("Синхронизация файлов: " + string.Join(",", usingWB) + " для версии '" + FModel.Model.Vers.ValName + "' выполнена c ошибкой (см. журнал с ошибками операций)");
				}
				// включим события
				Globals.ThisAddIn.ExcelReactionOn();
				// возвращаем исходный 'Авто' режим пересчета формул 
				if (Globals.ThisAddIn.ClntParameters.IsExcelAutoCalculation)
					Globals.ThisAddIn.Application.Calculation = XlCalculation.xlCalculationAutomatic;
				else Globals.ThisAddIn.Application.Calculation = SaveAppCalculation;
			}
			else {
				// A null or empty list returns 7046 before the calculation mode, events or
				// progress bar are touched. Nothing is shown to the user.
				ErrCode = 7046;
				ErrMessage = "Не открыты и/или не выбраны файлы для синхронизации";
			}

			return ErrCode;
		}

		public int CreateWorkBooks(ZenviVoFullModel FModel, List<(ZenviVoDicValue, ZenviVoDicValue)> ListWrkBk, out string ErrMessage) {
			var ErrCode = 0;
			ErrMessage = null;

			var errorText = new StringBuilder();
			var IsErrorGenerateWB = false;

			// Unlike the sync and create-from methods, a null or empty list here returns 0 and
			// shows no message.
			if (ListWrkBk != null && ListWrkBk.Count > 0) {
				// сохраним 'Автоматический' режим пересчета формул
				var SaveAppCalculation = Globals.ThisAddIn.Application.Calculation;
				// переведем режим пересчета формул в режим 'Вручную'
				Globals.ThisAddIn.Application.Calculation = XlCalculation.xlCalculationManual;
				// выключим события
				Globals.ThisAddIn.ExcelReactionOff();

				// таймер вывода прогресса
				var pb = Globals.Ribbons.ZenviVoRibbon.PrgsBar;
				pb.Start(9, "Загрузка описания из репозитория");

				List<(string, ZenviVoWrkBook)> NewWrk = new List<(string, ZenviVoWrkBook)>();

				// выгрузка данных для создаваемых книг
				if ((ErrCode = FModel.Model.AllSheetsDictionariesLoadOpn(FModel, ListWrkBk.Select(s => s.Item1.ValCode).ToList(), out ErrMessage)) == 0) {
					// загружаем описания
					foreach (var wb in ListWrkBk) {
						// Создание новой  книги
						Globals.ThisAddIn.ActiveWrkBook.IsInitAllow = false;
						// A null workbook is passed, and the entry added next is whatever
						// ActiveWrkBook holds after the call. It is added even when generation
						// failed, so the log lists it.
						ErrCode = FModel.GenerateWrkBk(null, pb, wb.Item1, wb.Item2 == null ? null : wb.Item2.ValCode, false, 1, out ErrMessage);
						NewWrk.Add((Globals.ThisAddIn.ActiveWrkBook.WrkBook.FileName, Globals.ThisAddIn.ActiveWrkBook.WrkBook));
						Globals.ThisAddIn.ActiveWrkBook.IsInitAllow = true;

						// допустимые ошибки запоминаем и продолжаем
						switch (ErrCode) {
							case 7002:
							case 5030:
							case 5040:
							case 5043:
								IsErrorGenerateWB = true;
								errorText.AppendLine(Globals.ThisAddIn.ActiveWrkBook.GetExclWorkBook().Name + ":");
								errorText.AppendLine(ErrMessage);
								ErrCode = 0;
								break;
						}
						if (ErrCode != 0) // где-то выдана ошибка
							break;
					}
					// заполняем данными
					if (ErrCode == 0) {
						// заполняем ячейки из БД
						foreach (var wb in NewWrk) {
							// активируем текущую excel-книгу
							if (Globals.ThisAddIn.ActiveWrkBook.SetActiveWorkBook(wb.Item2.Model.Vers, wb.Item1)) {
								// Находим словарное значение  файла modern excel-file 
								var WrkBookDicDV = FModel.Model.GetGnByCode(wb.Item2.WrkBookCode);
								if (ErrCode == 0)
									ErrCode = FModel.GenerateWrkBk(Globals.ThisAddIn.ActiveWrkBook.GetExclWorkBook(), pb, WrkBookDicDV, wb.Item2.WrkBookDicDVCode, true, 2, out ErrMessage);

								// допустимые ошибки запоминаем и продолжаем
								switch (ErrCode) {
									case 7002:
									case 5030:
									case 5040:
									case 5043:
										IsErrorGenerateWB = true;
										errorText.AppendLine(wb.Item2.FileName + ":");
										errorText.AppendLine(ErrMessage);
										ErrCode = 0;
										break;
								}
								if (ErrCode != 0) // где-то выдана ошибка
									break;
							}
							else {
								// A book that cannot be activated here is a hard error (9052). In
								// SyncWorkBooks such books are silently skipped.
								ErrCode = 9052;
								ErrMessage = "Файл " + wb.Item1 + " не активируется";
								break;
							}
						}
					}
				}

				// остановим вывод прогресса
				pb.Stop();
				// возвращаем исходный 'Авто' режим пересчета формул  и включим события
				Globals.ThisAddIn.ExcelReactionOn();
				if (Globals.ThisAddIn.ClntParameters.IsExcelAutoCalculation)
					Globals.ThisAddIn.Application.Calculation = XlCalculation.xlCalculationAutomatic;
				else Globals.ThisAddIn.Application.Calculation = SaveAppCalculation;

				if (ErrCode == 0 && !IsErrorGenerateWB && NewWrk.Count > 0)
					ZenviVoMessage.Information($"Создано {NewWrk.Count} файлов успешно!", "Сообщение");
				else if (ErrCode == 0 & IsErrorGenerateWB)
					ZenviVoMessage.ZenviVoError(0, "Создание файлов выполнено c ошибкой:" + Environment.NewLine + errorText.ToString(), "WARNING");
				else if (ErrCode != 0)
					ZenviVoMessage.ZenviVoError(ErrCode, ErrMessage, "ERROR");

				// результат создания в журнал
				if (Globals.ThisAddIn.ClntParameters.IsOperLog) {
					// File names come from NewWrk, which also holds books whose generation failed.
					var newFileNames = string.Join(",", NewWrk.Select(s => s.Item1).ToList());
					if (ErrCode == 0 && !IsErrorGenerateWB)
						ZenviVoMessage.InformationToLog("Создание файлов: " + newFileNames + " для версии '" + FModel.Model.Vers.ValName + "' выполнена успешно");
					else if (ErrCode == 0)
						ZenviVoMessage.InformationToLog("Создание файлов: " + newFileNames + " для версии '" + FModel.Model.Vers.ValName + "' выполнена с предупреждением" + Environment.NewLine + errorText.ToString());
					else ZenviVoMessage.InformationToLog("Создание файлов: " + newFileNames + " для версии '" + FModel.Model.Vers.ValName + "' выполнена c ошибкой (см. журнал с ошибками операций)");
				}
			}
			return ErrCode;
		}

		/// <summary>
		/// Создание excel-файлов
		/// </summary>
		/// <param name="FModel">Полная модель АМК</param>
		/// <param name="ListBaseWrkBkFileNames">Список имен файлов для создания</param>
		/// <param name="ErrMessage">Сообщение об ошибке</param>
		/// <returns>Код ошибки</returns>
		public int CreateFromWorkBooks(ZenviVoFullModel FModel, List<string> ListBaseWrkBkFileNames, out string ErrMessage) {
			// найдем WrkBk по ListWrkBkFileNames
			List<(string, ZenviVoWrkBook)> ListWrkBk = new List<(string, ZenviVoWrkBook)>();
			// Checking stops at the first file that is not open and returns 7083 before any Excel
			// state changes.
			foreach (var fn in ListBaseWrkBkFileNames) {
				if (Globals.ThisAddIn.IsFileOpen(fn))
					ListWrkBk.Add((fn, WrkBooks[fn].Item1));
				else {
					ErrMessage = "Файл не открыт " + fn;
					return 7083;
				}
			}
			// создадим
			return CreateFromWorkBooks(FModel, ListWrkBk, out ErrMessage);
		}
		/// <summary>
		/// Создание excel-файлов
		/// </summary>
		/// <param name="FModel">Полная модель АМК</param>
		/// <param name="ListWrkBk">Список файлов для создания</param>
		/// <param name="ErrMessage">Сообщение об ошибке</param>
		/// <returns>Код ошибки</returns>
		public int CreateFromWorkBooks(ZenviVoFullModel FModel, List<(string, ZenviVoWrkBook)> ListWrkBk, out string ErrMessage) {
			var ErrCode = 0;
			ErrMessage = null;
			if (ListWrkBk != null && (ListWrkBk.Count()) > 0) {
				var errorText = new StringBuilder();
				var IsErrorGenerateWB = false;

				// сохраним 'Автоматический' режим пересчета формул
				var SaveAppCalculation = Globals.ThisAddIn.Application.Calculation;
				// переведем режим пересчета формул в режим 'Вручную'
				Globals.ThisAddIn.Application.Calculation = XlCalculation.xlCalculationManual;
				// выключим события
				Globals.ThisAddIn.ExcelReactionOff();
				// таймер вывода прогресса
				var pb = Globals.Ribbons.ZenviVoRibbon.PrgsBar;
				pb.Start(9, "Загрузка описания из репозитория");

				List<(string, ZenviVoWrkBook)> NewWrk = new List<(string, ZenviVoWrkBook)>();
				if ((ErrCode = FModel.Model.AllSheetsDictionariesLoadOpn(FModel, ListWrkBk.Select(s => s.Item2.WrkBookCode).ToList(), out ErrMessage)) == 0) {
					// загружаем описания
					for (int i = 0; ErrCode == 0 && i < ListWrkBk.Count; i++) {
						var wb = ListWrkBk[i];
						// активируем текущую excel-книгу
						if (Globals.ThisAddIn.ActiveWrkBook.SetActiveWorkBook(wb.Item2.Model.Vers, wb.Item1)) {
							// Events are switched off again after each activation, before the
							// save-as and generation.
							Globals.ThisAddIn.ExcelReactionOff();

							// Находим словарное значение  файла modern excel-file
							var WrkBookDicDV = FModel.Model.GetGnByCode(wb.Item2.WrkBookCode);
							// Создание новой  книги
							string prevBookName = Globals.ThisAddIn.ActiveWrkBook.ExcelWorkBook.Name;
							// SaveAsExclWorkBk and GenerateWrkBk both work on this same Workbook
							// object. The name is taken before the save-as because the key to drop
							// from WrkBooks is the name the book had before.
							Microsoft.Office.Interop.Excel.Workbook prewBook = Globals.ThisAddIn.ActiveWrkBook.ExcelWorkBook;
							
							ErrCode = Globals.ThisAddIn.SaveAsExclWorkBk(FModel.Model.Vers, WrkBookDicDV, wb.Item2.WrkBookDicDVCode, prewBook, out ErrMessage);
							if (ErrCode == 0)
								ErrCode = FModel.GenerateWrkBk(prewBook, pb, WrkBookDicDV, wb.Item2.WrkBookDicDVCode, false, 1, out ErrMessage);
							if (ErrCode == 0)
								Globals.ThisAddIn.WorkBooks.WrkBooks.Remove(prevBookName);
							// The entry is added even when the save-as or generation failed. The
							// log then names it.
							NewWrk.Add((Globals.ThisAddIn.ActiveWrkBook.WrkBook.FileName, Globals.ThisAddIn.ActiveWrkBook.WrkBook));

							// допустимые ошибки запоминаем и продолжаем
							switch (ErrCode) {
								case 7002:
								case 5030:
								case 5040:
								case 5043:
									IsErrorGenerateWB = true;
									errorText.AppendLine(wb.Item2.FileName + ":");
									errorText.AppendLine(ErrMessage);
									ErrCode = 0;
									break;
							}
						}
						else {
							ErrCode = 9052;
							ErrMessage = "Файл " + wb.Item1 + " не активируется";
						}
					}
					// заполняем данные ячеек 
					if (ErrCode == 0) {
						// заполняем ячейки из БД
						foreach (var wb in NewWrk) {
							// активируем текущую excel-книгу
							if (Globals.ThisAddIn.ActiveWrkBook.SetActiveWorkBook(wb.Item2.Model.Vers, wb.Item1)) {
								// Находим словарное значение  файла modern excel-file 
								var WrkBookDicDV = FModel.Model.GetGnByCode(wb.Item2.WrkBookCode);
								if (ErrCode == 0)
									ErrCode = FModel.GenerateWrkBk(Globals.ThisAddIn.ActiveWrkBook.GetExclWorkBook(), pb, WrkBookDicDV, wb.Item2.WrkBookDicDVCode, true, 2, out ErrMessage);

								// допустимые ошибки запоминаем и продолжаем
								switch (ErrCode) {
									case 7002:
									case 5030:
									case 5040:
									case 5043:
										IsErrorGenerateWB = true;
										errorText.AppendLine(wb.Item2.FileName + ":");
										errorText.AppendLine(ErrMessage);
										ErrCode = 0;
										break;
								}
								if (ErrCode != 0) // где-то выдана ошибка
									break;
							}
							else {
								ErrCode = 9052;
								ErrMessage = "Файл " + wb.Item1 + " не активируется";
								break;
							}
						}
					}
				}
				// остановим вывод прогресса
				pb.Stop();
				// включим события
				Globals.ThisAddIn.ExcelReactionOn();
				// возвращаем исходный 'Авто' режим пересчета формул
				if (Globals.ThisAddIn.ClntParameters.IsExcelAutoCalculation)
					Globals.ThisAddIn.Application.Calculation = XlCalculation.xlCalculationAutomatic;
				else Globals.ThisAddIn.Application.Calculation = SaveAppCalculation;

				// A hard error is not shown here, only written to the log below.
				if (ErrCode == 0 && !IsErrorGenerateWB)
					ZenviVoMessage.Information("Новые файлы для версии созданы успешно!", "Сообщение");
				else if (ErrCode == 0)
					ZenviVoMessage.ZenviVoError(0, "Новые файлы для версии созданы c предупреждением:" + Environment.NewLine + errorText.ToString(), "WARNING");

				// результат создания в журнал
				if (Globals.ThisAddIn.ClntParameters.IsOperLog) {
					var newFileNames = string.Join(",", NewWrk.Select(s => s.Item1).ToList());
					if (ErrCode == 0 && !IsErrorGenerateWB)
						ZenviVoMessage.InformationToLog("Новые файлы: " + newFileNames + " для версии '" + FModel.Model.Vers.ValName + "' созданы успешно");
					else if (ErrCode == 0)
						ZenviVoMessage.InformationToLog("Новые файлы: " + newFileNames + " для версии '" + FModel.Model.Vers.ValName + "' созданы с предупреждением" + Environment.NewLine + errorText.ToString());
					else ZenviVoMessage.InformationToLog("Новые файлы: " + newFileNames + " для версии '" + FModel.Model.Vers.ValName + "' созданы c ошибкой (см. журнал с ошибками операций)");
				}
			}
			else {
				ErrCode = 7047;
				ErrMessage = "Не открыты и/или не выбраны файлы для создания новой версии";
			}

			return ErrCode;
		}

		/// <summary>
		/// Выполнение задания
		/// </summary>
		/// <param name="TaskDV">Задание</param>
		/// <param name="ErrMessage">Сообщение об ошибке</param>
		/// <returns>Код ошибки: 0 - нет ошибок</returns>
		public int RunTask(ZenviVoDicValue TaskDV, out string ErrMessage) {
			var ErrCode = 0;
			ErrMessage = null;
			// Администратор репоз.
			var RepositoryAdmin = Globals.ThisAddIn.RepositoryAdmin;
			// очистка сообщений
			ZenviVoMessage.ClearInfoMessages();
			// выключим события
			Globals.ThisAddIn.ExcelReactionOff(true);
			// таймер вывода прогресса
			var pb = Globals.Ribbons.ZenviVoRibbon.PrgsBar;
			// The progress bar is started with 1 here, against 8 for sync and 9 for creation.
			pb.Start(1);

			ErrCode = RepositoryAdmin.RunTask(null, TaskDV, pb, out ErrMessage);

			pb.Stop();
			// включим события
			Globals.ThisAddIn.ExcelReactionOn();

			// переинициализируем активный лист
			if (Globals.ThisAddIn.Application.ActiveWorkbook != Globals.ThisAddIn.ActiveWrkBook.GetExclWorkBook()) { // закрыли текущую и открыли новую книгу
				Globals.ThisAddIn.ActiveWrkBook.InitWorkBook(Globals.ThisAddIn.Application.ActiveWorkbook);
				Globals.ThisAddIn.ActiveSheet.ZENVIVOInitSheet(Globals.ThisAddIn.Application.ActiveSheet);
			}
			else { // default
				// Same book but a different sheet: only the sheet wrapper is rebuilt.
				if (Globals.ThisAddIn.Application.ActiveSheet != Globals.ThisAddIn.ActiveSheet.ActSheet) // закрыли текущую книгу открыли существующую и перешли к ней
					Globals.ThisAddIn.ActiveSheet.ZENVIVOInitSheet(Globals.ThisAddIn.Application.ActiveSheet);
			}

			// выдадим результат
			string Message = null;
			if (ErrCode == 0) {
				// если были сообщения о результатах операций, то можно вывести их на экран
				if (ZenviVoMessage.GetNInfo() > 0)
					ZenviVoMessage.Information("Задание выполнено " + Environment.NewLine + (Message = ZenviVoMessage.GetInfoMessages()), "Информация");
				else ZenviVoMessage.Information("Задание выполнено!", "Информация");
			}
			else ZenviVoMessage.ZenviVoError(ErrCode, ErrMessage, "ERROR");

			// заносим задание в журнал операций
			if (Globals.ThisAddIn.ClntParameters.IsOperLog) {
				// Message is set only on success with pending info messages. Otherwise the short
				// line below is logged, where the null suffix on success adds nothing.
				if (Message != null && ZenviVoMessage.GetNInfo() > 0)
					ZenviVoMessage.InformationToLog($"Задание '{TaskDV.ValName}' выполнено" + (ErrCode == 0 ? ":" + Environment.NewLine + Message : "c ошибкой (см. журнал с ошибками операций)"));
				else ZenviVoMessage.InformationToLog($"Задание '{TaskDV.ValName}' выполнено " + (ErrCode == 0 ? null : "c ошибкой (см. журнал с ошибками операций)"));
			}
			// заносим задание в журнал ошибок
			if (Globals.ThisAddIn.ClntParameters.IstaskErrorLog) {
				if (ErrCode != 0) {
					ZenviVoMessage.TaskErrorToLog($"Ошибка при выполнении задания '{TaskDV.ValName}': ");
					ZenviVoMessage.TaskErrorToLog(ErrCode, ErrMessage);
				}
			}

			// для следующих операций очищаем сообщения
			ZenviVoMessage.ClearInfoMessages();

			// вернуть 'Авто' режим пересчета формул
			if (Globals.ThisAddIn.ClntParameters.IsExcelAutoCalculation)
				Globals.ThisAddIn.Application.Calculation = XlCalculation.xlCalculationAutomatic;

			return ErrCode;
		}

		/// <summary>
		/// Выдать список наименованных словарных значени из Задания
		/// </summary>
		public List<ZenviVoDicValue> GetTaskList(ZenviVoFullModel FModel) {
			// Selects the children of the task code from settings in the MShGenHier hierarchy
			// of the General dictionary.
			var sl = new ZenviVoSelection(FModel.Model.General.ObjCode, new SelectionRule() {
				Action = "TO",
				OperationType = "CHILDS",
				IsIcl = false,
				HierCode = "MShGenHier",
				Values = new List<string>() { Settings.Default.TaskCode }
			});

			// селекция дерева
			sl.limit(FModel);
			// селекция словаря со сбром выделения)
			return sl.Status.Select(st => FModel.Model.General.Values[st.Item1]).ToList();
		}

		/// <summary>
		/// Выдать список выделенных областей для выбранного словарного значения
		/// </summary>
		/// <param name="ObjFModel">Element of Dictionary</param>
		/// <param name="AllWrkBk">Все книги</param>
		/// <returns></returns>
		public List<(ZenviVoArea, ZenviVoSheet, ZenviVoWrkBook, Worksheet, Workbook)> GetActiveAreas(object ObjFModel, bool AllWrkBk = false) {
			var FModel = (ZenviVoFullModel)ObjFModel;
			var wb = ObjFModel is ZenviVoWrkBook ? (ZenviVoWrkBook)ObjFModel : null;

			var ABook = Globals.ThisAddIn.Application.ActiveWorkbook;
			Worksheet wsheet = Globals.ThisAddIn.Application.ActiveSheet;
			// Список областей в листе книги
			List<(ZenviVoArea, ZenviVoSheet, ZenviVoWrkBook, Worksheet, Workbook)> DataAreas = new List<(ZenviVoArea, ZenviVoSheet, ZenviVoWrkBook, Worksheet, Workbook)>();
			// выбираем
			if (wb != null && !AllWrkBk)
				Globals.ThisAddIn.ActiveWrkBook.GetWrkBkArea(ref DataAreas);
			else { // все книги
				// InitWorkBook is called on ActiveWrkBook for every open book. Areas are collected
				// only from books whose model version code equals FModel's.
				foreach (Workbook wrkBk in Globals.ThisAddIn.Application.Workbooks) {
					if (Globals.ThisAddIn.ActiveWrkBook.InitWorkBook(wrkBk, false))
						if (Globals.ThisAddIn.ActiveWrkBook.WrkBook != null && Globals.ThisAddIn.ActiveWrkBook.WrkBook.Model.Vers.ValCode.Equals(FModel.Model.Vers.ValCode))
							Globals.ThisAddIn.ActiveWrkBook.GetWrkBkArea(ref DataAreas);
				}
			}

			// переинициализируем активную книгу и лист
			Globals.ThisAddIn.ActiveWrkBook.InitWorkBook(ABook, false);
			Globals.ThisAddIn.ActiveSheet.ZENVIVOInitSheet(wsheet);

			return DataAreas;
		}
	}
}

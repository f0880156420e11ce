/*
 * Central static helper for user messages and logging. It writes operation and task errors through
 * two NLog loggers and shows message boxes for errors, warnings, information and yes/no questions.
 * It also gathers batches of info and error text, with counters, for later display. A batch is
 * opened with StartInfoMessages or StartErrorMessages, filled with MessageAdd or ErrorAdd, then
 * read through the Get and Exist methods. ErrorAdd keeps one entry per combination of error code
 * and the two area codes until the error batch is cleared. All state is static and shared by every
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace ElveBex.DraroTro {
    internal static class ZenviVoMessage {
        private static NLog.Logger OperationsLogger = NLog.LogManager.GetLogger("OperationsLogger"); // для записи информации об операциях пользователей
        private static NLog.Logger TasksLogger = NLog.LogManager.GetLogger("TasksLogger"); // для записи информации о задачах

        public static void InformationToLog(string Information) { OperationsLogger.Info(Information); }

        /// <summary>
        /// Log line format is name, code and text joined by ": ".
        /// </summary>
        public static void ErrorToLog(string OperName, int ErrCode, string ErrMessage) { OperationsLogger.Error(OperName + ": " + ErrCode + ": " + ErrMessage); }
        public static void ErrorToLog(int ErrCode, string ErrMessage) { OperationsLogger.Error(ErrCode + ": " + ErrMessage); }
        public static void ErrorToLog(string ErrMessage) { OperationsLogger.Error(ErrMessage); }

        public static void TaskErrorToLog(int ErrCode, string ErrMessage) { TasksLogger.Error(ErrCode + ": " + ErrMessage); }
        public static void TaskErrorToLog(string ErrAppendMessage) { TasksLogger.Error(ErrAppendMessage); }

        // выдача предупреждений, ошибок, информационных сообщений
        // в плагинах
        public static void ZenviVoError(ZenviVoError Err, string ErrType = "ERROR") { ZenviVoError(Err.ErrCode, Err.ErrMessage, ErrType); }
        public static void MShError(ZenviVoError Err, string ErrType = "ERROR") { ZenviVoError(Err, ErrType); }
        public static void MShError(int ErrCode, string ErrMessage, string ErrType = "ERROR") { ZenviVoError(ErrCode, ErrMessage, ErrType); }

        /// <summary>
        /// ErrType picks the box: ERROR and TASKERROR show the same hand-icon box, while WARNING
        /// shows an exclamation box with the code also placed before the text. Any other value
        /// shows nothing. A code of zero or less is left out.
        /// </summary>
        public static void ZenviVoError(int ErrCode, string ErrMessage, string ErrType = "ERROR") {
            switch (ErrType) {
                case "ERROR":
                    MessageBox.Show(ErrMessage + "!", "Ошибка " + (ErrCode > 0 ? ErrCode.ToString() : null),
                                    MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    break;
                case "TASKERROR":
                    MessageBox.Show(ErrMessage + "!", "Ошибка " + (ErrCode > 0 ? ErrCode.ToString() : null),
                                    MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    break;
                case "WARNING":
                    MessageBox.Show((ErrCode > 0 ? ErrCode.ToString() + ": " : null) + ErrMessage + "!", "Предупреждение" + (ErrCode > 0 ? ErrCode.ToString() : null),
                            MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    break;
            }
        }

        // выдача информационного сообщения
        public static void Information(string MessageText, string Caption) {
            MessageBox.Show(MessageText, Caption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        // вопрос - да / нет
        public static bool Question(string MessageText, string Caption) {
            // True only when the user answers Yes.
            return MessageBox.Show(MessageText, Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        // подготовка к выводу инф. сообщений
        static StringBuilder InfoMessages = new StringBuilder();
        static StringBuilder ErrorMessages = new StringBuilder();

        static int NInfo = 0;
        static int NErrors = 0;

        public static void StartInfoMessages() {
            InfoMessages.Clear();
            NInfo = 0;
        }

        /// <summary>
        /// Starting an error batch also resets the duplicate filter used by ErrorAdd.
        /// </summary>
        public static void StartErrorMessages() {
            ErrorMessages.Clear();
            ErrorList.Clear();
            NErrors = 0;
        }

        /// <summary>
        /// Either argument may be null and is then skipped. The two texts are counted separately,
        /// and there is no duplicate check, unlike ErrorAdd.
        /// </summary>
        public static void MessageAdd(string InfoMessage, string ErrMessage = null) {
            if (InfoMessage != null) {
                InfoMessages.AppendLine(InfoMessage);
                NInfo++;
            }
            if (ErrMessage != null) {
                ErrorMessages.AppendLine(ErrMessage);
                NErrors++;
            }
        }

        /// <summary>
        /// Remembers which code and area-code combinations have already been added; only the keys
        /// are used.
        /// </summary>
        static Dictionary<(int, string, string), bool> ErrorList = new Dictionary<(int, string, string), bool>();
        public static string ErrorAdd(int ErrCode, string FrmlAreaCode, string MeasAreaCode, string ErrLocation, int _x, int _y, string ErrMessage) {
            bool a = true;
            if (!ErrorList.TryGetValue((ErrCode, FrmlAreaCode, MeasAreaCode), out a)) {
                // Cell coordinates are shown 1-based, and a negative one is left blank. Example:
                // _x = 2, _y = -1 gives "(3,)"; if both are negative, no position is shown.
                string ErrLocCell = (_x >= 0 || _y >= 0) ? "(" + ((_x >= 0) ? (_x + 1).ToString() : null) + "," + ((_y >= 0) ? (_y + 1).ToString() : null) + ")" : null;
                // The formatted line is assigned back to ErrMessage, so the caller receives
                // exactly what was stored. Example: code 12, location L, x 0, y 0 and text bad
                // give "12: [L (1,1)] bad".
                ErrorMessages.AppendLine(ErrMessage = Convert.ToString(ErrCode) + ": [" + ((ErrLocation != null) ? ErrLocation + " " + ErrLocCell + "] " : null) + ErrMessage);
                NErrors++;
                ErrorList[(ErrCode, FrmlAreaCode, MeasAreaCode)] = true;
            }
            else
                ErrMessage = null;
            // Null signals a repeat, which lets callers tell a new error from one already
            // recorded.
            return ErrMessage;
        }

        public static string ErrorAdd(ZenviVoError Err) {
            return ErrorAdd(Err.ErrCode, Err.FrmlAreaCode, Err.MeasAreaCode, Err.ErrLocation, Err._x, Err._y, Err.ErrMessage);
        }

        /// <summary>
        /// Emptiness is judged by text length, not by the counters.
        /// </summary>
        public static bool InfoExist() { return InfoMessages.Length > 0; }
        public static bool ErrorsExist() { return ErrorMessages.Length > 0; }
        public static string GetInfoMessages() { return InfoMessages.ToString(); }
        public static string GetErrorMessages() { return ErrorMessages.ToString(); }
        public static int GetNInfo() { return NInfo; }
        public static int GetNError() { return NErrors; }
        public static void ClearInfoMessages() { InfoMessages.Clear(); NInfo = 0; }
        public static void ClearErrorMessages() {
            ErrorMessages.Clear();
            ErrorList.Clear();
            NErrors = 0;
        }
    }
}

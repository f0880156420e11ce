/*
 * Wraps a REST web service for the add-in: it sends GET and JSON POST requests with basic
 * authentication, returns the body text or an error code with a message, and turns JSON replies
 * into JObject, JArray or flat lists of row arrays. SetLoginParameters must run first, because
 * every request method does nothing and returns 0 until IsLogin is true. All request methods share
 * one lazily built RestClient, and any exception drops that client and the password, so the next
 * call rebuilds it from the current WebServer, Usr and UsrP. GetDataCascade reads a reply either
 * as one flat table or as a path of nested arrays, which GetCascadeColumnPars and the recursive
 * GetCascadeRows walk depth-first. SendTable goes the other way: it posts a DataTable wrapped in a
 * JSON object and parses the object that comes back.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using RestSharp;
using RestSharp.Authenticators;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Static holder of one shared connection state: the address, the user, the password and the
    /// cached client are fields read by every request method. Error codes returned here: 9003 for a
    /// non-OK HTTP status, 9004 for an exception while calling the service, 9005 for JSON that
    /// cannot be parsed, 9006 for a failure while extracting fields, 9009 for a version mismatch,
    /// 9013 for a missing column list, 7030 for a dictionary that cannot be prepared, and 1042 for
    /// JArrayToListObj.
    /// </summary>
    public static class APIClient
    {
        /// <summary>
        /// Applies only to PostContent and PostMonitor; GetContent sets no timeout on its request.
        /// 500 means a POST may wait over eight minutes.
        /// </summary>
        public static int PostTimeoutSec = 500;                        // Таймаут Post-запроса, сек
        /// <summary>
        /// Built together with client on the first request and reset to null with it after any
        /// exception, so changing WebServer, Usr or UsrP affects only a client built after that.
        /// </summary>
        private static RestClientOptions options = null;               // Настройки web сервера
        private static RestClient client = null;                       // Основной объект для доступа к ресурсам
        /// <summary>
        /// Gate for every request method: while false they skip the network and return 0 with null
        /// content. SetLoginParameters only ever sets it to true, never back to false.
        /// </summary>
        public static bool IsLogin = false;                            // true - был запрос авторизации    

        public static string WebServer = Properties.Settings.Default.WebSrvc;
        public static string Usr = Properties.Settings.Default.WebUserName;
        /// <summary>
        /// Cleared again by every request that throws, so the password has to be supplied once more
        /// through SetLoginParameters after a connection error.
        /// </summary>
        public static string UsrP = null;   // Пароля нет - нужно каждый раз запрашивать

        /// <summary>
        /// Переинициализация параметров для Web сервера
        /// </summary>
        /// <param name="AdrServer">Адрес сервера</param>
        /// <param name="User">Имя пользователя</param>
        /// <param name="Password">Пароль пользователя</param>
        public static void SetLoginParameters(string AdrServer, string User, string Password)
        {
            // The static fields are overwritten even when the arguments are null; only the copy
            // kept in the add-in's client parameters is guarded below.
            WebServer = AdrServer;
            Usr = User;
            // The stored parameters change only when both values are present and at least one
            // differs from what is stored, so repeating the same login does not mark them for
            // update.
            if (AdrServer != null && User != null && (!AdrServer.Equals(Globals.ThisAddIn.ClntParameters.WebSrvc) || !User.Equals(Globals.ThisAddIn.ClntParameters.WebUserName)))
            {
                Globals.ThisAddIn.ClntParameters.WebSrvc = WebServer;
                Globals.ThisAddIn.ClntParameters.WebUserName = Usr;
                // Flags the add-in's parameter object as changed after the new address or user
                // name is written into it.
                Globals.ThisAddIn.ClntParameters.IsUpd = true;
            }
            // The password is kept only in memory and is not written into the stored parameters.
            UsrP = Password;
            // A user name of at least one character is enough to enable requests; the password is
            // not checked here, and a null or empty name leaves IsLogin unchanged.
            if (Usr != null && Usr.Count() > 0) IsLogin = true;
        }

        /// <summary>
        /// Получение содержимого по ID и типу контента через Get-запрос к Web сервису
        /// </summary>
        /// <param name="UrlRef">Строка запроса</param>
        /// <param name="Content">Полученные данные</param>
        /// <param name="ErrMessage">Сообщение об ошибке</param>
        /// <returns>Код ошибке, 0 - нет ошибки</returns>
        public static int GetContent(string UrlRef, out string Content, out string ErrMessage)
        {
            // The out values start as null, so when IsLogin is false the caller gets code 0 with
            // null Content and must treat null as "nothing received".
            int ErrCode = 0;
            ErrMessage = null;
            Content = null;
            if (IsLogin)
            {
                try
                {
                    // Lazy creation of the shared client from the current address and credentials;
                    // later calls reuse it as long as no exception has reset it.
                    if (options == null || client == null)
                    {
                        options = new RestClientOptions(WebServer)
                        {
                            Authenticator = new HttpBasicAuthenticator(Usr, UsrP)
                        };
                        client = new RestClient(options);
                    }
                    // UrlRef is resolved relative to the base address given to RestClientOptions.
                    var request = new RestRequest(UrlRef, Method.Get);
                    request.RequestFormat = DataFormat.Json;
                    var response = client.Execute(request);
                    // Only status 200 counts as success; any other status leaves Content null and
                    // puts the status name into the message under code 9003.
                    if (response.StatusCode == HttpStatusCode.OK) Content = response.Content;
                    else
                    {
                        ErrCode = 9003;
                        ErrMessage = "Ошибка обработки Web сервиса" + Environment.NewLine + response.StatusCode.ToString();
                    }
                }
                catch (Exception ex)
                {
                    // Dropping the client and the password here forces a fresh client on the next
                    // call, which will use whatever password SetLoginParameters provides in the
                    // meantime.
                    options = null;
                    client = null;
                    UsrP = null;
                    ErrCode = 9004;
                    ErrMessage = "Ошибка подключения к Web сервису" + Environment.NewLine + ex.Message;
                }
            }
            return ErrCode;
        }

        /// <summary>
        /// Получение содержимого Json-post-запросу к Web сервису
        /// </summary>
        /// <param name="UrlRef">Строка запроса</param>
        /// <param name="Body">Объект передачи</param>
        /// <param name="Content">Полученные данные</param>
        /// <param name="ErrMessage">Сообщение об ошибке</param>
        /// <returns>Код ошибке, 0 - нет ошибки</returns>
        public static int PostContent(string UrlRef, object Body, out string Content, out string ErrMessage)
        {
            int ErrCode = 0;
            ErrMessage = null;
            Content = null;
            if (IsLogin)
            {
                // A null URL or null body also ends with code 0 and null Content, without any
                // request being sent.
                if (UrlRef != null && Body != null)
                {
                    try
                    {
                        if (options == null || client == null)
                        {
                            options = new RestClientOptions(WebServer)
                            {
                                Authenticator = new HttpBasicAuthenticator(Usr, UsrP)
                            };
                            client = new RestClient(options);
                        }
                        var request = new RestRequest(UrlRef, Method.Post);
                        // Long timeout from PostTimeoutSec, applied per request because the shared
                        // client is built without one.
                        request.Timeout = TimeSpan.FromSeconds(PostTimeoutSec);
                        request.RequestFormat = DataFormat.Json;
                        // Body is attached as the JSON payload; SendTable passes an already
                        // serialized JSON string here.
                        request.AddBody(Body);

                        // Blocking call: the calling thread waits for the whole response, up to
                        // the timeout.
                        var response = client.ExecutePost(request);

                        if (response.StatusCode == HttpStatusCode.OK) Content = response.Content;
                        else
                        {
                            ErrCode = 9003;
                            ErrMessage = "Ошибка обработки Web сервиса" + Environment.NewLine + response.StatusCode.ToString();
                        }
                    }
                    catch (Exception ex)
                    {
                        options = null;
                        client = null;
                        UsrP = null;
                        ErrCode = 9004;
                        ErrMessage = "Ошибка подключения к Web сервису" + Environment.NewLine + ex.Message;
                    }
                }
            }
            return ErrCode;
        }

        /// <summary>
        /// Получение содержимого по ID и типу контента через Post-запрос к Web сервису с отображением процесса в StatMonitor
        /// </summary>
        /// <param name="UrlRef">Строка запроса</param>
        /// <param name="Body">Объект передачи</param>
        /// <param name="StMonitor">Лог</param>
        /// <param name="headers">Дополнительные заголовки запроса</param>
        /// <returns>Код ошибке (0 - нет ошибки) и сообщение об ошибке</returns>
        public static async Task<(int ErrCode, string ErrMessage)> PostMonitor(string UrlRef, object Body,
            OthForms.StatMonitor StMonitor, Dictionary<string, string> headers = null)
        {
            int ErrCode = 0;
            string ErrMessage = null;
            if (IsLogin)
            {
                // Same silent skip as PostContent: a null URL or body, or no login, returns (0,
                // null) without a request.
                if (UrlRef != null && Body != null)
                {
                    try
                    {
                        if (options == null || client == null)
                        {
                            options = new RestClientOptions(WebServer)
                            {
                                Authenticator = new HttpBasicAuthenticator(Usr, UsrP)
                            };
                            client = new RestClient(options);
                        }
                        var request = new RestRequest(UrlRef, Method.Post);
                        request.Timeout = TimeSpan.FromSeconds(PostTimeoutSec);
                        request.RequestFormat = DataFormat.Json;
                        if (headers != null)
                        {
                            // Extra headers are added per request, so they do not stick to the
                            // shared client.
                            foreach (var header in headers) request.AddHeader(header.Key, header.Value);
                        }
                        request.AddBody(Body);

                        // Обработка потоковых ответов от функции (например, прогресса расчета)
                        request.ResponseWriter = stream =>
                        {
                            // The last constructor argument leaves the response stream open after
                            // the reader is disposed, so the stream can still be returned to
                            // RestSharp below.
                            using (var reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8, true, 1024, true))
                            {
                                while (!reader.EndOfStream)
                                {
                                    string line = reader.ReadLine();
                                    if (!string.IsNullOrEmpty(line))
                                    {
                                        // The writer runs on a non-UI thread while the reply is
                                        // still arriving, so each non-empty line is queued to the
                                        // monitor form with BeginInvoke instead of being written
                                        // directly; blank lines are dropped.
                                        StMonitor.BeginInvoke((Action)(() => { StMonitor.AppendText(line + Environment.NewLine); }));
                                    }
                                }
                            }
                            // The stream has already been read to the end at this point, so the
                            // lines shown in the monitor are the way the reply reaches the caller;
                            // only the status code is checked afterwards.
                            return stream;
                        };

                        // Awaited, so the caller's UI thread stays free to process the BeginInvoke
                        // calls queued by the writer above.
                        var response = await client.ExecutePostAsync(request);

                        // Unlike the other request methods, a successful reply sets nothing; the
                        // tuple carries only the code and the message.
                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            ErrCode = 9003;
                            ErrMessage = "Ошибка обработки Web сервиса" + Environment.NewLine + response.StatusCode.ToString();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Same reset as the other methods, but the message text here says the
                        // service call failed rather than the connection.
                        options = null;
                        client = null;
                        UsrP = null;
                        ErrCode = 9004;
                        ErrMessage = "Ошибка обращения к Web сервису" + Environment.NewLine + ex.Message;
                    }
                }
            }
            return (ErrCode, ErrMessage);
        }

        #region Работа с таблицами

        /// <summary>
        /// Получение объекта Json через get-запрос
        /// </summary>
        /// <param name="UrlRef">Строка запроса</param>
        /// <param name="JsonObj">Результирующий объект</param>
        /// <param name="ErrMessage">Сообщение об ошибке</param>
        /// <returns>Код ошибки, 0 - нет ошибки</returns>
        public static int GetJObject(string UrlRef, out JObject JsonObj, out string ErrMessage)
        {
            JsonObj = null;
            // Network and HTTP errors from GetContent are passed through unchanged; parsing is
            // attempted only on code 0.
            int ErrCode = GetContent(UrlRef, out string Content, out ErrMessage);
            if (ErrCode == 0)
            {
                dynamic obj = null;
                try
                {
                    // For a JSON object body this already yields a JObject and the cast succeeds.
                    // If the body is a JSON string literal holding object text, the result is that
                    // inner string, the cast throws, and the fallback parses the string.
                    obj = JsonConvert.DeserializeObject(Content);
                    JsonObj = (JObject)obj;
                }
                catch
                {
                    try
                    {
                        // obj is dynamic, so the matching Parse overload is picked at run time:
                        // the inner string when the first pass produced one, otherwise the raw
                        // Content. Anything that still cannot be read as an object ends as 9005.
                        JsonObj = JObject.Parse(obj != null ? obj : Content);
                    }
                    catch (Exception ex)
                    {
                        // On 9005 JsonObj stays null and the message carries the parser's text.
                        ErrCode = 9005;
                        ErrMessage = "Ошибка разбора Json" + Environment.NewLine + ex.Message;
                    }
                }
            }
            return ErrCode;
        }

        /// <summary>
        /// Получение массива Json через get-запрос
        /// </summary>
        /// <param name="UrlRef">Строка запроса</param>
        /// <param name="JsonObj">Результирующий объект</param>
        /// <param name="ErrMessage">Сообщение об ошибке</param>
        /// <returns>Код ошибки, 0 - нет ошибки</returns>
        public static int GetJArray(string UrlRef, out JArray JsonObj, out string ErrMessage)
        {
            JsonObj = null;
            int ErrCode = GetContent(UrlRef, out string Content, out ErrMessage);
            if (ErrCode == 0)
            {
                dynamic obj = null;
                try
                {
                    // Same two-pass reading as GetJObject, but it expects a top-level array,
                    // directly or as array text inside a JSON string.
                    obj = JsonConvert.DeserializeObject(Content);
                    JsonObj = (JArray)obj;
                }
                catch
                {
                    try
                    {
                        JsonObj = JArray.Parse(obj != null ? obj : Content);
                    }
                    catch (Exception ex)
                    {
                        ErrCode = 9005;
                        ErrMessage = "Ошибка разбора Json" + Environment.NewLine + ex.Message;
                    }
                }
            }
            return ErrCode;
        }

        /// <summary>
        /// Получение возможных значений колонок каскада
        /// </summary>
        /// <param name="UrlRef">URL запроса</param>
        /// <param name="Ver">Пара версия/значение</param>
        /// <param name="WebResponseTableVal">Название вызова таблицы</param>
        /// <param name="Columns">Колонки, которые нужно считать (Tuple: Имя поля, Справочник из которого берется код, нужно ли переводить через Ref_Key, параметр для вычленения кода из комплексных полей)</param>
        /// <param name="FixVal">Константное значение (для заполнения колонок Columns, ранее таковых не имевших)</param>
        /// <param name="Data">Результат: список значений</param>
        /// <param name="ErrMessage">Сообщение об ошибке</param>
        /// <returns>Код ошибки, 0 - нет ошибки</returns>
        public static int GetDataCascade(string UrlRef, (string VerCode, string VerVal) Ver, string WebResponseTableVal,
            ref List<(string Name, ZenviVoDictionary Dict, bool IsRefKey, string ExclPref)> Columns, string FixVal, List<object[]> Data,
            out string ErrMessage)
        {
            // Rows are appended to the caller's Data list, which must not be null and is not
            // cleared first. Columns is passed by ref because it may be built here when the caller
            // passes null.
            int ErrCode = 0;
            ErrMessage = null;
            JObject JObj;
            JArray JRows = null;

            if (UrlRef != null)
            {
                // Разбор таблиц
                string[] TblVals = WebResponseTableVal?.Split(',', ';');
                // WebResponseTableVal is a path of nested array names separated by ',' or ';'. For
                // example "Docs;Lines" gives two levels: the Docs array of the reply, then the
                // Lines array inside each Docs item.
                int NTblVals = TblVals == null ? 0 : TblVals.Count();

                // Flat case: no path means the reply itself is the array of rows, and a single
                // name means the rows are the array held in that property of the reply object.
                if (TblVals == null || NTblVals <= 1)
                {
                    // Получение данных нулевого каскада
                    if (TblVals == null) ErrCode = GetJArray(UrlRef, out JRows, out ErrMessage);
                    else
                    {
                        // A single table name requires the reply to be an object; an array reply
                        // fails in GetJObject with 9005.
                        ErrCode = GetJObject(UrlRef, out JObj, out ErrMessage);
                        if (ErrCode == 0)
                        {
                            if (Ver.VerCode != null && Ver.VerVal != null)
                            {
                                // In the flat case a version pair given by the caller is strict:
                                // the key must exist and its text must equal VerVal, otherwise
                                // 9009 and no rows.
                                if (JObj.ContainsKey(Ver.VerCode) && Convert.ToString(JObj[Ver.VerCode]).Equals(Ver.VerVal)) JRows = (JArray)JObj[TblVals[0]];
                                else
                                {
                                    ErrCode = 9009;
                                    ErrMessage = "Отсутствует или не соответствует код версии";
                                }
                            }
                            else JRows = (JArray)JObj[TblVals[0]];
                        }
                    }

                    // Обработка полученных данных
                    if (ErrCode == 0 && JRows != null && JRows.Count() > 0)
                    {
                        try
                        {
                            // Определяем список полей (если не задан)
                            if (Columns == null)
                            {
                                // Columns are the union of the property names of all rows, in the
                                // order first seen, so rows with different fields still get one
                                // shared layout; the new list goes back to the caller through ref.
                                Columns = new List<(string, ZenviVoDictionary, bool, string)>();
                                foreach (JToken colArr in JRows)
                                {
                                    foreach (JProperty jTkn in colArr)
                                        if (jTkn != null && Columns.FindIndex(c => c.Name.Equals(jTkn.Name)) < 0)
                                            Columns.Add((jTkn.Name, null, false, null));
                                }
                            }

                            // Определяем список значений
                            int NColumn = Columns.Count();
                            if (NColumn > 0)
                            {
                                // Every column that has a dictionary gets its lookup prepared
                                // before the rows are read, including columns whose IsRefKey is
                                // false.
                                for (int i = 0; i < NColumn; i++)
                                    if (Columns[i].Dict != null && Columns[i].Dict.RefKeyToCode == null) Columns[i].Dict.CodeByRefKeyInit();
                                object[] rowObj;
                                foreach (JObject jrow in JRows)
                                    if (jrow != null)
                                    {
                                        // Each column becomes one cell: a column without a name
                                        // takes FixVal; otherwise the property text, with ExclPref
                                        // put in front, is either kept or, for IsRefKey columns
                                        // with a dictionary, replaced by the code the dictionary
                                        // returns. A missing property gives an empty string when
                                        // ExclPref is null and just ExclPref otherwise.
                                        rowObj = new object[NColumn];
                                        for (int i = 0; i < NColumn; i++)
                                            if (Columns[i].Name == null) rowObj[i] = FixVal;
                                            else rowObj[i] =
                                                    Columns[i].IsRefKey && Columns[i].Dict != null ?
                                                    Columns[i].Dict.GetCodeByRefKey(Convert.ToString(Columns[i].ExclPref == null ?
                                                        jrow[Columns[i].Name] : Columns[i].ExclPref + jrow[Columns[i].Name]?.ToString())) :
                                                    Convert.ToString(Columns[i].ExclPref == null ?
                                                        jrow[Columns[i].Name] : Columns[i].ExclPref + jrow[Columns[i].Name]?.ToString());
                                        // One array per JSON row, in the order of the reply; null
                                        // entries are skipped.
                                        Data.Add(rowObj);
                                    }
                            }
                        }
                        catch (Exception ex)
                        {
                            ErrCode = 9006;
                            ErrMessage = "Ошибка определения полей Json" + Environment.NewLine + ex.Message;
                        }
                    }
                }
                else
                {
                    // Для сложной таблицы (со вложенными JSON)
                    if (Columns != null && Columns.Count() > 0)
                    {
                        // Nested case: the column list is required, because the names carry the
                        // level and substring settings parsed by GetCascadeColumnPars.
                        int NColumn = Columns.Count();
                        ErrCode = GetJObject(UrlRef, out JObj, out ErrMessage);
                        if (ErrCode == 0)
                        {
                            try
                            {
                                // Here a missing version key passes and only a present key with a
                                // different value gives 9009, which is looser than the flat case
                                // above.
                                if (Ver.VerCode != null && Ver.VerVal != null && JObj.ContainsKey(Ver.VerCode) && !Convert.ToString(JObj[Ver.VerCode]).Equals(Ver.VerVal))
                                {
                                    ErrCode = 9009;
                                    ErrMessage = "Отсутствует или не соответствует код версии";
                                }
                                if (ErrCode == 0)
                                {
                                    // Column settings are parsed only after the version check
                                    // passes; a dictionary that cannot be prepared stops the call
                                    // with 7030 before any row is added.
                                    ErrCode = GetCascadeColumnPars(Columns, NColumn, FixVal, out (int Lev, string NmCol, int Shft, int Leng, ZenviVoDictionary Dict, string ExclPref, string VRow)[] ColumnsPars, out ErrMessage);
                                    // The walk starts at level 0 with the root object, so level-0
                                    // columns read from the root and the first name in TblVals
                                    // picks the first array.
                                    if (ErrCode == 0) GetCascadeRows(JObj, 0, TblVals, NTblVals, NColumn, ColumnsPars, Data);
                                }
                            }
                            catch (Exception ex)
                            {
                                ErrCode = 9006;
                                ErrMessage = "Ошибка определения полей Json" + Environment.NewLine + ex.Message;
                            }
                        }
                    }
                    else
                    {
                        // No request is sent when the nested path has no columns.
                        ErrCode = 9013;
                        ErrMessage = "Не задан список полей";
                    }
                }
            }
            return ErrCode;
        }

        /// <summary>
        /// Обработка каждой строчки json-объекта
        /// </summary>
        /// <param name="JObj"></param>
        /// <param name="_lev"></param>
        /// <param name="TblVals"></param>
        /// <param name="NTblVals"></param>
        /// <param name="NColumn"></param>
        /// <param name="ColumnsPars"></param>
        /// <param name="Data"></param>
        private static void GetCascadeRows(JObject JObj, int _lev, string[] TblVals, int NTblVals, int NColumn,
            (int Lev, string NmCol, int Shft, int Leng, ZenviVoDictionary Dict, string ExclPref, string VRow)[] ColumnsPars,
            List<object[]> Data)
        {
            // Reached once for each object of the innermost array, so every leaf object adds
            // exactly one row, in the order the arrays are listed in the reply.
            if (_lev == NTblVals)
            {
                // Обработка конечных строчек json-объекта
                object[] rowObj;
                // The row is added to Data before its cells are filled; cells no branch writes
                // stay null.
                Data.Add(rowObj = new object[NColumn]);
                string strVal;
                for (int lc = 0; lc < NColumn; lc++)
                    if (ColumnsPars[lc].Lev > 0 && ColumnsPars[lc].NmCol != null)
                        if (ColumnsPars[lc].Lev < NTblVals)
                        {
                            // Фиксированное значение
                            strVal = ColumnsPars[lc].ExclPref == null ? ColumnsPars[lc].VRow : ColumnsPars[lc].ExclPref + ColumnsPars[lc].VRow;
                            // Columns of an outer level take the value stored in VRow when their
                            // ancestor object was visited; the prefix is applied first, then the
                            // optional dictionary lookup.
                            rowObj[lc] = ColumnsPars[lc].Dict == null ? strVal : ColumnsPars[lc].Dict.GetCodeByRefKey(strVal);
                        }
                        else
                        {
                            // Переменное значение
                            strVal = JObjToString(JObj[ColumnsPars[lc].NmCol]);
                            // Columns at the last level or deeper read from the leaf object
                            // itself; the trimming below runs only when a shift or length was
                            // given in the column name.
                            if ((ColumnsPars[lc].Shft > 0 || ColumnsPars[lc].Leng > 0) && strVal != null)
                            {
                                int lrow = strVal.Count();
                                int sft = ColumnsPars[lc].Shft < 0 ? 0 : ColumnsPars[lc].Shft;
                                // A length that goes past the end of the text becomes -1, which
                                // means "up to the end". Example: "ABCDEFG" with Shft 2 and Leng 3
                                // gives "CDE", with Leng 10 it gives "CDEFG", and with Shft 9 the
                                // value becomes null.
                                int len = ColumnsPars[lc].Leng > lrow - sft ? -1 : ColumnsPars[lc].Leng;

                                // A zero or negative length also falls through to Substring(sft),
                                // so it returns the rest of the text rather than an empty string.
                                if (sft < lrow)
                                {
                                    if (len > 0) strVal = strVal.Substring(sft, len);
                                    else strVal = strVal.Substring(sft);
                                }
                                else strVal = null;
                            }
                            // The prefix is added even when trimming has made the value null, in
                            // which case the cell becomes the bare prefix.
                            strVal = ColumnsPars[lc].ExclPref == null ? strVal : ColumnsPars[lc].ExclPref + strVal;
                            rowObj[lc] = ColumnsPars[lc].Dict == null ? strVal : ColumnsPars[lc].Dict.GetCodeByRefKey(strVal);
                        }
            }
            else
            {
                // Обработка табличных строчек json-объекта
                for (int lc = 0; lc < NColumn; lc++)
                    if (ColumnsPars[lc].Lev == _lev)
                    {
                        // Значения таблицы
                        string str = JObjToString(JObj[ColumnsPars[lc].NmCol]);
                        // Same trimming rules as for leaf values, applied to the field of this
                        // intermediate object.
                        if ((ColumnsPars[lc].Shft > 0 || ColumnsPars[lc].Leng > 0) && str != null)
                        {
                            int lrow = str.Count();
                            int sft = ColumnsPars[lc].Shft < 0 ? 0 : ColumnsPars[lc].Shft;
                            int len = ColumnsPars[lc].Leng > lrow - sft ? -1 : ColumnsPars[lc].Leng;

                            if (sft < lrow)
                            {
                                if (len > 0) str = str.Substring(sft, len);
                                else str = str.Substring(sft);
                            }
                            else str = null;
                        }
                        // ColumnsPars is one array shared by the whole recursion: the value of
                        // this level is stored in VRow before descending, and the next sibling at
                        // this level overwrites it. That is why rows under each object carry that
                        // object's values, and why the walk has to stay depth-first.
                        ColumnsPars[lc] = (ColumnsPars[lc].Lev, ColumnsPars[lc].NmCol, ColumnsPars[lc].Shft, ColumnsPars[lc].Leng,
                            ColumnsPars[lc].Dict, ColumnsPars[lc].ExclPref, str);
                    }
                // The array named for this level must exist in every object on the path and hold
                // only objects; otherwise the cast throws and GetDataCascade reports 9006.
                foreach (JObject jobjFrm in (JArray)JObj[TblVals[_lev]])
                    GetCascadeRows(jobjFrm, _lev + 1, TblVals, NTblVals, NColumn, ColumnsPars, Data);
            }
        }

        /// <summary>
        /// Обработка параметров колоник таблицы результата
        /// </summary>
        /// <param name="Columns">Колонки, которые нужно считать (Tuple: Имя поля, Справочник из которого берется код, нужно ли переводить через Ref_Key, параметр для вычленения кода из комплексных полей)</param>
        /// <param name="NColumn">Количество колонок</param>
        /// <param name="ColumnsPars">Результат: Параметры разбора колонок (Уровень, Имя колонки в Json, сдвиг строки, длина строки, справочник для поиска кода по Ref_Key, префикс для обозначения строки, строка с данными)</param>
        /// <param name="ErrMessage">Сообщение об ошибке</param>
        /// <returns>Код ошибки, 0 - нет ошибки</returns>
        private static int GetCascadeColumnPars(List<(string Name, ZenviVoDictionary Dict, bool IsRefKey, string ExclPref)> Columns,
            int NColumn, string FixVal,
            out (int Lev, string NmCol, int Shft, int Leng, ZenviVoDictionary Dict, string ExclPref, string VRow)[] ColumnsPars, out string ErrMessage)
        {
            int ErrCode = 0;
            ErrMessage = null;
            // One settings tuple per column, in the same order as Columns, so cell positions in
            // the produced rows match the caller's list.
            ColumnsPars = new (int, string, int, int, ZenviVoDictionary, string, string)[NColumn];
            int Lev, Shft;
            string[] stBlk1, stBlk2;
            // The loop stops at the first failing dictionary, leaving later entries at their
            // default values, which GetDataCascade then does not use.
            for (int lc = 0; lc < NColumn && ErrCode == 0; lc++)
            {
                if (Columns[lc].Name != null && Columns[lc].Name.Count() > 0)
                {
                    if (Columns[lc].IsRefKey && Columns[lc].Dict != null && Columns[lc].Dict.RefKeyToCode == null && !Columns[lc].Dict.CodeByRefKeyInit())
                    { ErrCode = 7030; ErrMessage = "У справочника " + Columns[lc].Dict.ObjName + " не задан идентификатор атрибута для Ref_Key"; }
                    if (ErrCode == 0)
                    {
                        // Name format is "field$level$shift,length", where ';' may replace the
                        // comma. Example: "Sum$2$3,4" gives field Sum, level 2, zero-based shift 2
                        // and length 4.
                        stBlk1 = Columns[lc].Name.Split('$');
                        int cntBlk1 = stBlk1.Count();
                        // A plain name without '$' is read at level 1, which is the objects of the
                        // first array in the path.
                        if (cntBlk1 == 1) ColumnsPars[lc] = (1, stBlk1[0], -1, -1, Columns[lc].IsRefKey ? Columns[lc].Dict : null, Columns[lc].ExclPref, null);
                        else
                        {
                            // A level that is not a number falls back to 1 instead of failing.
                            try { Lev = Convert.ToInt32(stBlk1[1]); } catch { Lev = 1; }
                            if (cntBlk1 == 2) ColumnsPars[lc] = (Lev, stBlk1[0], -1, -1, Columns[lc].IsRefKey ? Columns[lc].Dict : null, Columns[lc].ExclPref, null);
                            else
                            {
                                if (stBlk1[2] != null && stBlk1[2].Count() > 0)
                                {
                                    stBlk2 = stBlk1[2].Split(',', ';');
                                    // The shift is written 1-based in the name and stored 0-based,
                                    // so "3" becomes 2; an unreadable shift gives -1, which the
                                    // row code treats as "from the start".
                                    try { Shft = Convert.ToInt32(stBlk2[0]) - 1; } catch { Shft = -1; }
                                    if (stBlk2.Count() > 1)
                                    {
                                        // The dictionary is kept only for IsRefKey columns, so a
                                        // column without that flag is never translated in the
                                        // nested case.
                                        try { ColumnsPars[lc] = (Lev, stBlk1[0], Shft, Convert.ToInt32(stBlk2[1]), Columns[lc].IsRefKey ? Columns[lc].Dict : null, Columns[lc].ExclPref, null); }
                                        catch { ColumnsPars[lc] = (Lev, stBlk1[0], Shft, -1, Columns[lc].IsRefKey ? Columns[lc].Dict : null, Columns[lc].ExclPref, null); }
                                    }
                                    else ColumnsPars[lc] = (Lev, stBlk1[0], Shft, -1, Columns[lc].IsRefKey ? Columns[lc].Dict : null, Columns[lc].ExclPref, null);
                                }
                                else ColumnsPars[lc] = (Lev, stBlk1[0], -1, -1, Columns[lc].IsRefKey ? Columns[lc].Dict : null, Columns[lc].ExclPref, null);
                            }
                        }
                    }
                }
                else ColumnsPars[lc] = (-1, null, -1, -1, null, null, FixVal);
            }

            return ErrCode;
        }
        #endregion

        /// <summary>
        /// Передача таблица на Web сервер и получение ответного Json объекта
        /// </summary>
        /// <param name="UrlRef">Адрес web контента</param>
        /// <param name="WebPostTableVal">Имя Json поля для провeдения табличных данных</param>
        /// <param name="WebResponseInitJson">Json-строка с другими полями (передаются в запросе)</param>
        /// <param name="FixVals">Фиксированные значения (добавляются во входной Json)</param>
        /// <param name="JsonObj">Результат - Json объекта</param>
        /// <param name="DtTable">Таблицы для передачи</param>
        /// <param name="ErrMessage">Сообщение об ошибке</param>
        /// <returns>Код ошибки, 0 - нет ошибки</returns>
        public static int SendTable(string UrlRef, string WebPostTableVal, string WebResponseInitJson, List<(string FieldNm, string Value)> FixVals,
            out JObject JsonObj, DataTable DtTable, out string ErrMessage)
        {
            // When the method ends with code 0, JsonObj holds the parsed reply, or stays null if
            // no content came back, for example when IsLogin is false.
            int ErrCode = 0;
            ErrMessage = null;
            JsonObj = null;
            string responseCont;
            object strtObj = null;
            JObject jObjInit = null;

            // Формируем объект строку с основными параметрами задачи
            if (WebPostTableVal != null)
            {
                if (WebResponseInitJson != null)
                {
                    try
                    {
                        // The start JSON must be an object; if it cannot be parsed the method
                        // returns 9005 and no request is sent.
                        jObjInit = JObject.Parse(WebResponseInitJson);
                    }
                    catch (Exception ex)
                    {
                        ErrCode = 9005;
                        ErrMessage = "Ошибка разбора Json" + Environment.NewLine + ex.Message;
                    }
                }
                else jObjInit = new JObject();

                if (jObjInit != null)
                {
                    if (FixVals != null)
                    {
                        // Fixed values are written as JSON strings and replace any field with the
                        // same name already in the start JSON.
                        foreach ((string fldNm, string vl) in FixVals)
                            if (jObjInit.ContainsKey(fldNm)) jObjInit[fldNm] = vl;
                            else jObjInit.Add(fldNm, vl);
                    }

                    // The table goes under WebPostTableVal as an array of row objects, replacing
                    // any field of that name supplied by the start JSON.
                    if (jObjInit.ContainsKey(WebPostTableVal)) jObjInit[WebPostTableVal] = JArray.FromObject(DtTable);
                    else jObjInit.Add(WebPostTableVal, JArray.FromObject(DtTable));
                    // The body is posted as JSON text; when WebPostTableVal is null the serialized
                    // table alone is sent instead.
                    strtObj = jObjInit.ToString();
                }
            }
            else strtObj = JsonConvert.SerializeObject(DtTable);

            // Выполняем запрос
            if (ErrCode == 0 && (ErrCode = APIClient.PostContent(UrlRef, strtObj, out responseCont, out ErrMessage)) == 0 && responseCont != null)
            {
                try
                {
                    // The reply may be a JSON object or a JSON string that holds object text; both
                    // end as a JObject.
                    dynamic obj = JsonConvert.DeserializeObject(responseCont);
                    // Any other reply shape, such as a bare array, makes the cast or parse throw
                    // and gives 9005.
                    JsonObj = obj is JObject ? (JObject)obj : JObject.Parse((string)obj);
                }
                catch (Exception ex)
                {
                    ErrCode = 9005;
                    ErrMessage = "Ошибка разбора Json" + Environment.NewLine + ex.Message;
                }
            }
            return ErrCode;
        }

        /// <summary>
        /// Формирование массива значений по JArray
        /// </summary>
        /// <param name="JArr">Массив строк Json</param>
        /// <param name="RecievedData">Выгружаемый массив</param>
        /// <param name="LdColumns">Колонки, которые мы выгружаем</param>
        /// <param name="ErrMessage">Сообщение об ошибке</param>
        /// <returns>Код ошибки, 0 - нет ошибки</returns>
        public static int JArrayToListObj(JArray JArr, out List<object[]> RecievedData, out List<string> LdColumns, out string ErrMessage)
        {
            int ErrCode = 0;
            ErrMessage = null;
            // The out lists are created before the loop, so even on error 1042 the caller gets
            // non-null lists holding whatever was read up to the failure.
            RecievedData = new List<object[]>();
            LdColumns = new List<string>();
            object[] rowObj;
            // Maps each property name to its cell position; LdColumns holds the same names by
            // position, so LdColumns[i] names cell i of every row.
            Dictionary<string, int> indexes = new Dictionary<string, int>();
            List<int> Colls = new List<int>();
            int colCounter = 0;
            int jndex;
            int CollsSt = 0;
            int jArrCnt = 0;
            try
            {
                // Every element must be a JSON object; any other element makes the cast throw and
                // the method return 1042.
                foreach (JObject rowData in JArr)
                {
                    // CollsSt only grows and holds the number of columns known so far, this row included.
                    int rowWidth = colCounter + rowData.Properties().Count(p => !indexes.ContainsKey(p.Name));
                    CollsSt = CollsSt < rowWidth ? rowWidth : CollsSt;
                    Colls.Add(CollsSt);
                    rowObj = new object[CollsSt];
                    foreach (JProperty column in rowData.Properties())
                    {
                        // A name already seen reuses its position, so fields that appear in a
                        // different order in different rows still land in the same cell.
                        if (!indexes.TryGetValue(column.Name, out jndex))
                        {
                            jndex = colCounter;
                            indexes[column.Name] = colCounter;
                            LdColumns.Add(column.Name);
                            colCounter++;
                        }

                        rowObj[jndex] = column.Value<object>();
                    }
                    RecievedData.Add(rowObj);
                    jArrCnt++;
                }
                // Each row is sized by the number of columns known at the time it is read, so
                // earlier rows can be narrower. This pass widens them to the final width, keeping
                // their values and padding with null. Example: property counts 2 and 3 give Colls
                // [2, 3], and the first row is copied into a 3-element array.
                for (int lc = 0; lc < jArrCnt; lc++)
                    if (Colls[lc] < CollsSt)
                    {
                        rowObj = new object[CollsSt];
                        for (int l1 = 0; l1 < Colls[lc]; l1++)
                            rowObj[l1] = RecievedData[lc][l1];
                        RecievedData[lc] = rowObj;
                    }
            }
            catch (Exception ex)
            {
                // A single code covers every read failure; the exception text goes into the
                // message.
                ErrCode = 1042;
                ErrMessage = "Ошибка считывания JSON: " + ex.Message;
            }
            return ErrCode;
        }

        /// <summary>
        /// Преобразование Json-объекта в строку
        /// </summary>
        /// <param name="JTok"></param>
        /// <returns></returns>
        private static string JObjToString(JToken JTok)
        {
            // A null token, such as a missing property, gives null rather than an empty string,
            // which is what the trimming code relies on.
            if (JTok == null) return null;
            else if (JTok.Type.Equals(JTokenType.Date))
            {
                // Date tokens are serialized compactly as a quoted JSON string, and the first and
                // last characters, the quotes, are cut off, so the text matches the serializer's
                // date format without quotes.
                string wbDateFull = JTok.ToString(Formatting.None);
                return wbDateFull.Substring(1, wbDateFull.Length - 2);
            }
            else return JTok.ToString();
        }

        /// <summary>
        /// Все фрагменты строки между Start и End (без вложенности): текст внутри, позиция Start и позиция End.
        /// Пример: "a{X}b{Y[p]}" с "{", "}" дает ("X", 1, 3) и ("Y[p]", 5, 10).
        /// </summary>
        public static List<(string subString, int start, int end)> getBetween(string Source, string Start, string End)
        {
            // Returns an empty list for a null Source or when no Start is followed by an End.
            var res = new List<(string subString, int start, int end)>();
            int from = 0, s, e;
            // The search is ordinal, so case and culture do not matter; End is looked for only
            // after the end of the Start it closes.
            while (Source != null && (s = Source.IndexOf(Start, from, StringComparison.Ordinal)) >= 0 &&
                   (e = Source.IndexOf(End, s + Start.Length, StringComparison.Ordinal)) >= 0)
            {
                // end is the index of the last character of End, not the position right after it:
                // for "{Y[p]}" starting at 5, it is 10.
                res.Add((Source.Substring(s + Start.Length, e - s - Start.Length), s, e + End.Length - 1));
                // Searching resumes after the closing marker, so fragments never overlap and a
                // second Start inside a fragment is treated as plain text.
                from = e + End.Length;
            }
            return res;
        }

        /// <summary>
        /// Фрагмент с номером Index из getBetween; (null, -1, -1), если его нет.
        /// </summary>
        public static (string, int, int) getBetween(string Source, string Start, string End, int Index)
        {
            // Collects every fragment and then picks one, so each call scans the whole string.
            var all = getBetween(Source, Start, End);
            // Index is zero-based: with the example above, 1 gives ("Y[p]", 5, 10), while 2 or -1
            // gives (null, -1, -1).
            return Index >= 0 && Index < all.Count ? all[Index] : (null, -1, -1);
        }
    }
}

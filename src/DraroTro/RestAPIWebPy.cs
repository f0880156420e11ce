using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using ElveBex.Properties;
using System.Collections.Generic;
using ElveBex.OthForms;

namespace ElveBex.DraroTro
{
    /// <summary>
    /// Holds one shared HttpClient and the password for the session. Every public call runs
    /// RestInit first whenever client is null, so a failed or missing connection is retried on the
    /// next call.
    /// </summary>
    public static class RestAPIWebPy
    {
        private static HttpClient client;
        /// <summary>
        /// Inside RestInit the parameter of the same name hides this field, so the field must be
        /// written as RestAPIWebPy.password there.
        /// </summary>
        private static string password;  // Пароль хранится только в памяти

        /// <summary>
        /// Инициализация подключения к Rest Web service в зависимости от defConServerPython (данные из svReestr).
        /// </summary>
        /// <param name="ErrMessage"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns>
        /// Error Code и Error Message
        /// </returns>
        public static int RestInit(out string ErrMessage, string username = null, string password = null)
        {
            int ErrCode = 0;
            ErrMessage = null;

            // A null or empty URL gives code 9032 and clears client.
            string baseUrl = Globals.ThisAddIn.ClntParameters.baseUrlPython;

            if (!string.IsNullOrEmpty(baseUrl))
            {
                if (Globals.ThisAddIn.ClntParameters.IsReqUsrNmPsswPy)
                {
                    // Null arguments fall back to the saved default name and to the password kept
                    // from the last successful connection.
                    username = username ?? Globals.ThisAddIn.ClntParameters.UsrNameDefPy;
                    password = password ?? RestAPIWebPy.password;

                    string url = Globals.ThisAddIn.ClntParameters.baseUrlPython;

                    if (username == null | password == null | url == null)

                    {
                        // The dialog opens only when the name, the password or the server is still
                        // null. If it is cancelled they stay null and the 7054 branch below is
                        // taken.
                        ExternLogin ELForm = new ExternLogin(baseUrl, username);
                        ELForm.ShowDialog();

                        if (ELForm.IsEnter && ELForm.User != null && ELForm.Password != null && ELForm.Server != null)
                        {
                            username = ELForm.User;
                            password = ELForm.Password;
                            url = ELForm.Server;

                            Globals.ThisAddIn.ClntParameters.baseUrlPython = url; // Временное хранение
                            Globals.ThisAddIn.ClntParameters.UsrNameDefPy = username;

                            // Only the name and the server are written to Settings. The password
                            // is never persisted.
                            Settings.Default.UsrNameDefPy = username;
                            Settings.Default.WebSrvcPython = url;
                            Settings.Default.Save();
                        }
                    }

                    if (username != null && password != null && url != null)
                    {
                        try
                        {
                            // ClientInit also replaces NetClientBase's shared base URL, which
                            // every later request path is built from.
                            client = NetClientBase.ClientInit(url, username, password);

                            // An empty resource requests the base URL plus "/", which checks the
                            // credentials at once. A non-success status throws and ends in the
                            // 9004 branch.
                            HttpResponseMessage response = NetClientBase.ClientRequest(client, "", "GET", null, null);
                            response.EnsureSuccessStatusCode();

                            // The password is kept only after this check passes, so the next
                            // RestInit can reconnect without the dialog.
                            RestAPIWebPy.password = password; // Сохраняем пароль локально, если соединение успешно
                        }
                        catch (Exception e)
                        {
                            // Clearing both means the next call opens the login dialog again.
                            client = null;
                            RestAPIWebPy.password = null;
                            ErrCode = 9004;
                            ErrMessage = @"Ошибка подключения к Web сервису" + Environment.NewLine + e.Message;
                        }
                    }
                    else
                    {
                        client = null;
                        RestAPIWebPy.password = null;
                        ErrCode = 7054;
                        ErrMessage = @"Не заданы имя пользователя и/или пароль и/или сервер";
                    }
                }
                else
                {
                    try
                    {
                        // No request is sent in this mode, so an unreachable server shows up only
                        // on the first real request, as 9003.
                        client = NetClientBase.ClientInit(baseUrl);
                    }
                    catch (Exception e)
                    {
                        client = null;
                        ErrCode = 9004;
                        ErrMessage = @"Ошибка подключения к Web сервису" + Environment.NewLine + e.Message;
                    }
                }
            }
            else
            {
                client = null;
                ErrCode = 9032;
                ErrMessage = @"Не указан Url Web сервиса Python (в настройках рабочего места)";
            }

            return ErrCode;
        }

        /// <summary>
        /// Получение данных из resource указанного Web сервиса
        /// </summary>
        /// <param name="resource">
        /// Имя ресурса Web сервиса
        /// </param>
        /// <param name="ErrMessage"></param>
        /// <param name="ContentFormat">
        /// Формат возвращаемого Content: 
        /// TEXT - текст(string), 
        /// JSON - Json (JToken; может бросить исключение при форматном некорректном Response), 
        /// иначе - текст(string)
        /// </param>
        /// <returns>
        /// Код и сообщение об ошибке. Например, ErrCode = 9003 - Ошибка обработки Web сервиса, «ErrCode = 9005 - Ошибка разбора Json.
        /// </returns>
        public static int RestGetContent(string resource, out object Content, out string ErrMessage, string ContentFormat = "TEXT")
        {
            int ErrCode = 0;
            ErrMessage = null;
            Content = null;

            // Инициализация подключения, если его нет
            if (client == null)
                ErrCode = RestInit(out ErrMessage);

            if (ErrCode == 0 && client != null)
            {
                try
                {
                    using (HttpResponseMessage response = NetClientBase.ClientRequest(client, resource, "GET", null, null))
                    {
                        response.EnsureSuccessStatusCode();
                        string responseBody = response.Content.ReadAsStringAsync().Result;

                        // The comparison ignores case and surrounding spaces, so " json " counts
                        // as JSON. Any other value returns the raw string.
                        if (ContentFormat.Trim().ToUpper().Equals("JSON"))
                        {
                            JToken jt;
                            // A parse failure comes back as 9005 with Content null rather than as
                            // an exception.
                            ErrCode = ContentToJToken(responseBody, out jt, out ErrMessage);
                            Content = jt;
                        }
                        else
                            Content = responseBody;

                    }
                }
                catch (Exception e)
                {
                    ErrCode = 9003;
                    ErrMessage = @"Ошибка обработки Web сервиса" + Environment.NewLine + e.Message;
                }
            }

            return ErrCode;
        }

        /// <summary>
        /// Метод, позволяющий вызывать тяжелые функции Python с правильной обработкой прерывания. Он вызывает Python Web service с указанным ресурсом
        /// (как правило, Python -скриптом), в котором обрабатывает сложный расчёт. Как только Python Web service заканчивает расчёт, он возвращает
        /// (обычно в Json-формате) некий результат. Ошибка, возникшая в Python Web service, перехватывается частично автоматически (код и сообщение об
        /// ошибке Python берутся из Header) и частично в месте вызова метода (.NET).
        /// </summary>
        /// <param name="resource">
        /// Имя ресурса Web сервиса
        /// </param>
        /// <param name="Body">
        /// Параметры вычислений, Object
        /// </param>
        /// <returns>
        /// Код и сообщение об ошибке. Например, ErrCode = 9003 - Ошибка обработки Web сервиса, 9005 - Ошибка разбора Json.
        /// </returns>
        public static int RestPostContent(string resource, object Body, out JToken outJToken, out string ErrMessage)
        {
            int ErrCode = 0;
            ErrMessage = null;
            outJToken = null;

            // Инициализация подключения, если его нет
            if (client == null)
                ErrCode = RestInit(out ErrMessage);

            // With a null Body no request is sent. The method returns 0 and outJToken stays null.
            if (ErrCode == 0 && client != null && Body != null)
            {
                // Serialization is outside the try, so an exception here reaches the caller
                // instead of a code.
                string json = JsonConvert.SerializeObject(Body);

                try
                {
                    HttpResponseMessage response = NetClientBase.ClientRequest(client, resource, "POST", json,
                        Encoding.UTF8, bodyformat: "json");
                    response.EnsureSuccessStatusCode();

                    string responseBody = response.Content.ReadAsStringAsync().Result;

                    // The inner try separates 9005 (a response arrived but is not JSON) from 9003
                    // (transport or HTTP status failure).
                    try
                    {
                        outJToken = JToken.Parse(responseBody); // Разбор Json
                    }
                    catch (Exception e) // Возможно, .NET способен бросить здесь более детализированные исключения. С ними и надо разбираться в каждом случае
                    {
                        ErrCode = 9005;
                        ErrMessage = @"Ошибка разбора Json" + Environment.NewLine + e.Message;
                    }
                }
                catch (Exception e)
                {
                    ErrCode = 9003;
                    ErrMessage = @"Ошибка обработки Web сервиса" + Environment.NewLine + e.Message;
                }
            }

            return ErrCode;
        }

        /// <summary>
        /// Returns a tuple because async methods cannot have out parameters.
        /// </summary>
        public static async Task<ValueTuple<int, string>> RestRunMonitor(string resource, StatMonitor StMonitor, Dictionary<string, string> headers = null)
        {
            int ErrCode = 0;
            string ErrMessage = null;

            // Инициализация подключения, если его нет
            if (client == null)
                ErrCode = RestInit(out ErrMessage);

            if (ErrCode == 0 && client != null)
            {
                try
                {
                    // The stream is read as it arrives, so progress appears before the job
                    // finishes.
                    using (HttpResponseMessage response = await NetClientBase.ClientGetStream(client, resource, headers))
                    {
                        response.EnsureSuccessStatusCode();

                        using (var responseStream = await response.Content.ReadAsStreamAsync())
                        {
                            byte[] buffer = new byte[1024];
                            int bytesRead;

                            while ((bytesRead = await responseStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                // A newline is added per 1024-byte chunk, so line breaks in the
                                // window follow chunk boundaries, not the server's lines.
                                StMonitor.AppendText(Encoding.UTF8.GetString(buffer, 0, bytesRead) + Environment.NewLine);
                            }
                        }
                    }
                }
                catch (HttpRequestException ex)
                {
                    ErrCode = 9003;
                    ErrMessage = @"Ошибка обработки Web сервиса" + Environment.NewLine + ex.Message;
                }
            }
            else
            {
                // This also replaces RestInit's own code and message with 9033.
                ErrCode = 9033;
                ErrMessage = "Необходимо войти на Web сервис Python";
            }

            return new ValueTuple<int, string>(ErrCode, ErrMessage);
            
        }

        /// <summary>
        /// Конвертация Content (string) строки в Json (Newtonsoft.Json.Linq)
        /// </summary>
        /// <param name="Content"></param>
        /// <param name="JTok"></param>
        /// <param name="ErrMessage"></param>
        /// <returns>
        /// Код и сообщение об ошибке. Например, ErrCode = 9005 - Ошибка разбора Json
        /// Примечание: диагностика перехватывает исключения, которые было бы полезно выкидывать наружу
        /// </returns>
        private static int ContentToJToken (string Content, out JToken JTok, out string ErrMessage)
        {
            int ErrCode = 0;
            JTok = null;
            ErrMessage = null;
            dynamic jsonResponse = null;

            try
            {
                // If this throws, jsonResponse is still null, so the retry parses the raw text
                // again and its exception supplies the 9005 message.
                jsonResponse = JsonConvert.DeserializeObject(Content); // Первичный Json-парсинг
                JTok = (JToken)jsonResponse;
            }
            catch
            {
                try
                {
                    // Неудачная попытка в методе JToken.Parse выбросит ошибку, которую можно перехватить
                    JTok = JToken.Parse((jsonResponse != null) ? jsonResponse : Content);
                }
                catch (Exception e) // Возможно, .NET способен бросить здесь более детализированные исключения. С ними и надо разбираться в каждом случае
                {
                    ErrCode = 9005;
                    ErrMessage = @"Ошибка разбора Json" + Environment.NewLine + e.Message;
                }
            }

            return ErrCode;
        }
    }
}

/*
 * Creates an HttpClient and sends GET, POST or streamed GET requests relative to a base URL held
 * in a static field. ClientInit must run first, because it stores the baseUrl that every request
 * method joins with the resource. The URL is baseUrl + "/" + resource, or baseUrl alone when
 * resource is null. When a username is given, the client carries handler credentials and a preset
 * Basic Authorization header. Extra headers replace same-named defaults on the client, so they
 * apply to every later request made through it.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ElveBex.DraroTro
{
    public static class NetClientBase
    {
        /// <summary>
        /// Shared by all request methods, so a later ClientInit call changes the target URL for
        /// clients that already exist.
        /// </summary>
        private static string baseUrl;

        public static HttpClient ClientInit(string baseUrl, string username = null, string password = null)
        {
            NetClientBase.baseUrl = baseUrl;

            HttpClient client = null;

            // This sets the protocols process-wide, before the handler is built.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            HttpClientHandler handler;

            if (username == null)
            {
                handler = new HttpClientHandler();

                client = new HttpClient(handler);
            } 
            else
            {
                handler = new HttpClientHandler()
                {
                    Credentials = new NetworkCredential(username, password)
                };

                client = new HttpClient(handler);

                // Example: user "a" with password "b" encodes "a:b" as "YTpi"; a null password
                // yields "a:".
                string authToken = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{username}:{password}"));
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authToken);
            }

            return client;
        }

        /// <summary>
        /// Выполняет запрос GET или POST
        /// </summary>
        /// <param name="client"></param>
        /// <param name="resource"></param>
        /// <param name="method"></param>
        /// <param name="Body"></param>
        /// <returns>
        /// HttpResponseMessage -  Обрабатывай в вызывающем методе, в частности с помощью using
        /// </returns>
        public static HttpResponseMessage ClientRequest(HttpClient client, string resource, string method, string Body = null, Encoding encoding = null, string bodyformat = null, Dictionary<string, string> headers = null)
        {
            HttpResponseMessage response = null;
            // A null client returns a null response instead of throwing.
            if (client != null)
            {
                if (headers != null)
                {
                    foreach (var header in headers)
                    {
                        // Removing the header first lets Add succeed when it already exists.
                        client.DefaultRequestHeaders.Remove(header.Key);
                        client.DefaultRequestHeaders.Add(header.Key, header.Value);
                    }
                }

                // Matching ignores case and surrounding spaces; any other method returns null.
                if (method.Trim().ToUpper().Equals("GET"))
                    response = client?.GetAsync((resource == null) ? baseUrl : baseUrl + "/" + resource).Result;

                else if (method.Trim().ToUpper().Equals("POST"))
                {
                    StringContent content = null;

                    // A POST without a Body sends nothing and returns null.
                    if (Body != null)
                    {
                        encoding = encoding ?? Encoding.UTF8;
                        bodyformat = bodyformat ?? "json";

                        // The media type is "application/" plus bodyformat, so the default "json"
                        // gives application/json.
                        content = new StringContent(Body, encoding, "application/" + bodyformat);
                        response = client?.PostAsync((resource == null) ? baseUrl : baseUrl + "/" + resource, content).Result;
                    }
                }
            }

            return response;
        }

        public static async Task<HttpResponseMessage> ClientGetStream(HttpClient client, string resource, Dictionary<string, string> headers = null)
        {
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    client.DefaultRequestHeaders.Remove(header.Key);
                    client.DefaultRequestHeaders.Add(header.Key, header.Value);
                }
            }

            // ResponseHeadersRead completes once the headers arrive, so the caller can read the
            // body as a stream while it is still arriving.
            var response = await client.GetAsync((resource == null) ? baseUrl : baseUrl + "/" + resource, HttpCompletionOption.ResponseHeadersRead);

            return response;
        }
    }
}

/*
 * Tests the knowledge base and the chat client. The constructor writes a temporary source folder
 * holding a contract registry and a Markdown guide, and BuildKnowledgeBase indexes that folder
 * into kb.sqlite. The chat tests point an AIClient at FakeChatServer, which records each POST
 * (path, Authorization header, parsed JSON body) and answers with whatever reply the test's
 * delegate picks for that request's index. The API key reaches the client through the environment
 * variable KeyVariable, which Dispose clears along with the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ElveBex.AI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElveBex.Tests
{
    /// <summary>
    /// The knowledge base built from a source folder, and the chat client against a chat
    /// completions server played by a local HttpListener.
    /// </summary>
    public class AiClientTests : IDisposable
    {
        /// <summary>
        /// The profile names this variable for the API key. It is process-wide, so Dispose clears
        /// it and a value set by one test does not leak into the next.
        /// </summary>
        private const string KeyVariable = "ELVEBEX_TEST_LLM_KEY";
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder and its own
        /// kb.sqlite.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ebkb_" + Guid.NewGuid().ToString("N"));

        public AiClientTests()
        {
            Directory.CreateDirectory(Path.Combine(folder, "ai", "contracts"));
            Directory.CreateDirectory(Path.Combine(folder, "docs"));
            // The registry's contract points at document id docs_guide, the id the search test
            // expects for the guide's chunk.
            File.WriteAllText(Path.Combine(folder, "ai", "contracts", "contract_registry.json"),
                "{\"registry_version\":\"7\",\"contracts\":[{\"contract_id\":\"guide\",\"document_id\":\"docs_guide\"}]}");
            // The rare word квазиоборот appears only under the first heading, so the search test
            // can demand exactly one matching chunk.
            File.WriteAllText(Path.Combine(folder, "docs", "guide.md"),
                "# Справочники\n\nСправочник хранит значения измерения. Ключевое слово: квазиоборот.\n\n# Области\n\nОбласть связывает справочники и переменные.\n");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(KeyVariable, null);
            // A folder that cannot be deleted is left behind instead of failing the test.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        private SQLiteAIKnowledgeBase BuildKnowledgeBase()
        {
            string error;
            // The index is built with operation registry version ops1, and the options below
            // require the same version, so the test expects IsOperationContractCompatible to be
            // true. The error text becomes the assertion message.
            Assert.True(SQLiteAIKnowledgeBase.RebuildIndex(folder, "ops1", out error), error);
            return new SQLiteAIKnowledgeBase(new AIKnowledgeBaseOptions { DatabasePath = Path.Combine(folder, "kb.sqlite"), RequiredOperationRegistryVersion = "ops1" });
        }

        [Fact]
        public void KnowledgeBase_IndexesSourceFolderAndSearchesIt()
        {
            // Written before BuildKnowledgeBase, so this file is indexed too.
            File.WriteAllText(Path.Combine(folder, "ai", "edit_dictionary_values.yaml"), "title: Значения справочника\nsteps: заполнить строки справочника\n");
            var kb = BuildKnowledgeBase();
            Assert.True(kb.IsAvailable);
            Assert.True(kb.IsOperationContractCompatible);

            var found = kb.Search(new AIKnowledgeBaseSearchRequest { Query = "квазиоборот" });
            Assert.Null(kb.LastError);
            var chunk = Assert.Single(found);
            Assert.Equal("docs_guide", chunk.DocumentId);
            Assert.Contains("квазиоборот", chunk.Content);
            // A term that appears in no source gives an empty result, not null and not an error.
            Assert.Empty(kb.Search(new AIKnowledgeBaseSearchRequest { Query = "несуществующийтермин" }));
            Assert.NotEmpty(kb.GetDocumentChunks("docs_guide"));
            // A search by operation code alone gives the chunks of that operation, and no others.
            var byCode = kb.Search(new AIKnowledgeBaseSearchRequest { OperationCode = "GnEditValues_8" });
            Assert.NotEmpty(byCode);
            Assert.All(byCode, hit => Assert.Equal("GnEditValues_8", hit.OperationCode));

            // Without the contract registry the rebuild is refused.
            File.Delete(Path.Combine(folder, "ai", "contracts", "contract_registry.json"));
            string error;
            // With the registry file deleted, the overload without a version refuses the rebuild,
            // and its error names the missing file.
            Assert.False(SQLiteAIKnowledgeBase.RebuildIndex(folder, out error));
            Assert.Contains("contract_registry.json", error);
        }

        [Fact]
        public async Task ChatClient_SendsProfileRequestAndReadsAnswer()
        {
            // The key has surrounding spaces, and the header asserted below is Bearer secret, so
            // the client must trim it.
            Environment.SetEnvironmentVariable(KeyVariable, " secret ");
            // The delegate ignores the index, so every request gets this same non-streaming JSON
            // answer.
            using (var server = new FakeChatServer((index, body) => Json(
                "{\"choices\":[{\"message\":{\"role\":\"assistant\",\"content\":\"Ответ\",\"reasoning_content\":\"думаю\"},\"finish_reason\":\"stop\"}]," +
                "\"usage\":{\"prompt_tokens\":11,\"completion_tokens\":4,\"total_tokens\":15}}")))
            using (var client = CreateClient(server, streaming: false))
            {
                var usage = client.BeginRequestUsage();
                var response = await client.SendChatRequestAsync(new AIChatRequest
                {
                    Model = client.DefaultModel,
                    Temperature = 0.1f,
                    Messages = new List<AIMessage> { new AIMessage { Role = "system", Content = "s" }, new AIMessage { Role = "user", Content = "вопрос" } }
                });
                // Between Begin and End the usage object adds up the server's usage block:
                // total_tokens 15 over one request, as asserted below.
                client.EndRequestUsage(usage);

                var request = server.Requests.Single();
                Assert.Equal("/v1/chat/completions", request.Path);
                Assert.Equal("Bearer secret", request.Authorization);
                Assert.Equal("test-model", (string)request.Body["model"]);
                // The request sets no token limit, so 32768 comes from the client's own defaults.
                Assert.Equal(32768, (int)request.Body["max_tokens"]);
                Assert.Equal("вопрос", (string)request.Body["messages"][1]["content"]);
                // The request has no Tools, so the body carries no tools key at all.
                Assert.Null(request.Body["tools"]);
                Assert.Equal("Ответ", response.Choices[0].Message.Content);
                Assert.Equal("думаю", response.Choices[0].Message.ReasoningContent);
                Assert.Equal("stop", response.Choices[0].FinishReason);
                Assert.Equal(15L, usage.TotalTokens);
                Assert.Equal(1, usage.RequestCount);
            }
        }

        [Fact]
        public async Task ChatClient_StreamsAndRunsToolCallsUntilAnswer()
        {
            var registry = new AIToolRegistry();
            new AIKnowledgeBaseTools(BuildKnowledgeBase()).Register(registry);
            // Request 0 streams one tool call whose arguments are split over two chunks, {"query":
            // and "квазиоборот"}. The client must join them by tool-call index 0 into
            // {"query":"квазиоборот"}. Every later request streams Гото plus во, giving Готово.
            using (var server = new FakeChatServer((index, body) => index == 0
                ? Sse("{\"choices\":[{\"delta\":{\"tool_calls\":[{\"index\":0,\"id\":\"c1\",\"type\":\"function\",\"function\":{\"name\":\"kb_search\",\"arguments\":\"{\\\"query\\\":\"}}]}}]}",
                      "{\"choices\":[{\"delta\":{\"tool_calls\":[{\"index\":0,\"function\":{\"arguments\":\"\\\"квазиоборот\\\"}\"}}]},\"finish_reason\":\"tool_calls\"}]}")
                : Sse("{\"choices\":[{\"delta\":{\"content\":\"Гото\"}}]}", "{\"choices\":[{\"delta\":{\"content\":\"во\"},\"finish_reason\":\"stop\"}]}")))
            using (var client = new AIClient(new AIClientConfig(), registry))
            {
                // No key variable is given, so no Authorization header is sent, as the assertion
                // on Requests[0] checks.
                client.ApplyLLMProfile(Profile(server, null));
                var traces = new List<string>();
                // traces.Add receives the client's trace lines, and the first one is expected to
                // name the tool run.
                var result = await client.SendChatRequestWithToolsAsync(new AIChatRequest
                {
                    Messages = new List<AIMessage> { new AIMessage { Role = "user", Content = "что такое квазиоборот?" } },
                    Tools = client.CreateInformationReadTools(AIRoleGroup.Information),
                    ToolChoice = "auto"
                }, traces.Add);

                Assert.Equal("Готово", result.Content);
                Assert.False(result.TerminalFailure);
                // Two rounds: the round that returns the tool call, then the round that returns
                // the answer.
                Assert.Equal(2, result.RoundCount);
                var call = Assert.Single(result.ExecutedToolCalls);
                Assert.Equal("kb_search", call.Name);
                Assert.Equal("{\"query\":\"квазиоборот\"}", call.ArgumentsJson);
                Assert.Contains("квазиоборот", call.ResultJson);
                Assert.Equal("[TOOL] kb_search", traces.First());

                Assert.True((bool)server.Requests[0].Body["stream"]);
                Assert.Contains(server.Requests[0].Body["tools"], tool => (string)tool["function"]["name"] == "kb_search");
                Assert.Null(server.Requests[0].Authorization);
                // The follow-up holds the user message at 0, the assistant's tool call c1 at 1,
                // and at 2 the tool result that refers back to c1 and carries the search output.
                var followUp = (JArray)server.Requests[1].Body["messages"];
                Assert.Equal("c1", (string)followUp[1]["tool_calls"][0]["id"]);
                Assert.Equal("tool", (string)followUp[2]["role"]);
                Assert.Equal("c1", (string)followUp[2]["tool_call_id"]);
                Assert.Contains("квазиоборот", (string)followUp[2]["content"]);
            }
        }

        [Fact]
        public async Task ChatClient_ReportsTruncationServerErrorsAndMissingKey()
        {
            // Request 0 gets an answer cut off with finish_reason length. Every later request gets
            // a 401 with an OpenAI-style error object.
            using (var server = new FakeChatServer((index, body) => index == 0
                ? Json("{\"choices\":[{\"message\":{\"content\":\"обры\"},\"finish_reason\":\"length\"}]}")
                : new FakeReply { Status = 401, ContentType = "application/json", Body = "{\"error\":{\"message\":\"bad key\",\"type\":\"auth\"}}" }))
            using (var client = CreateClient(server, streaming: false))
            {
                var request = new AIChatRequest { Messages = new List<AIMessage> { new AIMessage { Role = "user", Content = "x" } } };
                // The tool loop reports truncation as a TerminalFailure result instead of
                // throwing. A null trace callback is accepted.
                var truncated = await client.SendChatRequestWithToolsAsync(request, null);
                Assert.True(truncated.TerminalFailure);
                Assert.Contains("finish_reason=length", truncated.FailureReason);

                // The second request hits the 401. The exception carries the HTTP status and the
                // error.message text.
                var error = await Assert.ThrowsAsync<AIApiException>(() => client.SendChatRequestAsync(request));
                Assert.Equal(401, error.HttpStatusCode);
                Assert.Contains("bad key", error.Message);

                // With the key variable cleared, the third send throws before reaching the server,
                // so only two requests are recorded.
                Environment.SetEnvironmentVariable(KeyVariable, null);
                await Assert.ThrowsAsync<AIApiException>(() => client.SendChatRequestAsync(request));
                Assert.Equal(2, server.Requests.Count);
            }
        }

        private static AIClient CreateClient(FakeChatServer server, bool streaming)
        {
            // Sets a default key only when the test has not already set one, so the spaced key in
            // the profile test survives.
            if (Environment.GetEnvironmentVariable(KeyVariable) == null) Environment.SetEnvironmentVariable(KeyVariable, "secret");
            var client = new AIClient(new AIClientConfig { PreferStreamingResponses = streaming }, null);
            client.ApplyLLMProfile(Profile(server, KeyVariable));
            return client;
        }

        private static LLMProfile Profile(FakeChatServer server, string keyVariable)
        {
            // The relative ApiUrl is joined to BaseUrl, which gives the path /v1/chat/completions
            // that the tests assert.
            return new LLMProfile { Id = "p", Name = "Test", BaseUrl = server.BaseUrl, ApiUrl = "v1/chat/completions", Model = "test-model", ApiKeyEnvironmentVariable = keyVariable, EnableThinking = false };
        }

        private static FakeReply Json(string body)
        {
            return new FakeReply { Status = 200, ContentType = "application/json", Body = body };
        }

        private static FakeReply Sse(params string[] chunks)
        {
            // Server-sent events framing. For example, Sse("a","b") becomes "data: a\n\ndata:
            // b\n\ndata: [DONE]\n\n".
            return new FakeReply { Status = 200, ContentType = "text/event-stream", Body = string.Concat(chunks.Select(chunk => "data: " + chunk + "\n\n")) + "data: [DONE]\n\n" };
        }

        private sealed class FakeReply
        {
            public int Status;
            public string ContentType;
            public string Body;
        }

        private sealed class FakeRequest
        {
            public string Path;
            public string Authorization;
            public JObject Body;
        }

        /// <summary>
        /// Answers each POST with the reply for its position in the sequence.
        /// </summary>
        private sealed class FakeChatServer : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            private readonly Func<int, JObject, FakeReply> reply;
            public readonly List<FakeRequest> Requests = new List<FakeRequest>();
            public readonly string BaseUrl;

            public FakeChatServer(Func<int, JObject, FakeReply> reply)
            {
                this.reply = reply;
                // Binding to port 0 makes the OS pick a free loopback port. It is read and
                // released, then HttpListener takes it.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                BaseUrl = "http://127.0.0.1:" + port + "/";
                listener.Prefixes.Add(BaseUrl);
                listener.Start();
                // Serve runs in the background, unawaited, for the server's lifetime.
                Task.Run(Serve);
            }

            private async Task Serve()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // Once Dispose closes the listener, the pending GetContextAsync throws and the
                    // loop ends.
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    string text;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
                    var body = JObject.Parse(text);
                    int index;
                    // Tests read Requests from another thread, hence the lock. index is the count
                    // before adding, so the first request gets 0.
                    lock (Requests)
                    {
                        index = Requests.Count;
                        Requests.Add(new FakeRequest { Path = context.Request.Url.AbsolutePath, Authorization = context.Request.Headers["Authorization"], Body = body });
                    }
                    FakeReply answer = reply(index, body);
                    byte[] bytes = Encoding.UTF8.GetBytes(answer.Body);
                    context.Response.StatusCode = answer.Status;
                    context.Response.ContentType = answer.ContentType;
                    // The length is set up front, so the whole body, SSE included, is sent in one
                    // fixed-length response.
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }

            public void Dispose()
            {
                // Closing the listener fails the pending GetContextAsync, which ends Serve.
                listener.Close();
            }
        }
    }
}

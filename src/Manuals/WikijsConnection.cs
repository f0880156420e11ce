/*
 * Queries a Wiki.js GraphQL endpoint for page lists, search results and single pages, and turns
 * the JSON into WikiPageListItem and WikiPageDetail objects. Every query goes through
 * SendGraphQlAsync. It checks BaseUrl and ApiToken, builds a fresh HttpClient with a bearer
 * header, posts the query with its variables, and throws on a non-success status or a non-empty
 * GraphQL errors array. Listing and searching then pass through ApplyLocalFilters, which narrows
 * by locale, path prefix and search terms and sorts by title, then path. Search falls back to
 * listing plus local matching when the server search throws. Single-page fetch tries path and
 * locale before numeric id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.Manuals
{
    internal class WikijsConnection
    {
        /// <summary>
        /// Whitespace and trailing slashes are stripped before use, and "graphql" is resolved
        /// relative to it, so a base ending in /wiki/ posts to /wiki/graphql.
        /// </summary>
        public string BaseUrl { get; set; }
        /// <summary>
        /// Must be non-blank; it is trimmed and sent as a bearer token on every request.
        /// </summary>
        public string ApiToken { get; set; }

        /// <summary>
        /// The locale variable may be null, because GetPagesAsync sends null for a blank locale.
        /// Content is not requested here.
        /// </summary>
        private const string ListPagesQuery = @"
query ($locale: String) {
  pages {
    list(orderBy: TITLE, locale: $locale) {
      id
      path
      title
      description
      locale
      updatedAt
    }
  }
}";

        /// <summary>
        /// Results carry no updatedAt, so search hits always have a null UpdatedAt. Suggestions and
        /// totalHits are requested but not read.
        /// </summary>
        private const string SearchPagesQuery = @"
query ($query: String!) {
  pages {
    search(query: $query) {
      results {
        id
        title
        path
        description
        locale
      }
      suggestions
      totalHits
    }
  }
}";

        /// <summary>
        /// Requests content as well; GetPageAsync tries this query first.
        /// </summary>
        private const string SingleByPathQuery = @"
query ($path: String!, $locale: String!) {
  pages {
    singleByPath(path: $path, locale: $locale) {
      id
      path
      title
      description
      locale
      createdAt
      updatedAt
      content
    }
  }
}";

        private const string SingleByIdQuery = @"
query ($id: Int!) {
  pages {
    single(id: $id) {
      id
      path
      title
      description
      locale
      createdAt
      updatedAt
      content
    }
  }
}";

        /// <summary>
        /// The locale is sent to the server and also applied again locally together with the path
        /// prefix; no search terms are applied.
        /// </summary>
        public async Task<List<WikiPageListItem>> GetPagesAsync(string locale, string pathPrefix = null)
        {
            JObject response = await SendGraphQlAsync(ListPagesQuery, new
            {
                locale = string.IsNullOrWhiteSpace(locale) ? null : locale.Trim()
            });

            // A missing or non-array token gives an empty list through ParsePageList.
            var itemsToken = response.SelectToken("data.pages.list");
            var pages = ParsePageList(itemsToken);
            return ApplyLocalFilters(pages, locale, pathPrefix, null);
        }

        public async Task<List<WikiPageListItem>> SearchPagesAsync(string query, string locale, string pathPrefix = null)
        {
            // A blank query means a plain filtered listing.
            if (string.IsNullOrWhiteSpace(query))
            {
                return await GetPagesAsync(locale, pathPrefix);
            }

            // 1) Попытка серверного поиска
            try
            {
                // The server search gets only the query text. Locale and prefix are applied
                // locally, and the terms are matched again, so server hits whose title, path or
                // description lack any term are dropped.
                JObject response = await SendGraphQlAsync(SearchPagesQuery, new
                {
                    query = query.Trim()
                });

                var itemsToken = response.SelectToken("data.pages.search.results");
                var pages = ParsePageList(itemsToken);
                return ApplyLocalFilters(pages, locale, pathPrefix, query);
            }
            catch
            {
                // 2) Fallback: локальная фильтрация после list(), полезно если search отключен
                var allPages = await GetPagesAsync(locale, pathPrefix);
                // GetPagesAsync already applied locale and prefix; this pass adds the term
                // matching. A settings error also lands here and is thrown again from
                // GetPagesAsync.
                return ApplyLocalFilters(allPages, locale, pathPrefix, query);
            }
        }

        /// <summary>
        /// Tries singleByPath when both path and locale are non-blank, then single by id when Id is
        /// positive. A null data result falls through to the next step.
        /// </summary>
        public async Task<WikiPageDetail> GetPageAsync(WikiPageListItem page, string locale)
        {
            if (page == null)
            {
                throw new ArgumentNullException("page");
            }

            // Kept so that, if the id lookup finds nothing, the final error explains the path
            // failure. Errors from the id lookup are not caught and propagate directly.
            Exception singleByPathError = null;

            if (!string.IsNullOrWhiteSpace(page.Path) && !string.IsNullOrWhiteSpace(locale))
            {
                try
                {
                    JObject response = await SendGraphQlAsync(SingleByPathQuery, new
                    {
                        path = page.Path,
                        locale = locale.Trim()
                    });

                    var pageToken = response.SelectToken("data.pages.singleByPath");
                    WikiPageDetail detail = ParsePageDetail(pageToken);
                    if (detail != null)
                    {
                        return detail;
                    }
                }
                catch (Exception ex)
                {
                    singleByPathError = ex;
                }
            }

            // Id is 0 when SafeInt could not read it, so such pages skip this step.
            if (page.Id > 0)
            {
                JObject response = await SendGraphQlAsync(SingleByIdQuery, new
                {
                    id = page.Id
                });

                var pageToken = response.SelectToken("data.pages.single");
                WikiPageDetail detail = ParsePageDetail(pageToken);
                if (detail != null)
                {
                    return detail;
                }
            }

            // Reached only when the path attempt threw and the id step was skipped or returned
            // null.
            if (singleByPathError != null)
            {
                throw new InvalidOperationException(
                    "Не удалось получить содержимое страницы через singleByPath. " +
                    "Проверьте права API token на чтение страниц и Page Rules. " +
                    singleByPathError.Message,
                    singleByPathError);
            }

            // Reached when neither lookup ran or both returned null data without throwing.
            throw new InvalidOperationException("Содержимое страницы не найдено.");
        }

        private async Task<JObject> SendGraphQlAsync(string graphQl, object variables)
        {
            ValidateSettings();

            using (HttpClient client = CreateClient())
            using (HttpContent content = BuildRequestContent(graphQl, variables))
            using (HttpResponseMessage response = await client.PostAsync("graphql", content).ConfigureAwait(false))
            {
                // The body is read before the status check so that the error message can include
                // it.
                string responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException(
                        string.Format("Wiki.js вернул код {0}: {1}", (int)response.StatusCode, responseText));
                }

                var json = JObject.Parse(responseText);

                var errorsToken = json["errors"];
                // A response carrying both data and errors still throws. When no error has message
                // text, the compact JSON of the array becomes the message.
                if (errorsToken != null && errorsToken.Type == JTokenType.Array && errorsToken.Any())
                {
                    string message = string.Join(Environment.NewLine,
                        errorsToken.Select(t => (string)t["message"]).Where(m => !string.IsNullOrWhiteSpace(m)));
                    if (string.IsNullOrWhiteSpace(message))
                    {
                        message = errorsToken.ToString(Formatting.None);
                    }

                    throw new InvalidOperationException(message);
                }

                return json;
            }
        }

        /// <summary>
        /// A new client is made per request and disposed by the caller's using block.
        /// </summary>
        private HttpClient CreateClient()
        {
            string normalized = NormalizeBaseUrl(BaseUrl);
            var client = new HttpClient();
            // The added trailing slash makes the relative "graphql" append to the base path
            // instead of replacing its last segment.
            client.BaseAddress = new Uri(normalized + "/");
            client.Timeout = TimeSpan.FromSeconds(60);
            // ValidateSettings has already run, so ApiToken is non-blank here.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", ApiToken.Trim());
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return client;
        }

        private static HttpContent BuildRequestContent(string graphQl, object variables)
        {
            // Produces the usual GraphQL-over-HTTP body with query and variables members.
            string payload = JsonConvert.SerializeObject(new
            {
                query = graphQl,
                variables = variables
            });

            return new StringContent(payload, Encoding.UTF8, "application/json");
        }

        private void ValidateSettings()
        {
            if (string.IsNullOrWhiteSpace(BaseUrl))
            {
                throw new InvalidOperationException("Не задан URL Wiki.js.");
            }

            if (string.IsNullOrWhiteSpace(ApiToken))
            {
                throw new InvalidOperationException("Не задан API token Wiki.js.");
            }
        }

        /// <summary>
        /// Missing fields become empty strings, id 0 and a null date, so one malformed entry never
        /// stops the list.
        /// </summary>
        private static List<WikiPageListItem> ParsePageList(JToken itemsToken)
        {
            var result = new List<WikiPageListItem>();
            if (itemsToken == null || itemsToken.Type != JTokenType.Array)
            {
                return result;
            }

            foreach (JToken item in itemsToken)
            {
                result.Add(new WikiPageListItem
                {
                    Id = SafeInt(item["id"]),
                    Title = SafeString(item["title"]),
                    Path = SafeString(item["path"]),
                    Description = SafeString(item["description"]),
                    Locale = SafeString(item["locale"]),
                    UpdatedAt = SafeDateTime(item["updatedAt"])
                });
            }

            return result;
        }

        private static WikiPageDetail ParsePageDetail(JToken item)
        {
            // A JSON null, as returned for a page that is not found, gives null so that
            // GetPageAsync moves on.
            if (item == null || item.Type == JTokenType.Null)
            {
                return null;
            }

            return new WikiPageDetail
            {
                Id = SafeInt(item["id"]),
                Title = SafeString(item["title"]),
                Path = SafeString(item["path"]),
                Description = SafeString(item["description"]),
                Locale = SafeString(item["locale"]),
                Content = SafeString(item["content"]),
                CreatedAt = SafeDateTime(item["createdAt"]),
                UpdatedAt = SafeDateTime(item["updatedAt"])
            };
        }

        private static List<WikiPageListItem> ApplyLocalFilters(IEnumerable<WikiPageListItem> source,
            string locale, string pathPrefix, string query)
        {
            IEnumerable<WikiPageListItem> result = source ?? Enumerable.Empty<WikiPageListItem>();

            if (!string.IsNullOrWhiteSpace(locale))
            {
                // Pages without a locale are kept under any locale filter.
                result = result.Where(p =>
                    string.IsNullOrWhiteSpace(p.Locale) ||
                    string.Equals(p.Locale, locale.Trim(), StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(pathPrefix))
            {
                // For example, prefix "/docs/" becomes "docs" and matches "docs/setup". It also
                // matches "docsearch", since this is a plain text prefix.
                string normalizedPrefix = pathPrefix.Trim().Trim('/');
                result = result.Where(p =>
                    !string.IsNullOrWhiteSpace(p.Path) &&
                    p.Path.Trim('/').StartsWith(normalizedPrefix, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(query))
            {
                // Terms split on spaces only. Every term must appear in at least one of title,
                // path or description: "vpn setup" keeps a page titled "VPN" with path
                // "net/setup".
                string[] terms = query.Trim()
                    .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => t.ToLowerInvariant())
                    .ToArray();

                result = result.Where(p =>
                    terms.All(term =>
                        ContainsTerm(p.Title, term) ||
                        ContainsTerm(p.Path, term) ||
                        ContainsTerm(p.Description, term)));
            }

            // Titles and paths from the parsers are never null, so sorting sees only strings.
            return result.OrderBy(p => p.Title).ThenBy(p => p.Path).ToList();
        }

        private static bool ContainsTerm(string value, string term)
        {
            // A blank field never matches, even for a term made of whitespace-free text.
            return !string.IsNullOrWhiteSpace(value) &&
                   value.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string SafeString(JToken token)
        {
            // JSON null becomes an empty string; any other token uses its text form.
            return token == null || token.Type == JTokenType.Null ? string.Empty : token.ToString();
        }

        private static int SafeInt(JToken token)
        {
            int value;
            // Non-numeric or missing ids become 0, which GetPageAsync treats as having no id.
            return token != null && int.TryParse(token.ToString(), out value) ? value : 0;
        }

        private static DateTime? SafeDateTime(JToken token)
        {
            DateTime value;
            // An unparsable or missing value gives null instead of throwing.
            return token != null && DateTime.TryParse(token.ToString(), out value)
                ? value
                : (DateTime?)null;
        }

        private static string NormalizeBaseUrl(string baseUrl)
        {
            // A null base becomes empty, and trailing slashes are removed so that callers can add
            // exactly one.
            return (baseUrl ?? string.Empty).Trim().TrimEnd('/');
        }

        /// <summary>
        /// Joins base and path with a single slash: base ending "/wiki/" and path "/a/b" give
        /// ".../wiki/a/b". The locale is not part of the result.
        /// </summary>
        public static string BuildPageUrl(string baseUrl, string path)
        {
            string normalizedBase = NormalizeBaseUrl(baseUrl);
            string normalizedPath = (path ?? string.Empty).Trim().TrimStart('/');
            return normalizedBase + "/" + normalizedPath;
        }
    }

    /// <summary>
    /// Fields filled by ParsePageList; text fields are empty, not null, when the server omits them.
    /// </summary>
    internal class WikiPageListItem
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Path { get; set; }
        public string Description { get; set; }
        public string Locale { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }

    /// <summary>
    /// Adds page content and creation time, filled only by the single-page queries.
    /// </summary>
    internal class WikiPageDetail : WikiPageListItem
    {
        public string Content { get; set; }
        public DateTime? CreatedAt { get; set; }
    }
}

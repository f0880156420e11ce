/*
 * Keeps all AI parameters, including the LLM profiles and the active profile id, in one in-memory
 * AIParametersData document. That document is persisted as a JSON string in the application
 * settings value AIParameters. LoadOrCreate or LoadForSetup must run first, because the other
 * public members throw until the document exists. Every public member takes the same lock; readers
 * return cloned profiles or a cloned document, and writers change the document and then rewrite
 * the whole settings string. Loading accepts the current object format, migrates a six-field tuple
 * format, or builds a starting profile from an AIClientConfig.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveBex.AI
{
    /// <summary>
    /// Единственный владелец постоянных параметров AI.
    /// Хранение выполнено без новых файлов конфигурации: список профилей и активный профиль
    /// переносятся в существующий строковый параметр Settings.AIParameters.
    /// </summary>
    public sealed class LLMProfileStore
    {
        /// <summary>
        /// Stays null until a Load method runs. ReplaceAll replaces it wholesale, and callers only
        /// ever receive clones.
        /// </summary>
        private AIParametersData _document;
        private readonly object _sync = new object();

        public LLMProfileStore()
        {
        }

        public LLMProfileStore(string unusedFilePath)
        {
        }

        /// <summary>
        /// A fixed label naming the settings property that holds the data, not a filesystem path.
        /// </summary>
        public string FilePath
        {
            get { return "Properties.Settings.Default.AIParameters"; }
        }

        public string ActiveProfileId
        {
            get
            {
                lock (_sync)
                {
                    EnsureLoaded();
                    return _document.ActiveProfileId;
                }
            }
        }

        /// <summary>
        /// Tries the current format first, then the legacy tuple, then a fresh document built from
        /// currentConfig. It then repairs the result: a null list becomes empty, profiles are
        /// normalized, the schema is set to 2 and an empty knowledge base path is filled from the
        /// argument. An empty list gets an initial profile, and an active id that matches no
        /// profile is pointed at the first one.
        /// </summary>
        public void LoadOrCreate(AIClientConfig currentConfig, string knowledgeBasePath = null)
        {
            lock (_sync)
            {
                string json = null;
                // A failure while reading the settings value is treated like an empty value, which
                // leads to a new document and a save.
                try { json = Properties.Settings.Default.AIParameters; } catch { }

                bool migratedLegacyTuple = false;
                _document = DeserializeCurrentFormat(json);

                if (_document == null)
                {
                    _document = DeserializeLegacyTuple(json, currentConfig);
                    migratedLegacyTuple = _document != null;
                }

                if (_document == null)
                    _document = CreateInitialDocument(currentConfig, knowledgeBasePath);

                if (_document.Profiles == null)
                    _document.Profiles = new List<LLMProfile>();

                NormalizeProfiles(_document.Profiles);
                // Starts true after a legacy migration, so the new format replaces the tuple in
                // settings. The checks below can also set it.
                bool changed = migratedLegacyTuple;

                if (_document.SchemaVersion != 2)
                {
                    _document.SchemaVersion = 2;
                    changed = true;
                }

                if (string.IsNullOrWhiteSpace(_document.KnowledgeBasePath) && !string.IsNullOrWhiteSpace(knowledgeBasePath))
                {
                    _document.KnowledgeBasePath = knowledgeBasePath;
                    changed = true;
                }

                if (_document.Profiles.Count == 0)
                {
                    var profile = CreateInitialProfile(currentConfig);
                    _document.Profiles.Add(profile);
                    _document.ActiveProfileId = profile.Id;
                    changed = true;
                }
                else if (FindById(_document.ActiveProfileId) == null)
                {
                    _document.ActiveProfileId = _document.Profiles[0].Id;
                    changed = true;
                }

                // Writes back when something was repaired or when nothing was stored yet, so the
                // first run persists the document it created.
                if (changed || string.IsNullOrWhiteSpace(json))
                    SaveInternal();
            }
        }

        /// <summary>
        /// Подготовка диалога с общим флагом AI.
        /// Если профилей нет, добавляется пустой профиль; изменения не сохраняются.
        /// </summary>
        public void LoadForSetup(bool isAI)
        {
            lock (_sync)
            {
                string json = null;
                try { json = Properties.Settings.Default.AIParameters; } catch { }

                _document = DeserializeCurrentFormat(json);
                if (_document == null)
                    _document = DeserializeLegacyTuple(json, new AIClientConfig());

                if (_document == null)
                {
                    _document = new AIParametersData
                    {
                        SchemaVersion = 2,
                        IsAI = isAI,
                        Profiles = new List<LLMProfile>()
                    };
                }

                // The caller's isAI overrides the stored flag in memory only. It reaches settings
                // when a later ReplaceAll or UpdateGeneralParameters saves.
                _document.SchemaVersion = 2;
                _document.IsAI = isAI;
                if (_document.Profiles == null)
                    _document.Profiles = new List<LLMProfile>();

                NormalizeProfiles(_document.Profiles);
                if (_document.Profiles.Count == 0)
                {
                    // Adds a blank profile rather than one built from a config, so setup starts
                    // with an empty URL and model.
                    var profile = CreateBlankProfile();
                    _document.Profiles.Add(profile);
                    _document.ActiveProfileId = profile.Id;
                }
                else if (FindById(_document.ActiveProfileId) == null)
                {
                    _document.ActiveProfileId = _document.Profiles[0].Id;
                }
            }
        }

        /// <summary>
        /// Each profile goes through Clone, so edits to the returned list are stored only by
        /// handing it back to ReplaceAll.
        /// </summary>
        public List<LLMProfile> GetProfiles()
        {
            lock (_sync)
            {
                EnsureLoaded();
                return _document.Profiles.Select(p => p.Clone()).ToList();
            }
        }

        /// <summary>
        /// Returns null when the active id matches no profile, a case the Load methods normally
        /// repair.
        /// </summary>
        public LLMProfile GetActiveProfile()
        {
            lock (_sync)
            {
                EnsureLoaded();
                var active = FindById(_document.ActiveProfileId);
                return active == null ? null : active.Clone();
            }
        }

        public AIParametersData GetParameters()
        {
            lock (_sync)
            {
                EnsureLoaded();
                return CloneDocument(_document);
            }
        }

        public void ReplaceAll(IEnumerable<LLMProfile> profiles, string activeProfileId)
        {
            ReplaceAll(profiles, activeProfileId, null);
        }

        /// <summary>
        /// Replaces the profile list and the active id in one step. Null items are dropped and the
        /// rest are cloned and normalized. Validation runs before the document is touched, so an
        /// exception leaves the stored state unchanged. IsAI and IsAILog carry over; a null
        /// knowledgeBasePath keeps the current path, and any other value is trimmed.
        /// </summary>
        public void ReplaceAll(IEnumerable<LLMProfile> profiles, string activeProfileId, string knowledgeBasePath)
        {
            lock (_sync)
            {
                EnsureLoaded();
                var source = profiles == null
                    ? new List<LLMProfile>()
                    : profiles.Where(p => p != null).Select(p => p.Clone()).ToList();

                // Normalization runs before the active lookup, so duplicate ids are resolved
                // first. Example: given two profiles with id "a" and activeProfileId "a", the
                // second profile gets a new id and the first becomes active.
                NormalizeProfiles(source);
                if (source.Count == 0)
                    throw new InvalidOperationException("Должен быть настроен хотя бы один профиль LLM.");

                var active = source.FirstOrDefault(p => string.Equals(p.Id, activeProfileId, StringComparison.OrdinalIgnoreCase));
                if (active == null)
                    throw new InvalidOperationException("Не выбрана активная LLM.");
                string normalizedKnowledgeBasePath = knowledgeBasePath == null
                    ? _document.KnowledgeBasePath
                    : knowledgeBasePath.Trim();

                _document = new AIParametersData
                {
                    SchemaVersion = 2,
                    IsAI = _document.IsAI,
                    IsAILog = _document.IsAILog,
                    KnowledgeBasePath = normalizedKnowledgeBasePath,
                    ActiveProfileId = active.Id,
                    Profiles = source
                };

                SaveInternal();
            }
        }

        /// <summary>
        /// Overwrites both flags and the knowledge base path exactly as given, without trimming,
        /// and saves at once. The profile list is left alone.
        /// </summary>
        public void UpdateGeneralParameters(bool isAI, bool isAILog, string knowledgeBasePath)
        {
            lock (_sync)
            {
                EnsureLoaded();
                _document.IsAI = isAI;
                _document.IsAILog = isAILog;
                _document.KnowledgeBasePath = knowledgeBasePath;
                SaveInternal();
            }
        }

        /// <summary>
        /// Case-insensitive lookup. Returns null for a blank id, or when there is no document or no
        /// list.
        /// </summary>
        private LLMProfile FindById(string id)
        {
            if (string.IsNullOrWhiteSpace(id) || _document == null || _document.Profiles == null)
                return null;
            return _document.Profiles.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        private void EnsureLoaded()
        {
            if (_document == null)
                throw new InvalidOperationException("Профили LLM еще не загружены.");
        }

        /// <summary>
        /// Callers hold the lock, so saves cannot interleave. The document is written as compact
        /// JSON and Settings.Save persists it; any exception from saving reaches the caller.
        /// </summary>
        private void SaveInternal()
        {
            string json = JsonConvert.SerializeObject(_document, Formatting.None);
            Properties.Settings.Default.AIParameters = json;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Treats the value as the current format only if it parses as a JSON object carrying at
        /// least one of Profiles, ActiveProfileId or SchemaVersion. Otherwise, or on any parse
        /// error, it returns null so the caller can try the legacy tuple.
        /// </summary>
        private static AIParametersData DeserializeCurrentFormat(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;

            try
            {
                JObject obj = JObject.Parse(json);
                if (obj["Profiles"] == null && obj["ActiveProfileId"] == null && obj["SchemaVersion"] == null)
                    return null;
                return obj.ToObject<AIParametersData>();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the tuple fields in the order the comment below gives and wraps them into one
        /// profile that becomes active. ApiUrl comes from currentConfig when it has one and falls
        /// back to the default path otherwise. Any deserialization error yields null.
        /// </summary>
        private static AIParametersData DeserializeLegacyTuple(string json, AIClientConfig currentConfig)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;

            try
            {
                // Старый формат Settings.AIParameters:
                // isAI, BaseURL, isAILog, ApiKeySettingName, Model, KnowledgeBasePath
                var legacy = JsonConvert.DeserializeObject<(bool isAI, string baseURL, bool isAILog, string apiKeySettingName, string model, string knowledgeBasePath)>(json);

                var profile = new LLMProfile
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Name = "Текущая LLM",
                    BaseUrl = legacy.baseURL,
                    ApiUrl = currentConfig != null && !string.IsNullOrWhiteSpace(currentConfig.ApiUrl) ? currentConfig.ApiUrl : "chat/completions",
                    Model = legacy.model,
                    // Имя настройки ключа из старого формата переносится как имя переменной окружения.
                    ApiKeyEnvironmentVariable = legacy.apiKeySettingName,
                };

                return new AIParametersData
                {
                    SchemaVersion = 2,
                    IsAI = legacy.isAI,
                    IsAILog = legacy.isAILog,
                    KnowledgeBasePath = legacy.knowledgeBasePath,
                    ActiveProfileId = profile.Id,
                    Profiles = new List<LLMProfile> { profile }
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Starting document with one profile derived from config, AI disabled and AI logging
        /// enabled.
        /// </summary>
        private static AIParametersData CreateInitialDocument(AIClientConfig config, string knowledgeBasePath)
        {
            var profile = CreateInitialProfile(config);
            return new AIParametersData
            {
                SchemaVersion = 2,
                IsAI = false,
                IsAILog = true,
                KnowledgeBasePath = knowledgeBasePath,
                ActiveProfileId = profile.Id,
                Profiles = new List<LLMProfile> { profile }
            };
        }

        /// <summary>
        /// Copies the scalar fields and clones each profile, so a caller editing the result cannot
        /// change the store.
        /// </summary>
        private static AIParametersData CloneDocument(AIParametersData source)
        {
            return new AIParametersData
            {
                SchemaVersion = source.SchemaVersion,
                IsAI = source.IsAI,
                IsAILog = source.IsAILog,
                KnowledgeBasePath = source.KnowledgeBasePath,
                ActiveProfileId = source.ActiveProfileId,
                Profiles = source.Profiles == null
                    ? new List<LLMProfile>()
                    : source.Profiles.Select(p => p.Clone()).ToList()
            };
        }

        /// <summary>
        /// Changes the profiles in place. Ids must be unique ignoring case, so a blank or repeated
        /// id gets a new GUID: ids "A" then "a" keep "A" and replace the second. Text fields are
        /// trimmed with null treated as empty, and a blank ApiUrl becomes "chat/completions".
        /// </summary>
        private static void NormalizeProfiles(List<LLMProfile> profiles)
        {
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var profile in profiles)
            {
                if (string.IsNullOrWhiteSpace(profile.Id) || ids.Contains(profile.Id))
                    profile.Id = Guid.NewGuid().ToString("N");
                ids.Add(profile.Id);

                profile.Name = (profile.Name ?? string.Empty).Trim();
                profile.BaseUrl = (profile.BaseUrl ?? string.Empty).Trim();
                profile.ApiUrl = string.IsNullOrWhiteSpace(profile.ApiUrl) ? "chat/completions" : profile.ApiUrl.Trim();
                profile.Model = (profile.Model ?? string.Empty).Trim();
                profile.ApiKeyEnvironmentVariable = (profile.ApiKeyEnvironmentVariable ?? string.Empty).Trim();
            }
        }

        private static LLMProfile CreateBlankProfile()
        {
            return new LLMProfile
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = "Новая LLM",
                BaseUrl = string.Empty,
                ApiUrl = "chat/completions",
                Model = string.Empty,
                ApiKeyEnvironmentVariable = "ELVEBEX_AI_API_KEY",
                MinimizeTokens = false
            };
        }

        /// <summary>
        /// Takes the URL, endpoint and model from config, using defaults for blank values or a null
        /// config. The variable name is suggested again from the URL when it is blank, or when it
        /// is the config's default name but the URL lacks the matching host substring. Example: a
        /// null config gives a null URL and name, so the name becomes ELVEBEX_AI_API_KEY.
        /// </summary>
        private static LLMProfile CreateInitialProfile(AIClientConfig config)
        {
            string baseUrl = config == null ? null : config.BaseUrl;
            string varName = config == null ? null : config.ApiKeyEnvironmentVariable;

            if (string.IsNullOrWhiteSpace(varName) ||
                (string.Equals(varName, "DEEPSEEK_API_KEY", StringComparison.OrdinalIgnoreCase) &&
                 (baseUrl ?? string.Empty).IndexOf("deepseek", StringComparison.OrdinalIgnoreCase) < 0))
            {
                varName = SuggestEnvironmentVariable(baseUrl);
            }

            return new LLMProfile
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = "Текущая LLM",
                BaseUrl = string.IsNullOrWhiteSpace(baseUrl) ? "https://api.deepseek.com" : baseUrl,
                ApiUrl = config != null && !string.IsNullOrWhiteSpace(config.ApiUrl) ? config.ApiUrl : "chat/completions",
                Model = config != null && !string.IsNullOrWhiteSpace(config.DefaultModel) ? config.DefaultModel : "deepseek-chat",
                ApiKeyEnvironmentVariable = varName
            };
        }

        /// <summary>
        /// Checks run in this order and the first match wins. A URL containing both "openai" and
        /// "deepseek" gets OPENAI_API_KEY. An unknown or empty URL gets ELVEBEX_AI_API_KEY.
        /// </summary>
        private static string SuggestEnvironmentVariable(string baseUrl)
        {
            // Lower-cased once, so every substring test below ignores case.
            string value = (baseUrl ?? string.Empty).ToLowerInvariant();
            if (value.Contains("minimax")) return "MINIMAX_API_KEY";
            if (value.Contains("openai")) return "OPENAI_API_KEY";
            if (value.Contains("dashscope") || value.Contains("aliyun")) return "DASHSCOPE_API_KEY";
            if (value.Contains("deepseek")) return "DEEPSEEK_API_KEY";
            return "ELVEBEX_AI_API_KEY";
        }
    }
}

/*
 * Keeps the in-memory state of one AI panel: named themes, each holding an ordered history of
 * requests and a list of reusable topic materials, plus a queue of files waiting to be attached to
 * the next request. Callers first queue files and call AddRequest, which snapshots the files' text
 * and records a Thinking entry. They then drive that entry by its Id through the progress,
 * completion, stop and metadata setters. Nearly every mutator ends by raising WorkspaceChanged so
 * a view can redraw. The pending-file list and selected index live only here, while everything
 * else sits in the conversation store that RestoreConversationStore can rebuild.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace ElveBex.AI
{
    /// <summary>
    /// Состояние единственной AI-панели рабочей книги.
    /// </summary>
    public sealed class AIWorkspace
    {
        /// <summary>
        /// Used both when the workspace starts empty and when EnsureCurrentTheme or
        /// DeleteCurrentTheme must recreate a theme because none is left.
        /// </summary>
        private const string DefaultThemeName = "Основная";
        /// <summary>
        /// Every public read goes through this store; the current theme is whichever entry in
        /// Themes matches LastThemeName case-insensitively.
        /// </summary>
        private readonly AIPanelConversationStore conversationStore;
        /// <summary>
        /// Files queued for the next request; they are not part of the store, so
        /// RestoreConversationStore and theme switches that clear this list drop them.
        /// </summary>
        private readonly List<AIAttachedFileInfo> pendingFiles;
        /// <summary>
        /// Index into the current theme's Entries, with -1 meaning nothing is selected; methods
        /// that switch or rebuild themes reset it.
        /// </summary>
        private int selectedEntryIndex;

        public AIWorkspace()
        {
            // Role and theme name are seeded before EnsureCurrentTheme runs, so the first call
            // finds no match and creates the default theme under that same name.
            conversationStore = new AIPanelConversationStore
            {
                LastRole = AIRoleGroup.Information,
                LastThemeName = DefaultThemeName
            };

            pendingFiles = new List<AIAttachedFileInfo>();

            // After this call the store always holds at least one theme, which later code relies
            // on when it reads EnsureCurrentTheme() without null checks.
            EnsureCurrentTheme();
            selectedEntryIndex = -1;
        }

        public AIPanelConversationStore ConversationStore
        {
            get { return conversationStore; }
        }

        public AIRoleGroup CurrentRole
        {
            get { return conversationStore.LastRole; }
            set
            {
                // Assigning the same role is a no-op, so no change event fires for it.
                if (conversationStore.LastRole == value)
                {
                    return;
                }

                conversationStore.LastRole = value;
                RaiseWorkspaceChanged();
            }
        }

        public string CurrentThemeName
        {
            get { return conversationStore.LastThemeName; }
        }

        public int SelectedEntryIndex
        {
            get { return selectedEntryIndex; }
        }

        /// <summary>
        /// Reading this can create or re-point the current theme through EnsureCurrentTheme, with
        /// no change event raised.
        /// </summary>
        public bool ProhibitImplicitObjectCreation
        {
            get { return EnsureCurrentTheme().ProhibitImplicitObjectCreation; }
        }

        /// <summary>
        /// Raised with EventArgs.Empty after mutations; handlers must re-query the workspace to
        /// learn what changed.
        /// </summary>
        public event EventHandler WorkspaceChanged;

        public List<string> GetThemeNames()
        {
            return conversationStore.Themes.Select(t => t.Name).ToList();
        }

        /// <summary>
        /// The returned list is new, but its items are the live entry objects, so edits to them
        /// change the stored history.
        /// </summary>
        public List<AIPanelHistoryEntry> GetCurrentEntries()
        {
            return EnsureCurrentTheme().Entries.ToList();
        }

        /// <summary>
        /// Unlike GetCurrentEntries, this returns clones, so callers cannot alter stored materials;
        /// entries without an Id are skipped.
        /// </summary>
        public List<AITopicMaterial> GetCurrentTopicMaterials()
        {
            return (EnsureCurrentTheme().Materials ?? new List<AITopicMaterial>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Id))
                .Select(CloneTopicMaterial)
                .ToList();
        }

        /// <summary>
        /// Ids are trimmed and matched case-insensitively; for example " Material_ab " finds a
        /// stored "material_ab". An empty or null request yields an empty list without touching the
        /// theme.
        /// </summary>
        public List<AITopicMaterial> GetTopicMaterialsByIds(IEnumerable<string> materialIds)
        {
            var requested = new HashSet<string>(
                (materialIds ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim()),
                StringComparer.OrdinalIgnoreCase);

            if (requested.Count == 0)
            {
                return new List<AITopicMaterial>();
            }

            return (EnsureCurrentTheme().Materials ?? new List<AITopicMaterial>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Id) && requested.Contains(x.Id))
                .Select(CloneTopicMaterial)
                .ToList();
        }

        /// <summary>
        /// Returns null when the index is -1 or has gone out of range for the current theme.
        /// </summary>
        public AIPanelHistoryEntry GetSelectedEntry()
        {
            var entries = EnsureCurrentTheme().Entries;
            if (selectedEntryIndex < 0 || selectedEntryIndex >= entries.Count)
            {
                return null;
            }

            return entries[selectedEntryIndex];
        }

        public List<string> GetPendingFileNames()
        {
            return pendingFiles.Select(f => f.FileName).ToList();
        }

        /// <summary>
        /// Entries without a path are skipped, so the result can be shorter than the name list from
        /// GetPendingFileNames.
        /// </summary>
        public List<string> GetPendingFilePaths()
        {
            return pendingFiles
                .Where(f => f != null && !string.IsNullOrWhiteSpace(f.FullPath))
                .Select(f => f.FullPath)
                .ToList();
        }

        public void SelectRole(AIRoleGroup role)
        {
            CurrentRole = role;
        }

        /// <summary>
        /// Stores the default flag on the theme; AddRequest copies it into each new entry, so
        /// already-sent entries keep their own value.
        /// </summary>
        public void SetProhibitImplicitObjectCreation(bool value)
        {
            var theme = EnsureCurrentTheme();
            if (theme.ProhibitImplicitObjectCreation == value)
            {
                return;
            }
            theme.ProhibitImplicitObjectCreation = value;
            theme.UpdatedAt = DateTime.Now;
            RaiseWorkspaceChanged();
        }

        /// <summary>
        /// Changes only the entry-level flag, found in any theme, and leaves the theme's UpdatedAt
        /// as it is.
        /// </summary>
        public bool SetRequestImplicitCreationPolicy(string entryId, bool value)
        {
            var entry = FindEntry(entryId);
            if (entry == null)
            {
                return false;
            }
            entry.ProhibitImplicitObjectCreation = value;
            RaiseWorkspaceChanged();
            return true;
        }

        /// <summary>
        /// The name is trimmed and compared case-insensitively, and the store then keeps the
        /// theme's own spelling.
        /// </summary>
        public bool SelectTheme(string themeName)
        {
            if (string.IsNullOrWhiteSpace(themeName))
            {
                return false;
            }

            var targetTheme = conversationStore.Themes.FirstOrDefault(t =>
                string.Equals(t.Name, themeName.Trim(), StringComparison.OrdinalIgnoreCase));
            if (targetTheme == null)
            {
                return false;
            }

            conversationStore.LastThemeName = targetTheme.Name;
            // Switching to a theme selects its latest entry; for a theme with 3 entries the index
            // becomes 2. Pending files are kept.
            selectedEntryIndex = targetTheme.Entries.Count == 0 ? -1 : targetTheme.Entries.Count - 1;
            RaiseWorkspaceChanged();
            return true;
        }

        /// <summary>
        /// Always adds a new theme and makes it current, dropping the pending files and clearing
        /// the selection; returns the name actually used.
        /// </summary>
        public string CreateTheme(string requestedName)
        {
            // A blank request becomes the generic new-theme name, and clashes get a numeric
            // suffix.
            var name = MakeUniqueThemeName(requestedName);
            var now = DateTime.Now;

            conversationStore.Themes.Add(new AIPanelTheme
            {
                Name = name,
                CreatedAt = now,
                UpdatedAt = now
            });

            conversationStore.LastThemeName = name;
            selectedEntryIndex = -1;
            // Pending files belong to the theme being left, so they do not carry over into the new
            // one.
            pendingFiles.Clear();

            RaiseWorkspaceChanged();
            return name;
        }

        /// <summary>
        /// Fails on a blank name or when another theme already uses it in any letter case; renaming
        /// to a different casing of its own name is allowed.
        /// </summary>
        public bool RenameCurrentTheme(string newName)
        {
            if (string.IsNullOrWhiteSpace(newName))
            {
                return false;
            }

            var currentTheme = EnsureCurrentTheme();
            var normalizedName = newName.Trim();

            // The current theme is excluded by reference so that only other themes count as
            // clashes.
            var duplicate = conversationStore.Themes.Any(t =>
                !ReferenceEquals(t, currentTheme) &&
                string.Equals(t.Name, normalizedName, StringComparison.OrdinalIgnoreCase));

            if (duplicate)
            {
                return false;
            }

            currentTheme.Name = normalizedName;
            currentTheme.UpdatedAt = DateTime.Now;
            conversationStore.LastThemeName = normalizedName;

            // Entries carry their theme name as a copy, so each one is rewritten to keep it in
            // step.
            foreach (var entry in currentTheme.Entries)
            {
                entry.ThemeName = normalizedName;
            }

            RaiseWorkspaceChanged();
            return true;
        }

        /// <summary>
        /// Removes the current theme and falls back to the first remaining one, or recreates the
        /// default theme when none is left.
        /// </summary>
        public void DeleteCurrentTheme()
        {
            var currentTheme = EnsureCurrentTheme();
            conversationStore.Themes.Remove(currentTheme);

            // In this branch CreateTheme raises its own event, so listeners are notified twice for
            // one delete.
            if (conversationStore.Themes.Count == 0)
            {
                CreateTheme(DefaultThemeName);
            }
            else
            {
                // With an empty first theme, Count - 1 gives -1, which is the no-selection value.
                conversationStore.LastThemeName = conversationStore.Themes[0].Name;
                selectedEntryIndex = conversationStore.Themes[0].Entries.Count - 1;
                pendingFiles.Clear();
            }

            RaiseWorkspaceChanged();
        }

        /// <summary>
        /// Clears history and materials but keeps the theme, its name and its implicit-creation
        /// flag.
        /// </summary>
        public void ClearCurrentThemeContext()
        {
            var currentTheme = EnsureCurrentTheme();
            currentTheme.Entries.Clear();
            currentTheme.Materials.Clear();
            currentTheme.UpdatedAt = DateTime.Now;
            selectedEntryIndex = -1;
            pendingFiles.Clear();
            RaiseWorkspaceChanged();
        }

        /// <summary>
        /// Out-of-range indexes return false and leave both the selection and the listeners
        /// untouched.
        /// </summary>
        public bool SelectEntry(int index)
        {
            var entries = EnsureCurrentTheme().Entries;
            if (index < 0 || index >= entries.Count)
            {
                return false;
            }

            selectedEntryIndex = index;
            RaiseWorkspaceChanged();
            return true;
        }

        /// <summary>
        /// From index 0 this asks for -1 and fails, so the first entry stays selected.
        /// </summary>
        public bool SelectPreviousEntry()
        {
            return SelectEntry(selectedEntryIndex - 1);
        }

        /// <summary>
        /// From -1 (no selection) this moves to index 0, the oldest entry.
        /// </summary>
        public bool SelectNextEntry()
        {
            return SelectEntry(selectedEntryIndex + 1);
        }

        /// <summary>
        /// A blank prompt returns null and changes nothing, pending files included.
        /// </summary>
        public AIPanelHistoryEntry AddRequest(string prompt)
        {
            if (string.IsNullOrWhiteSpace(prompt))
            {
                return null;
            }

            var theme = EnsureCurrentTheme();
            // Each queued file is read now; failed reads still produce a snapshot that holds
            // LoadError, so every queued file appears in AttachedMaterials.
            var attachments = pendingFiles
                .Select(CreatePendingFileSnapshot)
                .Where(x => x != null)
                .ToList();

            // New entries start in the Thinking state with a fresh 32-digit hex Id, which the
            // later setters use to find them.
            var entry = new AIPanelHistoryEntry
            {
                Id = Guid.NewGuid().ToString("N"),
                CreatedAt = DateTime.Now,
                Role = CurrentRole,
                ThemeName = theme.Name,
                Prompt = prompt.Trim(),
                State = AIRequestState.Thinking,
                ProhibitImplicitObjectCreation = theme.ProhibitImplicitObjectCreation,
                AttachedFileNames = GetPendingFileNames(),
                AttachedMaterials = attachments
            };

            theme.Entries.Add(entry);

            // Only files whose text loaded and is non-blank become topic materials, and their Ids
            // are recorded on the entry so it is known which request produced them.
            foreach (var material in attachments.Where(x => x.IsTextLoaded && !string.IsNullOrWhiteSpace(x.Content)))
            {
                var topicMaterial = AddTopicMaterial(theme, entry.Id, "user_attachment", "Материал пользователя: " + (material.FileName ?? "файл"),
                    material.FileName, material.Content, material.IsTruncated);
                if (topicMaterial != null)
                {
                    entry.ProducedTopicMaterialIds.Add(topicMaterial.Id);
                }
            }

            theme.UpdatedAt = entry.CreatedAt;
            // The new request becomes the selected entry, and the queue is emptied because its
            // files are now owned by the entry.
            selectedEntryIndex = theme.Entries.Count - 1;
            pendingFiles.Clear();

            RaiseWorkspaceChanged();
            return entry;
        }


        /// <summary>
        /// Overwrites Response with the partial text and clears ErrorText while leaving State as it
        /// was, so the entry still reads as in progress.
        /// </summary>
        public bool UpdateRequestProgress(string entryId, string progressText)
        {
            var entry = FindEntry(entryId);
            if (entry == null)
            {
                return false;
            }

            // A null progress text is stored as an empty string, never as null.
            entry.Response = progressText ?? string.Empty;
            entry.ErrorText = string.Empty;

            var theme = conversationStore.Themes.FirstOrDefault(t => t.Entries.Contains(entry));
            if (theme != null)
            {
                theme.UpdatedAt = DateTime.Now;
            }

            RaiseWorkspaceChanged();
            return true;
        }

        /// <summary>
        /// The string is stored as given, null included; nothing here parses it.
        /// </summary>
        public bool SetRequestUserDataWorkflowState(string entryId, string serializedState)
        {
            var entry = FindEntry(entryId);
            if (entry == null)
            {
                return false;
            }

            entry.UserDataWorkflowStateJson = serializedState;

            var theme = conversationStore.Themes.FirstOrDefault(t => t.Entries.Contains(entry));
            if (theme != null)
            {
                theme.UpdatedAt = DateTime.Now;
            }

            RaiseWorkspaceChanged();
            return true;
        }

        /// <summary>
        /// Looks the entry up across all themes, so a request can finish after the user has
        /// switched themes.
        /// </summary>
        public bool CompleteRequest(string entryId, string response, string errorText)
        {
            var entry = conversationStore.Themes
                .SelectMany(t => t.Entries)
                .FirstOrDefault(e => string.Equals(e.Id, entryId, StringComparison.Ordinal));

            if (entry == null)
            {
                return false;
            }

            entry.Response = response ?? string.Empty;
            entry.ErrorText = errorText ?? string.Empty;
            // Any non-blank error text marks the entry Error; otherwise it is Completed, even when
            // the response is empty.
            entry.State = string.IsNullOrWhiteSpace(errorText) ? AIRequestState.Completed : AIRequestState.Error;
            entry.CompletedAt = DateTime.Now;

            var theme = conversationStore.Themes.FirstOrDefault(t => t.Entries.Contains(entry));
            if (theme != null)
            {
                theme.UpdatedAt = DateTime.Now;
            }

            RaiseWorkspaceChanged();
            return true;
        }

        /// <summary>
        /// Marks the entry Stopped and stamps CompletedAt, whatever state it was in before.
        /// </summary>
        public bool StopRequest(string entryId, string response)
        {
            var entry = FindEntry(entryId);
            if (entry == null)
            {
                return false;
            }

            // Only null falls back to the default message; an empty string is stored as empty.
            entry.Response = response ?? "Выполнение запроса остановлено пользователем.";
            entry.ErrorText = string.Empty;
            entry.State = AIRequestState.Stopped;
            entry.CompletedAt = DateTime.Now;

            var theme = conversationStore.Themes.FirstOrDefault(t => t.Entries.Contains(entry));
            if (theme != null)
            {
                theme.UpdatedAt = DateTime.Now;
            }

            RaiseWorkspaceChanged();
            return true;
        }

        /// <summary>
        /// Keeps only Ids that exist among the materials, trimmed and de-duplicated
        /// case-insensitively while the first spelling is kept.
        /// </summary>
        public bool SetRequestContextMaterialRefs(string entryId, IEnumerable<string> materialIds)
        {
            var entry = FindEntry(entryId);
            if (entry == null)
            {
                return false;
            }

            // Known Ids come from the current theme, not from the theme that holds the entry.
            var theme = EnsureCurrentTheme();
            var knownIds = new HashSet<string>(
                (theme.Materials ?? new List<AITopicMaterial>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Id))
                .Select(x => x.Id), StringComparer.OrdinalIgnoreCase);

            // With known Id "m1", the input [" m1", "M1", "x"] gives ["m1"]: trimming, then the
            // known-Id filter, then case-insensitive de-duplication.
            entry.ContextMaterialRefs = (materialIds ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Where(knownIds.Contains)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            RaiseWorkspaceChanged();
            return true;
        }

        /// <summary>
        /// Stores the entry's prompt as a topic material once; later calls return the same material
        /// Id instead of adding another.
        /// </summary>
        public string SaveCurrentUserMaterial(string entryId)
        {
            if (string.IsNullOrWhiteSpace(entryId))
            {
                return null;
            }

            var entry = FindEntry(entryId);
            if (entry == null || string.IsNullOrWhiteSpace(entry.Prompt))
            {
                return null;
            }

            var theme = conversationStore.Themes.FirstOrDefault(t => t.Entries.Contains(entry));
            if (theme == null)
            {
                return null;
            }

            // Matches on the source entry Id exactly and on the source kind case-insensitively.
            var existing = (theme.Materials ?? new List<AITopicMaterial>()).FirstOrDefault(x =>
                x != null &&
                string.Equals(x.SourceEntryId, entry.Id, StringComparison.Ordinal) &&
                string.Equals(x.SourceKind, "user_material", StringComparison.OrdinalIgnoreCase));
            // On reuse the Id is re-added to the entry if missing, and no change event is raised.
            if (existing != null)
            {
                if (!entry.ProducedTopicMaterialIds.Contains(existing.Id, StringComparer.OrdinalIgnoreCase))
                {
                    entry.ProducedTopicMaterialIds.Add(existing.Id);
                }
                return existing.Id;
            }

            var material = AddTopicMaterial(theme, entry.Id, "user_material", "Постановка пользователя: " + BuildMaterialTitle(entry.Prompt),
                null, entry.Prompt.Trim(), false);
            if (material == null)
            {
                return null;
            }

            entry.ProducedTopicMaterialIds.Add(material.Id);
            theme.UpdatedAt = DateTime.Now;
            RaiseWorkspaceChanged();
            return material.Id;
        }

        /// <summary>
        /// Unlike SaveCurrentUserMaterial this does not look for an earlier material, so each call
        /// adds a new one.
        /// </summary>
        public string SaveInternetResearchMaterial(string entryId, string response, IEnumerable<string> sourceReferences)
        {
            if (string.IsNullOrWhiteSpace(entryId) || string.IsNullOrWhiteSpace(response))
            {
                return null;
            }

            var entry = FindEntry(entryId);
            if (entry == null)
            {
                return null;
            }

            var theme = conversationStore.Themes.FirstOrDefault(t => t.Entries.Contains(entry));
            if (theme == null)
            {
                return null;
            }

            // The source references are trimmed and de-duplicated inside AddTopicMaterial.
            var material = AddTopicMaterial(theme, entry.Id, "internet_research",
                "Интернет-исследование: " + BuildMaterialTitle(entry.Prompt), null, response.Trim(), false, sourceReferences);
            if (material == null)
            {
                return null;
            }

            if (!entry.ProducedTopicMaterialIds.Contains(material.Id, StringComparer.OrdinalIgnoreCase))
            {
                entry.ProducedTopicMaterialIds.Add(material.Id);
            }

            theme.UpdatedAt = DateTime.Now;
            RaiseWorkspaceChanged();
            return material.Id;
        }

        /// <summary>
        /// Stores copies of the references, so later changes to the caller's objects do not reach
        /// the entry; null clears the list.
        /// </summary>
        public bool SetRequestKnowledgeReferences(string entryId, IEnumerable<AIKnowledgeBaseReference> references)
        {
            var entry = FindEntry(entryId);
            if (entry == null)
            {
                return false;
            }

            entry.KnowledgeReferences = references == null
                ? new List<AIKnowledgeBaseReference>()
                : references.Select(x => new AIKnowledgeBaseReference
                {
                    ChunkId = x.ChunkId,
                    DocumentId = x.DocumentId,
                    DocumentTitle = x.DocumentTitle,
                    Heading = x.Heading,
                    SourceStatus = x.SourceStatus,
                    OperationCode = x.OperationCode
                }).ToList();

            RaiseWorkspaceChanged();
            return true;
        }

        /// <summary>
        /// Copies each tool call into a new object; a null argument leaves an empty list rather
        /// than null.
        /// </summary>
        public bool SetRequestToolCalls(string entryId, IEnumerable<AIExecutedToolCall> toolCalls)
        {
            var entry = FindEntry(entryId);
            if (entry == null)
            {
                return false;
            }

            entry.ToolCalls = toolCalls == null
                ? new List<AIExecutedToolCall>()
                : toolCalls.Select(x => new AIExecutedToolCall
                {
                    Id = x.Id,
                    Name = x.Name,
                    ArgumentsJson = x.ArgumentsJson,
                    ResultJson = x.ResultJson
                }).ToList();

            RaiseWorkspaceChanged();
            return true;
        }

        /// <summary>
        /// Replaces all themes with deep copies of the source and empties the queue; no change
        /// event is raised, so callers must refresh the view themselves.
        /// </summary>
        public void RestoreConversationStore(AIPanelConversationStore source)
        {
            conversationStore.Themes.Clear();
            pendingFiles.Clear();

            if (source != null)
            {
                conversationStore.LastRole = source.LastRole;
                conversationStore.LastThemeName = source.LastThemeName;

                // Themes that are null or have a blank name are dropped; the rest keep their
                // order, with names trimmed.
                foreach (var theme in source.Themes ?? Enumerable.Empty<AIPanelTheme>())
                {
                    if (theme == null || string.IsNullOrWhiteSpace(theme.Name))
                    {
                        continue;
                    }

                    // Materials without an Id are dropped and the rest are cloned, so later edits
                    // to the source do not leak in.
                    var restoredTheme = new AIPanelTheme
                    {
                        Name = theme.Name.Trim(),
                        CreatedAt = theme.CreatedAt,
                        UpdatedAt = theme.UpdatedAt,
                        ProhibitImplicitObjectCreation = theme.ProhibitImplicitObjectCreation,
                        Materials = (theme.Materials ?? new List<AITopicMaterial>()).Where(x => x != null && !string.IsNullOrWhiteSpace(x.Id)).Select(CloneTopicMaterial).ToList()
                    };

                    foreach (var entry in theme.Entries ?? Enumerable.Empty<AIPanelHistoryEntry>())
                    {
                        if (entry != null)
                        {
                            // Each entry is rewritten with the trimmed theme name, keeping entry
                            // and theme names in step.
                            restoredTheme.Entries.Add(CloneEntry(entry, restoredTheme.Name));
                        }
                    }

                    conversationStore.Themes.Add(restoredTheme);
                }
            }

            // If the saved LastThemeName matches nothing, this re-points it to the first theme, or
            // creates the default theme when no themes survived.
            EnsureCurrentTheme();
            var entries = EnsureCurrentTheme().Entries;
            selectedEntryIndex = entries.Count == 0 ? -1 : entries.Count - 1;
        }

        /// <summary>
        /// Replaces the queue; as with AddPendingFiles, no change event is raised.
        /// </summary>
        public void SetPendingFiles(IEnumerable<string> filePaths)
        {
            pendingFiles.Clear();
            AddPendingFiles(filePaths);
        }

        /// <summary>
        /// Queues paths without reading them; the text is read only when AddRequest takes its
        /// snapshots.
        /// </summary>
        public void AddPendingFiles(IEnumerable<string> filePaths)
        {
            if (filePaths == null)
            {
                return;
            }

            // Distinct here is case-sensitive, so a path repeated in another casing is caught by
            // the case-insensitive check that follows.
            foreach (var filePath in filePaths.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct())
            {
                // Also skips paths already queued, so calling this twice with the same file keeps
                // a single entry.
                if (pendingFiles.Any(f => string.Equals(f.FullPath, filePath, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                pendingFiles.Add(new AIAttachedFileInfo
                {
                    FullPath = filePath,
                    FileName = Path.GetFileName(filePath),
                    IsTextLoaded = false
                });
            }
        }

        
/// <summary>
/// Renders every sheet of an .xlsx package as plain text: a "SHEET name:" header, an optional
/// MERGED_RANGES line, then one tab-separated "ROW n:" line per row element.
/// </summary>
private static string ReadXlsxAsText(string filePath)
{
	StringBuilder sb = new StringBuilder();
	// The package is read as a zip archive; a file that is not one makes the constructor throw,
	// and CreatePendingFileSnapshot turns that into LoadError.
	using (FileStream fs = File.OpenRead(filePath))
	using (System.IO.Compression.ZipArchive archive = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Read, false))
	{
		XNamespace main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
		XNamespace rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
		XNamespace pack = "http://schemas.openxmlformats.org/package/2006/relationships";

		// Shared strings are kept in file order, because cells of type "s" hold an index into this
		// list; each item joins all its text runs, so rich-text runs merge.
		List<string> sharedStrings = new List<string>();
		var sharedEntry = archive.GetEntry("xl/sharedStrings.xml");
		if (sharedEntry != null)
		{
			using (Stream st = sharedEntry.Open())
			{
				var doc = XDocument.Load(st);
				foreach (var si in doc.Descendants(main + "si"))
					sharedStrings.Add(string.Concat(si.Descendants(main + "t").Select(t => (string)t)));
			}
		}

		var wbEntry = archive.GetEntry("xl/workbook.xml");
		var wbRelsEntry = archive.GetEntry("xl/_rels/workbook.xml.rels");
		// Without the workbook part or its relationships no sheet can be located, so the file is
		// rejected.
		if (wbEntry == null || wbRelsEntry == null) throw new InvalidDataException("В файле .xlsx отсутствует описание книги.");

		XDocument workbook;
		using (Stream st = wbEntry.Open()) workbook = XDocument.Load(st);
		XDocument rels;
		using (Stream st = wbRelsEntry.Open()) rels = XDocument.Load(st);

		// Maps relationship Ids to their targets, which is how a sheet's r:id leads to its
		// worksheet part.
		Dictionary<string, string> relMap = rels.Descendants(pack + "Relationship")
			.Where(x => x.Attribute("Id") != null && x.Attribute("Target") != null)
			.ToDictionary(x => (string)x.Attribute("Id"), x => (string)x.Attribute("Target"));

		foreach (var sheet in workbook.Descendants(main + "sheet"))
		{
			string name = (string)sheet.Attribute("name") ?? "Лист";
			string rid = (string)sheet.Attribute(rel + "id");
			// Sheets whose relationship is missing, or whose part is absent from the archive, are
			// skipped with no header.
			if (string.IsNullOrWhiteSpace(rid) || !relMap.TryGetValue(rid, out string target)) continue;
			string sheetPath = target.Replace('\\', '/');
			// Targets are usually relative to xl/, so "worksheets/sheet1.xml" becomes
			// "xl/worksheets/sheet1.xml", while "/xl/worksheets/sheet1.xml" only loses its leading
			// slash.
			if (sheetPath.StartsWith("/", StringComparison.Ordinal)) sheetPath = sheetPath.TrimStart('/'); else if (!sheetPath.StartsWith("xl/", StringComparison.OrdinalIgnoreCase)) sheetPath = "xl/" + sheetPath.TrimStart('/');
			var sheetEntry = archive.GetEntry(sheetPath);
			if (sheetEntry == null) continue;
			sb.AppendLine("SHEET " + name + ":");
			using (Stream st = sheetEntry.Open())
			{
				var sheetDoc = XDocument.Load(st);
				// Merge refs are listed once per sheet so the reader can see that a value spans
				// several cells.
				var merges = sheetDoc.Descendants(main + "mergeCell").Select(x => (string)x.Attribute("ref")).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
				if (merges.Count > 0) sb.AppendLine("MERGED_RANGES: " + string.Join(", ", merges));
				foreach (var row in sheetDoc.Descendants(main + "row"))
				{
					var cells = new List<string>();
					// Tracks the next column position so cells with no reference, or with one
					// pointing back, are placed just after the previous cell.
					int expected = 0;
					foreach (var cell in row.Elements(main + "c"))
					{
						string r = (string)cell.Attribute("r");
						int idx = GetXlsxColumnIndex(r);
						// Gaps are filled with empty strings to keep columns aligned; cells A1 =
						// "a" and C1 = "c" give "a", "", "c", joined as "a\t\tc".
						if (idx < expected) idx = expected;
						while (cells.Count < idx) cells.Add(string.Empty);
						string value = GetXlsxCellText(cell, main, sharedStrings);
						cells.Add(value ?? string.Empty);
						expected = idx + 1;
					}
					string rowRef = (string)row.Attribute("r");
					// A row without an r attribute is labelled "?".
					sb.AppendLine("ROW " + (string.IsNullOrWhiteSpace(rowRef) ? "?" : rowRef) + ":\t" + string.Join("\t", cells));
				}
			}
			sb.AppendLine();
		}
	}
	return sb.ToString();
}

/// <summary>
/// Turns the letter prefix of a reference into a zero-based column index; "B3" gives 2 - 1 = 1, and
/// "AA1" gives 1 * 26 + 1 = 27, so 26.
/// </summary>
private static int GetXlsxColumnIndex(string cellReference)
{
	if (string.IsNullOrWhiteSpace(cellReference)) return 0;
	int col = 0;
	foreach (char ch in cellReference)
	{
		if (!char.IsLetter(ch)) break;
		// Letters count as base-26 digits where A is 1, and the loop stops at the first digit.
		col = col * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
	}
	return Math.Max(0, col - 1);
}

/// <summary>
/// Gives a cell's display text by its type attribute and appends the formula, when there is one,
/// after the value.
/// </summary>
private static string GetXlsxCellText(XElement cell, XNamespace main, List<string> sharedStrings)
{
	string type = (string)cell.Attribute("t");
	string text;
	if (string.Equals(type, "inlineStr", StringComparison.OrdinalIgnoreCase)) text = string.Concat(cell.Descendants(main + "t").Select(t => (string)t));
	else
	{
		string v = (string)cell.Element(main + "v") ?? string.Empty;
		// A shared-string index that does not parse or falls outside the list is shown as the raw
		// value text.
		if (string.Equals(type, "s", StringComparison.OrdinalIgnoreCase)) text = int.TryParse(v, out int idx) && idx >= 0 && idx < sharedStrings.Count ? sharedStrings[idx] : v;
		else if (string.Equals(type, "b", StringComparison.OrdinalIgnoreCase)) text = v == "1" ? "TRUE" : "FALSE";
		else text = v;
	}
	string formula = (string)cell.Element(main + "f");
	if (!string.IsNullOrWhiteSpace(formula))
	{
		string f = "=" + formula;
		// A cached value of 3 with formula SUM(A1:A2) gives "3 [FORMULA =SUM(A1:A2)]"; with no
		// cached value only the bracketed formula is shown.
		return string.IsNullOrWhiteSpace(text) ? "[FORMULA " + f + "]" : text + " [FORMULA " + f + "]";
	}
	return text;
}

/// <summary>
/// Reads a queued file's full text into a snapshot; failures are recorded in LoadError rather than
/// thrown, so one bad file does not block the request.
/// </summary>
private static AIUserMaterialSnapshot CreatePendingFileSnapshot(AIAttachedFileInfo file)
        {
            var snapshot = new AIUserMaterialSnapshot
            {
                FileName = file?.FileName
            };

            if (file == null || string.IsNullOrWhiteSpace(file.FullPath))
            {
                snapshot.LoadError = "Не задан путь к файлу.";
                return snapshot;
            }

            try
            {
                var extension = Path.GetExtension(file.FullPath) ?? string.Empty;
                // Extensions are compared case-insensitively; any other extension, apart from
                // .xlsx, is refused with a message instead of being read.
                var supported = new[] { ".txt", ".csv", ".tsv", ".md", ".json", ".yaml", ".yml", ".xml", ".log", ".sql", ".cs", ".vb", ".config" };
                string fullText;
                if (supported.Contains(extension, StringComparer.OrdinalIgnoreCase))
                {
                    using (var reader = new StreamReader(file.FullPath, Encoding.UTF8, true))
                    {
                        fullText = reader.ReadToEnd();
                    }
                }
                else if (string.Equals(extension, ".xlsx", StringComparison.OrdinalIgnoreCase))
{
	fullText = ReadXlsxAsText(file.FullPath);
}
else
                {
                    snapshot.LoadError = "Формат файла не поддерживает текстовый снимок постановки. Поддерживаются текстовые файлы и .xlsx.";
                    return snapshot;
                }

                snapshot.OriginalCharacterCount = fullText == null ? 0 : fullText.Length;
                snapshot.Content = fullText ?? string.Empty;
                snapshot.IsTruncated = false;
                snapshot.IsTextLoaded = true;
                // Also caches the text on the queued file object, so the caller's
                // AIAttachedFileInfo changes as a side effect.
                file.TextContent = snapshot.Content;
                file.IsTextLoaded = true;
            }
            catch (Exception ex)
            {
                // Any read or parse exception leaves IsTextLoaded false, which keeps the file out
                // of topic materials in AddRequest.
                snapshot.LoadError = ex.Message;
            }

            return snapshot;
        }


        /// <summary>
        /// Builds a one-line title from a prompt: line breaks become spaces, and the result is
        /// capped at 120 characters.
        /// </summary>
        private static string BuildMaterialTitle(string prompt)
        {
            var value = (prompt ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            // A 200-character prompt keeps its first 120 characters plus "…", which is 121
            // characters in all.
            if (value.Length > 120)
            {
                value = value.Substring(0, 120) + "…";
            }

            return string.IsNullOrWhiteSpace(value) ? "материал" : value;
        }

        /// <summary>
        /// Adds a new material to the theme and returns it, or returns null for blank content,
        /// which callers treat as nothing saved.
        /// </summary>
        private static AITopicMaterial AddTopicMaterial(AIPanelTheme theme, string sourceEntryId, string sourceKind, string title,
            string sourceName, string content, bool isTruncated, IEnumerable<string> sourceReferences = null)
        {
            if (theme == null || string.IsNullOrWhiteSpace(content))
            {
                return null;
            }

            // Older or restored themes may hold a null list, so it is created on first use.
            if (theme.Materials == null)
            {
                theme.Materials = new List<AITopicMaterial>();
            }

            var material = new AITopicMaterial
            {
                Id = "material_" + Guid.NewGuid().ToString("N"),
                CreatedAt = DateTime.Now,
                SourceEntryId = sourceEntryId,
                SourceKind = sourceKind,
                Title = title,
                SourceName = sourceName,
                Content = content,
                IsTruncated = isTruncated,
                SourceReferences = (sourceReferences ?? Enumerable.Empty<string>())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList()
            };

            theme.Materials.Add(material);
            return material;
        }

        /// <summary>
        /// Copies a material field by field with its own reference list, so callers of the getters
        /// cannot change stored data.
        /// </summary>
        private static AITopicMaterial CloneTopicMaterial(AITopicMaterial source)
        {
            if (source == null)
            {
                return null;
            }

            return new AITopicMaterial
            {
                Id = source.Id,
                CreatedAt = source.CreatedAt,
                SourceEntryId = source.SourceEntryId,
                SourceKind = source.SourceKind,
                Title = source.Title,
                SourceName = source.SourceName,
                Content = source.Content,
                IsTruncated = source.IsTruncated,
                SourceReferences = (source.SourceReferences ?? new List<string>()).ToList()
            };
        }

        /// <summary>
        /// Resolves the current theme and repairs the store on the way: it falls back to the first
        /// theme, or creates the default one, and updates LastThemeName without raising an event.
        /// </summary>
        private AIPanelTheme EnsureCurrentTheme()
        {
            var theme = conversationStore.Themes.FirstOrDefault(t =>
                string.Equals(t.Name, conversationStore.LastThemeName, StringComparison.OrdinalIgnoreCase));

            if (theme != null)
            {
                return theme;
            }

            // A name that no longer matches, as after a restore, moves the current theme to the
            // first one in the list.
            if (conversationStore.Themes.Count > 0)
            {
                theme = conversationStore.Themes[0];
                conversationStore.LastThemeName = theme.Name;
                return theme;
            }

            // Only reached when the store has no themes at all.
            theme = new AIPanelTheme
            {
                Name = DefaultThemeName,
                CreatedAt = DateTime.Now,
                UpdatedAt = DateTime.Now
            };

            conversationStore.Themes.Add(theme);
            conversationStore.LastThemeName = theme.Name;
            return theme;
        }

        /// <summary>
        /// Searches every theme, not just the current one, comparing Ids exactly; a blank Id
        /// returns null.
        /// </summary>
        private AIPanelHistoryEntry FindEntry(string entryId)
        {
            if (string.IsNullOrWhiteSpace(entryId))
            {
                return null;
            }

            return conversationStore.Themes
                .SelectMany(t => t.Entries)
                .FirstOrDefault(e => string.Equals(e.Id, entryId, StringComparison.Ordinal));
        }

        /// <summary>
        /// If "Отчёт" exists the result is "Отчёт 2", and if that exists too it becomes "Отчёт 3";
        /// comparison ignores case.
        /// </summary>
        private string MakeUniqueThemeName(string requestedName)
        {
            var baseName = string.IsNullOrWhiteSpace(requestedName)
                ? "Новая тема"
                : requestedName.Trim();

            var result = baseName;
            var index = 2;

            // The suffix counter starts at 2, so the bare name counts as the first.
            while (conversationStore.Themes.Any(t => string.Equals(t.Name, result, StringComparison.OrdinalIgnoreCase)))
            {
                result = baseName + " " + index.ToString();
                index++;
            }

            return result;
        }

        /// <summary>
        /// Deep-copies an entry for restore, giving its lists and nested objects their own copies,
        /// dropping null list items and setting ThemeName from the restored theme.
        /// </summary>
        private static AIPanelHistoryEntry CloneEntry(AIPanelHistoryEntry source, string themeName)
        {
            return new AIPanelHistoryEntry
            {
                Id = source.Id,
                CreatedAt = source.CreatedAt,
                Role = source.Role,
                ThemeName = themeName,
                Prompt = source.Prompt,
                Response = source.Response,
                ErrorText = source.ErrorText,
                State = source.State,
                CompletedAt = source.CompletedAt,
                PendingClarification = source.PendingClarification,
                PendingClarificationContext = source.PendingClarificationContext,
                UserDataWorkflowStateJson = source.UserDataWorkflowStateJson,
                ProhibitImplicitObjectCreation = source.ProhibitImplicitObjectCreation,
                AttachedFileNames = (source.AttachedFileNames ?? new List<string>()).ToList(),
                AttachedMaterials = (source.AttachedMaterials ?? new List<AIUserMaterialSnapshot>())
                    .Where(x => x != null)
                    .Select(x => new AIUserMaterialSnapshot
                    {
                        FileName = x.FileName,
                        Content = x.Content,
                        IsTextLoaded = x.IsTextLoaded,
                        IsTruncated = x.IsTruncated,
                        OriginalCharacterCount = x.OriginalCharacterCount,
                        LoadError = x.LoadError
                    })
                    .ToList(),
                ContextMaterialRefs = (source.ContextMaterialRefs ?? new List<string>()).ToList(),
                ProducedTopicMaterialIds = (source.ProducedTopicMaterialIds ?? new List<string>()).ToList(),
                KnowledgeReferences = (source.KnowledgeReferences ?? new List<AIKnowledgeBaseReference>())
                    .Where(x => x != null)
                    .Select(x => new AIKnowledgeBaseReference
                    {
                        ChunkId = x.ChunkId,
                        DocumentId = x.DocumentId,
                        DocumentTitle = x.DocumentTitle,
                        Heading = x.Heading,
                        SourceStatus = x.SourceStatus,
                        OperationCode = x.OperationCode
                    })
                    .ToList(),
                ToolCalls = (source.ToolCalls ?? new List<AIExecutedToolCall>())
                    .Where(x => x != null)
                    .Select(x => new AIExecutedToolCall
                    {
                        Id = x.Id,
                        Name = x.Name,
                        ArgumentsJson = x.ArgumentsJson,
                        ResultJson = x.ResultJson
                    })
                    .ToList()
            };
        }

        /// <summary>
        /// Every public mutator funnels its notification through here.
        /// </summary>
        private void RaiseWorkspaceChanged()
        {
            // The handler is read into a local once, so an unsubscribe between the null check and
            // the call cannot leave a null delegate to invoke.
            var handler = WorkspaceChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}

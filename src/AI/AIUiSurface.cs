/*
 * Defines plain data types describing what the user currently sees in the model window, plus a
 * helper that flattens an exception chain into one message. AIModelContext aggregates the role,
 * active module and tab, the selected target, the dictionary structure and the creation parent.
 * The stub provider returns a context with an unknown repository state and a message asking for an
 * explicit target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElveBex.GeneralObjects;

namespace ElveBex.AI
{
    internal static class AIExceptionFormatter
    {
        /// <summary>
        /// Walks the InnerException chain outermost first, keeping each non-blank message once by
        /// exact match. An outer "Load failed" wrapping "File missing" gives "Load failed --&gt;
        /// File missing". If every message is blank the full ToString output is used, and a null
        /// exception gives a fixed text.
        /// </summary>
        public static string GetDetailedMessage(Exception exception)
        {
            if (exception == null) return "Неизвестная ошибка.";
            var messages = new List<string>();
            for (var current = exception; current != null; current = current.InnerException)
            {
                if (!string.IsNullOrWhiteSpace(current.Message)
                    && !messages.Contains(current.Message, StringComparer.Ordinal))
                {
                    messages.Add(current.Message);
                }
            }
            return messages.Count == 0 ? exception.ToString() : string.Join(" --> ", messages.ToArray());
        }
    }

    /// <summary>
    /// Снимок того, что пользователь видит/выбрал в текущем окне модели. Строится UI/ModelPanel2 и используется AI без прямого доступа к Excel.
    /// </summary>
    public sealed class AIModelContext
    {
        public string UserRole { get; set; }
        public string ActiveModule { get; set; }
        public string ActiveTab { get; set; }
        public MShOperationTarget SelectedTarget { get; set; }
        public AIDictionaryStructureContext SelectedDictionary { get; set; }
        public AICreationParentContext DictionaryCreationParent { get; set; }
        public string RepositoryState { get; set; }
        public string Message { get; set; }
    }

    public sealed class AICreationParentContext
    {
        public string OperationCode { get; set; }
        public string ChildObjectType { get; set; }
        public string ParentCode { get; set; }
        public string ParentObjectType { get; set; }
        public string ParentName { get; set; }
        public string Source { get; set; }
    }

    public sealed class AIDictionaryStructureContext
    {
        public string GnCode { get; set; }
        public string Name { get; set; }
        public string FormulaIdent { get; set; }
        /// <summary>
        /// Attribute and hierarchy lists start empty rather than null, so readers can enumerate
        /// them directly.
        /// </summary>
        public List<AIDictionaryFieldContext> Attributes { get; set; } = new List<AIDictionaryFieldContext>();
        public List<AIDictionaryFieldContext> Hierarchies { get; set; } = new List<AIDictionaryFieldContext>();
    }

    public sealed class AIDictionaryFieldContext
    {
        public int Index { get; set; }
        public string ObjCode { get; set; }
        public string Name { get; set; }
        public string FullName { get; set; }
        public string FormulaIdent { get; set; }
        public string ValueType { get; set; }
    }

    /// <summary>
    /// Временный провайдер до подключения ModelPanel2.
    /// </summary>
    public sealed class AIModelContextProviderStub : IAIModelContextProvider
    {
        /// <summary>
        /// Returns a new context on each call, with no target, dictionary or role filled in.
        /// </summary>
        public AIModelContext GetCurrentContext()
        {
            return new AIModelContext
            {
                RepositoryState = "unknown",
                Message = "Поставщик контекста ModelPanel2 еще не подключен. Для операции передайте target явно."
            };
        }
    }
}

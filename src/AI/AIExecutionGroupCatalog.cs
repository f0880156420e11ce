/*
 * Holds a fixed list of eight execution groups, each with an id, a display name and an order
 * number. It offers a listing sorted by that number and a case-insensitive lookup by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElveBex.AI
{
    /// <summary>
    /// GroupId is the key, compared ignoring case. Order sets the position in GetAll.
    /// </summary>
    public sealed class AIExecutionGroupDefinition
    {
        public string GroupId { get; set; }
        public string DisplayName { get; set; }
        public int Order { get; set; }
    }

    public static class AIExecutionGroupCatalog
    {
        /// <summary>
        /// Order values 1 to 8 match list position here, but GetAll sorts by Order, so reordering
        /// these entries would not change its output.
        /// </summary>
        private static readonly List<AIExecutionGroupDefinition> Definitions = new List<AIExecutionGroupDefinition>
        {
            new AIExecutionGroupDefinition { GroupId = "execution_dictionaries", DisplayName = "Справочники, атрибуты, иерархии и значения", Order = 1 },
            new AIExecutionGroupDefinition { GroupId = "execution_globals_selections", DisplayName = "Общие параметры и сохраненные отборы", Order = 2 },
            new AIExecutionGroupDefinition { GroupId = "execution_model_structure", DisplayName = "Книги, листы, области и переменные областей", Order = 3 },
            new AIExecutionGroupDefinition { GroupId = "execution_area_layout", DisplayName = "Оси, отборы, иерархии и заголовки областей", Order = 4 },
            new AIExecutionGroupDefinition { GroupId = "execution_calculations", DisplayName = "Формулы, иерархические расчеты и границы применения", Order = 5 },
            new AIExecutionGroupDefinition { GroupId = "execution_formatting", DisplayName = "Форматирование", Order = 6 },
            new AIExecutionGroupDefinition { GroupId = "execution_jobs", DisplayName = "Табличные данные, задания и обмен", Order = 7 },
            new AIExecutionGroupDefinition { GroupId = "execution_reports", DisplayName = "Отчеты", Order = 8 }
        };

        public static IReadOnlyList<AIExecutionGroupDefinition> GetAll()
        {
            // Each call builds a new sorted list, but it holds the same definition objects, whose
            // public setters let callers change the shared entries.
            return Definitions.OrderBy(item => item.Order).ToList();
        }

        public static bool Contains(string groupId)
        {
            // Every stored GroupId is non-null, so a null or unknown id gives false.
            return Definitions.Any(item => string.Equals(item.GroupId, groupId, StringComparison.OrdinalIgnoreCase));
        }

        public static AIExecutionGroupDefinition Get(string groupId)
        {
            // Returns null when no id matches, including for a null id.
            return Definitions.FirstOrDefault(item => string.Equals(item.GroupId, groupId, StringComparison.OrdinalIgnoreCase));
        }
    }
}

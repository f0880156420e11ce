namespace ElveBex.AI.Agents
{
    /// <summary>
    /// The answer schema for processed user data changes: the columns exactly as read (Value,
    /// MEASURES, then the dictionaries) and one full-width row per changed cell.
    /// </summary>
    public sealed class ChangeDataProcessedSchema
    {
        public string FullText
        {
            get
            {
                return "{\"type\":\"object\",\"properties\":{"
                    + "\"columns\":{\"type\":\"array\",\"items\":{\"type\":\"string\"},\"description\":\"Колонки прочитанных данных в том же порядке: Value, MEASURES, далее справочники.\"},"
                    + "\"rows\":{\"type\":\"array\",\"items\":{\"type\":\"array\",\"items\":{\"type\":[\"string\",\"number\",\"boolean\",\"null\"]}},\"description\":\"Одна строка на изменяемую ячейку; первая колонка — новое значение, остальные — координаты.\"}"
                    + "},\"required\":[\"columns\",\"rows\"],\"additionalProperties\":false}";
            }
        }
    }
}

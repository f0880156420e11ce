namespace ElveBex.DraroTro
{
    /// <summary>
    /// Что изменилось в объекте модели (отметки UpdateStatuses).
    /// </summary>
    public enum MSHUpdateObject
    {
        GeneralObject,
        AreaParameters,
        AreaDictionaries,
        Measures,
        DictinaryValues,
        DataTableValue,
        TableData,
        Navigator
    }
}

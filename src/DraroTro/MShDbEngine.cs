namespace ElveBex.DraroTro
{
    /// <summary>
    /// Тип базы данных репозитория.
    /// </summary>
    public enum MShDbEngine
    {
        Access,
        SQLite
    }

    /// <summary>
    /// Коды ошибок работы с БД.
    /// </summary>
    public enum EnumDbErrors
    {
        NoError = 0,
        NotOpen,
        ExecSQL
    }

    /// <summary>
    /// Тип таблицы справочника (MShDicTableField.TableType).
    /// </summary>
    public enum EnumMShDicTableType
    {
        Base = 0,
        bigAttr,
        bigHier
    }
}

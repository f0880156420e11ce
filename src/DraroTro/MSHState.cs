namespace ElveBex.DraroTro
{
    /// <summary>
    /// Состояние значения справочника (MShDicValue.State): 0 - не изменено, 1 - новое, 2 - удалено;
    /// 10 и больше - изменено (SetEditionState).
    /// </summary>
    public enum MSHState
    {
        StatusNotChanged = 0,
        StatusNew = 1,
        add = 1,
        StatusDeleted = 2,
        deleted = 2
    }

    /// <summary>
    /// Состояние значения справочника при удалении (MShDicValue.State).
    /// </summary>
    public enum ValueState
    {
        Deleted = 2
    }

    /// <summary>
    /// Состояния загруженных значений версий (MShDicValue.State), для которых JSON не обновляется.
    /// </summary>
    public static class ObjectState
    {
        public const int LoadedCurrent = 0;
        public const int LoadedPrev = 2;
    }

    /// <summary>
    /// Состояние объекта GN (MShDicValue.State).
    /// </summary>
    public static class ZenviVoGnObjState
    {
        public const int New = 1;
        public const int Deleted = 2;
    }
}

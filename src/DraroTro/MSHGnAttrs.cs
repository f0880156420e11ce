namespace ElveBex.DraroTro
{
    /// <summary>
    /// Позиции атрибутов в AttrVals значений справочника MShGeneral (порядок AttrList в
    /// MSHGeneralObjects_DefStructure).
    /// </summary>
    public enum MSHGnAttrs
    {
        ObjectName = 0,
        ObjectLongName = 1,
        ObjectType = 2,
        ObjectIdnt = 3,
        CustomInit_DictionaryCode = 4,
        CopyFromDic = 4,
        SavedJsonData = 5,
        CustomInit_TableName = 6,
        CustomInit_KeyFieldName = 7,
        CustomInit_KeyFieldType = 8,
        CustomInit_DescFieldName = 9,
        CustomInit_JsonTableNames = 10,
        CustomInit_JsonIdnts = 10,
        GetReferenceByIndex = 11,
        CustomInit_RefFieldName = 12,
        CustomInit_RefFieldType = 13,
        CustomInit_SortNumbFieldName = 14,
        CustomInit_SortFieldName = 14,
        CustomInit_SortNumbFieldType = 15,
        JsonParam = 16,
        DefaultValue = 18
    }

    /// <summary>
    /// Позиции атрибутов в AttrVals значений справочника показателей (Measures).
    /// </summary>
    public enum MSHMeasAttrs
    {
        AreaCode = 2,
        ShtCode = 3,
        WrkBookIdnt = 4,
        ShtIdnt = 5,
        Idnt = 6,
        MeasType = 7
    }
}

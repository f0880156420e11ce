/*
 * Turns one attribute hierarchy entry into a flat JSON object of its codes, names, value type,
 * dictionary code, table and sort field, tagged with an index.
 */
using System;
using Newtonsoft.Json.Linq;

namespace ElveBex.DraroTro
{
    public static class ZenviVoObjectAttributeHierarchyAiExtensions
    {
        /// <summary>
        /// Index is written as given; it stays -1 when the caller passes none.
        /// </summary>
        public static JObject GetAiFieldDescription(this ZenviVoObjectAttributeHierarchy Field, int Index = -1)
        {
            // A null entry yields null, not an empty object.
            if (Field == null) return null;
            return new JObject
            {
                ["index"] = Index, ["objCode"] = Field.ObjCode, ["name"] = Field.ObjName, ["fullName"] = Field.ObjFullName,
                ["formulaIdent"] = Field.FormulaIdent, ["valueType"] = Field.ObjectValType, ["dictionaryCode"] = Field.DicCode,
                ["tableName"] = Field.ObjTableName, ["fieldName"] = Field.ObjFieldName, ["sortFieldName"] = Field.SortNumbFieldName, ["sortFieldType"] = Field.SortNumbFieldType
            };
        }
    }
}

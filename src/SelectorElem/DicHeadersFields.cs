/*
 * Keeps a grid and a list of MShDicField header records in step, row for row by index.
 * DicHeadersFields_Set fills the combo-box sources and one row per record while IsEvent is off.
 * After that, each cell edit rebuilds the record at the same index from all four cells (type,
 * attribute code, replacement text, replacement header name), and deleting a row removes the
 * record at that index. Edits are written back only after DicHeadersFields_Set has supplied both
 * lists; until then they are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ElveBex.DraroTro;
using ElveBex.SelectorElem;

    namespace ElveBex.SelectorElem
        {
        /// <summary>
        /// Контрол (набор грида по управлению измерениями бух отчета. Первый атрибут иерархии не имеет привязки к атрибуту и
        /// содержит фиксированную строку (которая может быть пустой). Остальные атрибуты привязываются к измерениям. Если
        /// на несколько измерений навешан одинаковый атрибут, то эти атрибуты будут срабатывать совместно (по И)
        /// </summary>
        public partial class DicHeadersFields : UserControl
            {
            /// <summary>
            /// Набор заголовков записей полей заранее инициализирован и не может менять свойства по ходу работы с ним
            /// </summary>
            public List<MShDicField> HeadersDicFields = null;

            /// <summary>
            /// Список таблиц атрибутов для которых открыт контрол
            /// </summary>
            private List<MShObjectAttributeHierarchy> DicAttr = null;

            /// <summary>
            /// Признак событий в БД грид. Отключай при заполнинни их данных.
            /// </summary>
            private bool IsEvent = true;

            /// <summary>
            /// Конструктор контрола
            /// </summary>
            public DicHeadersFields()
                {
                InitializeComponent();
                }

            /// <summary>
            /// Подключение контрола к данным
            /// </summary>
            /// <param name="IsClone">Признак того, что контрол работает с копиями записей</param>
            public void DicHeadersFields_Set(List<MShObjectAttributeHierarchy> DicAttr, List<MShDicField> HeadersDicFields, bool IsClone = false, int FirstFieldType = 0)
                {
                // Rows.Clear and Rows.Add raise RowsRemoved and CellValueChanged, so with events
                // left on, clearing would delete records from the previous list and filling would
                // rewrite records mid-load.
                IsEvent = false;
                DimFieldsDataGridView.Rows.Clear();
                // If either list is null, the grid stays empty and both fields keep their earlier
                // values.
                if ((DicAttr != null) && (HeadersDicFields != null))
                    {
                    //Если обрабатываем копии определим их.
                    this.HeadersDicFields = IsClone ? HeadersDicFields.Select(hf => hf.Clone()).ToList() : HeadersDicFields;
                    // With IsClone set, edits change only the copies in HeadersDicFields, and the
                    // caller's list is left untouched.
                    this.DicAttr = DicAttr;

                    DataGridViewComboBoxColumn FieldTypeColumn = (DataGridViewComboBoxColumn)DimFieldsDataGridView.Columns[0];
                    if (FirstFieldType > 0)
                        {
                        // Limits the type choices to the first FirstFieldType entries; for
                        // example, 2 offers only entries 0 and 1.
                        FieldTypeColumn.DataSource = MSHFixesValues.DimFieldTypeList.Take(FirstFieldType).ToList();
                        }
                    else FieldTypeColumn.DataSource = MSHFixesValues.DimFieldTypeList;

                    FieldTypeColumn.ValueMember = "ObjCode";
                    FieldTypeColumn.DisplayMember = "ObjName";

                    DataGridViewComboBoxColumn AttribyteColumn = (DataGridViewComboBoxColumn)DimFieldsDataGridView.Columns[1];
                    AttribyteColumn.DataSource = this.DicAttr;
                    AttribyteColumn.ValueMember = "ObjCode";
                    AttribyteColumn.DisplayMember = "ObjName";

                    // AttrInd is an index into DicAttr. A negative value leaves the attribute cell
                    // empty; otherwise the cell holds that entry's ObjCode, which matches the
                    // column's ValueMember.
                    foreach (MShDicField hf in this.HeadersDicFields)
                        DimFieldsDataGridView.Rows.Add(
                            hf.FieldType,
                            hf.AttrInd >= 0 ? this.DicAttr[hf.AttrInd].ObjCode : null,
                            hf.ReplacementStr,
                            hf.ReplacementHdFieldName
                            );
                    }
                IsEvent = true;
                }

            private void DimFieldsDataGridView_CellValueChanged(object sender, DataGridViewCellEventArgs e)
                {
                if (IsEvent)
                    {
                    int ind = e.RowIndex;
                    // A negative index means the header row, which has no record.
                    if ((ind >= 0) && (this.HeadersDicFields != null))
                        {
                        int HeadersDicFieldsCount = this.HeadersDicFields.Count();
                        if (!(ind < HeadersDicFieldsCount))
                            {
                            // An edit in a row past the end of the list first adds blank records;
                            // for example, with 3 records and ind 4, records 3 and 4 are added.
                            for (int i = HeadersDicFieldsCount; i <= ind; i++)
                                {
                                this.HeadersDicFields.Add(new MShDicField());
                                }
                            }
                        string Val = (string)DimFieldsDataGridView.Rows[ind].Cells[1].Value;
                        // The cell holds an ObjCode and is mapped back to its position in DicAttr;
                        // an unknown code gives -1, the same as an empty cell.
                        HeadersDicFields[ind].AttrInd = (Val == null) ? -1 : DicAttr.FindIndex(x => x.ObjCode.Equals(Val));
                        
                        // Stores the cell text first, then parses it only when it is non-empty.
                        if (((HeadersDicFields[ind].ReplacementStr = (string)DimFieldsDataGridView.Rows[ind].Cells[2].Value) != null) && (HeadersDicFields[ind].ReplacementStr.Count() > 0))
                            {
                            // The dictionary is rebuilt from scratch so pairs deleted from the
                            // text do not remain.
                            if (HeadersDicFields[ind].ReplacementDict == null) HeadersDicFields[ind].ReplacementDict = new Dictionary<String, String>();
                            else HeadersDicFields[ind].ReplacementDict.Clear();

                           char[] delimiter = { ';', ',' };
                           // Example: "a:1; b : 2,,c" gives a→1 and b→2; "c" has no colon and is
                           // skipped. A repeated key keeps its last value, and any text after a
                           // second colon is ignored.
                           String[] Vals1 = HeadersDicFields[ind].ReplacementStr.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
                           String[] Vals;
                           String sKey;
                           foreach (String val in Vals1)
                               {
                                Vals = val.Split(':');
                                sKey = Vals[0].Trim();
                                if (Vals.Count() >= 2)
                                   if (sKey.Count() > 0) HeadersDicFields[ind].ReplacementDict[sKey] = Vals[1] == null ? "" : Vals[1].Trim();
                                }
                           }
                        else
                            {
                            // Null or empty text empties any existing dictionary.
                            HeadersDicFields[ind].ReplacementDict?.Clear();
                            }


                        //Обработаем свойство заголовка FieldType
                        HeadersDicFields[ind].ReplacementHdFieldName = (string)DimFieldsDataGridView.Rows[ind].Cells[3].Value;

                        // An empty type cell is inferred and stored only in the record: entry 1
                        // when an attribute is bound, else entry 3 when replacement text exists,
                        // else entry 0.
                        if (DimFieldsDataGridView.Rows[ind].Cells[0].Value != null)
                            HeadersDicFields[ind].FieldType = (string)DimFieldsDataGridView.Rows[ind].Cells[0].Value;
                        else
                            {
                            if (HeadersDicFields[ind].AttrInd >= 0)
                                HeadersDicFields[ind].FieldType = MSHFixesValues.DimFieldTypeList[1].ObjCode;
                            else if ((HeadersDicFields[ind].ReplacementStr != null) && (HeadersDicFields[ind].ReplacementStr.Count() > 0))
                                HeadersDicFields[ind].FieldType = MSHFixesValues.DimFieldTypeList[3].ObjCode;
                            else
                                HeadersDicFields[ind].FieldType = MSHFixesValues.DimFieldTypeList[0].ObjCode;                                
                            }
                        }
                    }                
                }

            private void DimFieldsDataGridView_RowsRemoved(object sender, DataGridViewRowsRemovedEventArgs e)
                {
                if (IsEvent)
                    {
                    int ind=e.RowIndex;
                    // Removal by row index keeps the list aligned with the grid; an index past the
                    // list's end, such as the uncommitted new row, removes nothing.
                    if ((ind >= 0) && (HeadersDicFields != null) && (ind < HeadersDicFields.Count))
                        HeadersDicFields.RemoveAt(ind);
                    }
                }
            }
        }

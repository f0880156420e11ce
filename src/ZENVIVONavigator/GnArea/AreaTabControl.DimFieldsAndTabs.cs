/*
 * Turns the rows of the dim-fields grid into ZenviVoDicField objects, and compares or copies such
 * lists through their JSON text. It also relays the result of a development operation up the
 * parent chain to the first ancestor that has a handler for it, found by reflection. When a
 * measure-editing operation succeeds, it first queues a reload of the area and its dictionaries.
 * Reflection helpers read or write a member by any of several names, and the tab radio buttons and
 * the tab control keep each other in step.
 */
using ElveBex.GeneralObjects;
using ElveBex.ZENVIVONavigator;
using ElveBex.DraroTro;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.TreeView;

namespace ElveBex.ZENVIVONavigator.GnArea
{
    public partial class AreaTabControl : UserControl
    {
        /// <summary>
        /// Builds one field per grid row, skipping the new-row placeholder. Cells are read by
        /// column name, and a null cell becomes an empty string through Convert.ToString. The
        /// attribute index is resolved against currentDimFieldsDictionary, so that dictionary must
        /// match the grid's rows when this runs.
        /// </summary>
        List<ZenviVoDicField> BuildDicFieldsFromGrid()
        {
            List<ZenviVoDicField> result = new List<ZenviVoDicField>();

            foreach (DataGridViewRow row in DimFieldsDataGridView.Rows)
            {
                if (row == null || row.IsNewRow)
                    continue;

                // The true flag lets a non-public parameterless constructor be used. A row whose
                // instance cannot be created as ZenviVoDicField is skipped.
                ZenviVoDicField f = Activator.CreateInstance(typeof(ZenviVoDicField), true) as ZenviVoDicField;
                if (f == null)
                    continue;

                f.FieldType = FieldTypeCode(row.Cells[FieldTypeColumn.Name].Value);
                f.AttrInd = ResolveAttributeIndex(Convert.ToString(row.Cells[AttribyteColumn.Name].Value), currentDimFieldsDictionary);
                f.ReplacementStr = Convert.ToString(row.Cells[FixValsColumn.Name].Value);
                f.ReplacementHdFieldName = Convert.ToString(row.Cells[FixNameHdFields.Name].Value);

                // CODE and CODE_DATE fields carry no attribute, so the index is forced to -1
                // whatever the attribute cell held; the type test ignores case.
                if (string.Equals(f.FieldType, "CODE", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(f.FieldType, "CODE_DATE", StringComparison.OrdinalIgnoreCase))
                {
                    f.AttrInd = -1;
                }

                result.Add(f);
            }

            return result;
        }

        /// <summary>The field type code a cell of FieldTypeColumn holds: a shown name of the column's list (Mono's combo-box cell keeps it) is read as its code.</summary>
        static string FieldTypeCode(object cellValue)
        {
            string value = Convert.ToString(cellValue);
            // If a list entry's ObjName equals the cell text, that entry's ObjCode is returned;
            // otherwise the text itself is returned, so a cell that already holds a code passes
            // through unchanged. An entry whose ObjCode is null also yields the cell text.
            return MSHFixesValues.DimFieldTypeList.FirstOrDefault(t => t.ObjName == value)?.ObjCode ?? value;
        }

        /// <summary>
        /// Compares by serialized JSON with an ordinal match, so a null list equals an empty one,
        /// and the same fields in a different order count as different.
        /// </summary>
        static bool AreDicFieldsEqual(List<ZenviVoDicField> left, List<ZenviVoDicField> right)
        {
            string l = JsonConvert.SerializeObject(left ?? new List<ZenviVoDicField>());
            string r = JsonConvert.SerializeObject(right ?? new List<ZenviVoDicField>());
            return string.Equals(l, r, StringComparison.Ordinal);
        }

        /// <summary>
        /// Makes a deep copy by a JSON round trip, so the copy shares no field objects with the
        /// source; only members Json.NET serializes are carried over. Null stays null.
        /// </summary>
        static List<ZenviVoDicField> CloneDicFieldsList(List<ZenviVoDicField> source)
        {
            if (source == null)
                return null;

            string json = JsonConvert.SerializeObject(source);
            return JsonConvert.DeserializeObject<List<ZenviVoDicField>>(json);
        }

        /// <summary>
        /// A match on ObjCode is tried first, then on ObjName; the result is -1 when neither
        /// matches or an input is missing. Example: "A1" equal to the ObjCode of the third
        /// attribute gives 2.
        /// </summary>
        int ResolveAttributeIndex(string attrCode, ZenviVoDictionary dictionary)
        {
            if (string.IsNullOrEmpty(attrCode) || dictionary == null || dictionary.AttrList == null)
                return -1;

            // A shown name (Mono's combo-box cell keeps it) is read as its attribute.
            int index = dictionary.AttrList.FindIndex(x => string.Equals(x.ObjCode, attrCode, StringComparison.Ordinal));
            return index >= 0 ? index : dictionary.AttrList.FindIndex(x => string.Equals(x.ObjName, attrCode, StringComparison.Ordinal));
        }

        /// <summary>
        /// Setting ThrowException to false makes the grid drop a cell value it cannot format or
        /// parse, without raising an exception.
        /// </summary>
        void DimFieldsDataGridView_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            e.ThrowException = false;
        }

        /// <summary>
        /// The refresh is queued before the walk, so it happens even when no ancestor handles the
        /// result. The walk starts at Parent, not at this control, and stops at the first ancestor
        /// that has the handler; it returns false if none does.
        /// </summary>
        bool NotifyDevelopmentOperationUiResult(string operationCode, ZenviVoOperationResult result)
        {
            if (result != null && result.Success && !result.IsCancelled && IsEditAreaMeasuresOperationCode(operationCode))
                QueueRefreshAreaDictionariesAfterMeasureListChanged();

            Control current = Parent;

            while (current != null)
            {
                if (TryInvokeDevelopmentOperationUiResult(current, operationCode, result))
                    return true;

                current = current.Parent;
            }

            return false;
        }

        static bool IsEditAreaMeasuresOperationCode(string operationCode)
        {
            return string.Equals(operationCode, ZenviVoGnOperationsRegistrar.GetEditAreaMeasuresOperationCode(), StringComparison.OrdinalIgnoreCase);
        }

        void QueueRefreshAreaDictionariesAfterMeasureListChanged()
        {
            if (IsDisposed)
                return;

            Action refreshAction = delegate { RefreshAreaDictionariesAfterMeasureListChanged(); };

            // BeginInvoke defers the refresh until after the current handler returns, but it needs
            // a window handle, so without one the refresh runs at once.
            if (IsHandleCreated)
                BeginInvoke(refreshAction);
            else
                refreshAction();
        }

        void RefreshAreaDictionariesAfterMeasureListChanged()
        {
            // Checked again because the control can be disposed between queuing and running the
            // delegate.
            if (IsDisposed)
                return;

            ReloadCurrentArea();
            InitializeAreaDictionaries();
            RefreshAreaFormatControls();
            RefreshFormulaFilterDictionaries();
        }

        static bool TryInvokeDevelopmentOperationUiResult(object target, string operationCode, ZenviVoOperationResult result)
        {
            if (target == null)
                return false;

            // The parameter types must match exactly (string, ZenviVoOperationResult). The return
            // type is ignored. Exceptions from the handler come out wrapped in
            // TargetInvocationException.
            MethodInfo method = target.GetType().GetMethod(
                "HandleDevelopmentOperationUiResult",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                new Type[] { typeof(string), typeof(ZenviVoOperationResult) },
                null);

            // The first ancestor with this method counts as having handled the result, whatever
            // the method returns.
            if (method == null)
                return false;

            method.Invoke(target, new object[] { operationCode, result });
            return true;
        }

        static void ShowOperationError(ZenviVoOperationResult result)
        {
            ZenviVoError err = new ZenviVoError();
            err.ErrCode = -1;
            // ErrorText is used unless it is null or whitespace, and Message otherwise; a null
            // result gives a null message, always with code -1.
            err.ErrMessage = !string.IsNullOrWhiteSpace(result != null ? result.ErrorText : null)
                ? result.ErrorText
                : (result != null ? result.Message : null);

            ZenviVoMessage.ZenviVoError(err, "ERROR");
        }

        static string ConvertToDisplayString(object value)
        {
            if (value == null)
                return null;

            // Strings are returned before the IEnumerable test, because a string is a sequence of
            // chars and "abc" would otherwise become "a, b, c".
            string stringValue = value as string;
            if (stringValue != null)
                return stringValue;

            IEnumerable enumerable = value as IEnumerable;
            // Byte arrays skip joining and fall through to Convert.ToString. Other sequences are
            // joined, e.g. a list of 1 and 2 gives "1, 2".
            if (enumerable != null && !(value is byte[]))
            {
                return string.Join(", ", enumerable.Cast<object>().Select(Convert.ToString));
            }

            return Convert.ToString(value);
        }

        static object GetFirstMemberValue(object instance, params string[] memberNames)
        {
            if (instance == null || memberNames == null)
                return null;

            // Names are tried in order, and the first non-null value wins, so a member that exists
            // but holds null counts the same as one that is missing.
            foreach (string memberName in memberNames)
            {
                object value = GetMemberValue(instance, memberName);
                if (value != null)
                    return value;
            }

            return null;
        }

        static object GetMemberValue(object instance, string memberName)
        {
            if (instance == null || string.IsNullOrEmpty(memberName))
                return null;

            Type type = instance.GetType();
            // A property is looked up before a field of the same name, and non-public members are
            // included.
            PropertyInfo property = type.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property != null)
                return property.GetValue(instance, null);

            FieldInfo field = type.GetField(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
                return field.GetValue(instance);

            return null;
        }

        static bool SetFirstMemberValue(object instance, object value, params string[] memberNames)
        {
            if (instance == null || memberNames == null)
                return false;

            foreach (string memberName in memberNames)
            {
                // The first name that can be written wins; later names are not tried, even for the
                // same value.
                if (SetMemberValue(instance, memberName, value))
                    return true;
            }

            return false;
        }

        static bool SetMemberValue(object instance, string memberName, object value)
        {
            if (instance == null || string.IsNullOrEmpty(memberName))
                return false;

            Type type = instance.GetType();
            PropertyInfo property = type.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // A read-only property is passed over, and the field lookup is tried next.
            if (property != null && property.CanWrite)
            {
                property.SetValue(instance, value, null);
                return true;
            }

            FieldInfo field = type.GetField(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
            {
                field.SetValue(instance, value);
                return true;
            }

            return false;
        }

        static int? GetNullableInt(object instance, params string[] memberNames)
        {
            object value = GetFirstMemberValue(instance, memberNames);
            if (value == null)
                return null;

            try
            {
                // The value is converted with Convert rules: "12" gives 12 and 3.7 gives 4. A
                // non-numeric string, an overflow or a type that cannot be converted gives null
                // instead of throwing.
                return Convert.ToInt32(value);
            }
            catch
            {
                return null;
            }
        }

        private void TabSwitchRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton rb = sender as RadioButton;
            // Unchecking the previously selected button also raises CheckedChanged; ignoring it
            // lets only the newly checked button switch the tab.
            if (rb == null || !rb.Checked)
                return;

            if (rb == StructureRadioButton)
                TabControl.SelectedTab = StructureTabPage;
            else if (rb == FormatRadioButton)
                TabControl.SelectedTab = FormatTabPage;
            else if (rb == FormulaRadioButton)
                TabControl.SelectedTab = FormulaTabPage;
        }

        private void TabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A tab picked by a radio button raises this event too; setting Checked to the value
            // it already has raises no new CheckedChanged, so the two handlers do not loop.
            SyncButtonsWithTab();
        }

        void SyncTabWithButtons()
        {
            if (StructureRadioButton.Checked)
                TabControl.SelectedTab = StructureTabPage;
            else if (FormatRadioButton.Checked)
                TabControl.SelectedTab = FormatTabPage;
            else if (FormulaRadioButton.Checked)
                TabControl.SelectedTab = FormulaTabPage;
            else
                StructureRadioButton.Checked = true;
        }

        void SyncButtonsWithTab()
        {
            if (TabControl.SelectedTab == StructureTabPage)
                StructureRadioButton.Checked = true;
            else if (TabControl.SelectedTab == FormatTabPage)
                FormatRadioButton.Checked = true;
            else if (TabControl.SelectedTab == FormulaTabPage)
                FormulaRadioButton.Checked = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The image is nulled after disposal so a second Dispose call does not dispose it
                // twice.
                if (filterButtonImage != null)
                {
                    filterButtonImage.Dispose();
                    filterButtonImage = null;
                }

                if (components != null)
                {
                    components.Dispose();
                }
            }

            base.Dispose(disposing);
        }
    }
}

/*
 * Shows a worksheet's description editor, its list of data areas, its available operations and a
 * filtered property grid of sheet settings, all fed from one stored dictionary value. Control_Set
 * normalizes and stores the value and edit mode, and RefreshControls then rebuilds every part.
 * Grid edits only mark the value dirty. Saving happens later, either posted after the grid loses
 * focus or requested through CommitPendingChangesBeforeDevelopmentToolStripAction, and runs
 * through the repository's edit-properties operation. A successful save reloads the value, lets an
 * ancestor control react through reflection and rebinds the grid. Three flags keep binding, saving
 * and edit tracking from setting each other off.
 */
using ElveBex.ZENVIVONavigator.GnDescription;
using ElveBex.DraroTro;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace ElveBex.ZENVIVONavigator.GnSheet
{
    public partial class GnSheetControl : UserControl
    {
        ZenviVoFullModel FModel = null;
        ZenviVoDicValue GnDV = null;
        bool _editMode = false;
        /// <summary>
        /// Set while the grid is being bound, so a PropertyValueChanged raised by the binding is
        /// not counted as a user edit.
        /// </summary>
        bool _isUpdatingSheetPropertyGrid;
        /// <summary>
        /// Set for the whole save, so posted focus-loss calls that arrive during it do nothing.
        /// </summary>
        bool _isSavingSheetProperties;
        /// <summary>
        /// Dirty flag: grid edits set it, and a successful save or a new Control_Set clears it. A
        /// cancelled or failed save leaves it set, so the next focus loss tries again.
        /// </summary>
        bool _hasPendingSheetPropertyChanges;
        public bool EditMode
        {
            get => _editMode;
            set
            {
                if (_editMode == value)
                    return;

                _editMode = value;
                RefreshControls();
            }
        }

        #region самоинит
        public GnSheetControl(
            ZenviVoFullModel FModel,
            bool EditMode = true,
            ZenviVoDicValue? GnDV = null)
        {
            InitializeComponent();
            SubscribeSheetPropertyGridEvents();
            Control_Set(FModel, EditMode, GnDV);
        }

        /// <summary>
        /// Leaves FModel and GnDV null until Control_Set is called. Setting EditMode before then
        /// refreshes with the placeholder description object and a header-only areas list.
        /// </summary>
        public GnSheetControl()
        {
            InitializeComponent();
            SubscribeSheetPropertyGridEvents();
        }
        #endregion

        #region доступные методы
        public void Control_Set(
            ZenviVoFullModel FModel,
            bool EditMode = true,
            ZenviVoDicValue? GnDV = null)
        {
            this.FModel = FModel;
            this.GnDV = EnsureGnValue(GnDV);
            _editMode = EditMode;
            // Edits still pending against the previous value are dropped, not saved, when a new
            // value is bound.
            _hasPendingSheetPropertyChanges = false;
            RefreshControls();
        }

        /// <summary>
        /// Keeps the model stored by the last Control_Set and replaces only the value and mode.
        /// </summary>
        public void GnSheetControl_Set(
            bool EditMode = true,
            ZenviVoDicValue? GnDV = null)
        {
            Control_Set(FModel, EditMode, GnDV);
        }
        #endregion

        #region логика
        /// <summary>
        /// Removing each handler before adding it leaves exactly one subscription per event, even
        /// though both constructors call this.
        /// </summary>
        private void SubscribeSheetPropertyGridEvents()
        {
            GnPropertyGrid.PropertyValueChanged -= GnPropertyGrid_PropertyValueChanged;
            GnPropertyGrid.PropertyValueChanged += GnPropertyGrid_PropertyValueChanged;

            GnPropertyGrid.Leave -= GnPropertyGrid_Leave;
            GnPropertyGrid.Leave += GnPropertyGrid_Leave;

            GnPropertyGrid.LostFocus -= GnPropertyGrid_LostFocus;
            GnPropertyGrid.LostFocus += GnPropertyGrid_LostFocus;
        }

        private void RefreshControls()
        {
            ZenviVoObject oGnDV = GetDescriptionObject();

            DescGnSheetControl.InitializeFromObject(FModel, oGnDV, _editMode);
            DescGnSheetControl.SetEditableMode(_editMode);
            DescGnSheetControl.TrySyncEditableModeFromParent();

            GnSheetAvailableOperations.AvailableOperationsRefresh(GnDV);

            RefreshSheetPropertyGrid();

            RefreshAreasListView();
        }

        /// <summary>
        /// Same normalization as for reports, but with eleven attribute slots and the Worksheet
        /// type in slot 2. A new value gets a one-element HierLinks array holding the default tuple
        /// (false, null, 0). A non-null source is padded in place; for example, length 7 becomes 11
        /// with four trailing nulls.
        /// </summary>
        private ZenviVoDicValue EnsureGnValue(ZenviVoDicValue? source)
        {
            if (source == null)
            {
                source = new ZenviVoDicValue
                {
                    ValCode = Convert.ToString(Globals.ThisAddIn.GetTemporySequenceForObject()),
                    AttrVals = new object?[11],
                    HierLinks = new (bool IsEntityObject, string? ObjCode, long ObjLnkValSequence)[1]
                };

                source.AttrVals[2] = Convert.ToInt16(ZENVIVOGnTypes.Worksheet);
            }
            else
            {
                if (source.AttrVals == null || source.AttrVals.Length < 11)
                {
                    var oldValues = source.AttrVals;
                    source.AttrVals = new object?[11];

                    if (oldValues != null)
                        Array.Copy(oldValues, source.AttrVals, Math.Min(oldValues.Length, source.AttrVals.Length));
                }

                if (source.HierLinks == null)
                    source.HierLinks = new (bool IsEntityObject, string? ObjCode, long ObjLnkValSequence)[1];
            }

            return source;
        }

        /// <summary>
        /// Returns the stored value's Object, or a placeholder Worksheet object with no ObjCode
        /// while no value is stored.
        /// </summary>
        private ZenviVoObject GetDescriptionObject()
        {
            if (GnDV != null)
                return GnDV.Object;

            return new ZenviVoObject
            {
                ObjCode = null,
                GnType = Convert.ToInt16(ZENVIVOGnTypes.Worksheet)
            };
        }

        /// <summary>
        /// In view mode a supported sheet is still shown, but the grid is disabled; for an
        /// unsupported type the grid is cleared.
        /// </summary>
        private void RefreshSheetPropertyGrid()
        {
            bool isSupported = IsSheetPropertyGridSupported(GnDV);
            GnPropertyGrid.Enabled = isSupported && _editMode;
            GnPropertyGrid.ToolbarVisible = true;
            GnPropertyGrid.HelpVisible = true;

            if (!isSupported)
            {
                GnPropertyGrid.SelectedObject = null;
                return;
            }

            SetObjectForSheetPropertyGrid(GnDV);
        }

        /// <summary>
        /// Clear also removes the columns, so all four are added again on every refresh. When the
        /// model or the area list is missing, only the headers remain, and the finally block still
        /// runs EndUpdate on those early returns.
        /// </summary>
        private void RefreshAreasListView()
        {
            AreasListView.BeginUpdate();
            try
            {
                AreasListView.Clear();

                AreasListView.View = View.Details;
                AreasListView.FullRowSelect = true;
                AreasListView.GridLines = true;
                AreasListView.Columns.Add("Идентификатор", 160, HorizontalAlignment.Left);
                AreasListView.Columns.Add("Наименования", 240, HorizontalAlignment.Left);
                AreasListView.Columns.Add("Количество переменных", 170, HorizontalAlignment.Left);
                AreasListView.Columns.Add("Справочники", 260, HorizontalAlignment.Left);                

                if (FModel == null || FModel.Model == null || FModel.Model.General == null)
                {
                    return;
                }

                // Areas are looked up by the value's ValCode. Each tuple fills one row
                // (identifier, names, variable count, dictionaries), and null texts are shown as
                // empty.
                var listInfoAreas = FModel.Model.General.GetAreasInfo(GnDV?.ValCode);

                if (listInfoAreas == null)
                    return;

                foreach (var AreaInfo in listInfoAreas)
                {
                    var item = new ListViewItem(AreaInfo.Item1 ?? string.Empty);
                    item.SubItems.Add(AreaInfo.Item2 ?? string.Empty);
                    item.SubItems.Add(Convert.ToString(AreaInfo.Item3));
                    item.SubItems.Add(AreaInfo.Item4 ?? string.Empty);
                    

                    AreasListView.Items.Add(item);
                }
            }
            finally
            {
                AreasListView.EndUpdate();
            }
        }

        /// <summary>
        /// Only values whose slot 2 holds the Entity or Worksheet type qualify. The slot is
        /// converted to text and parsed as an int, so a boxed Int16 stored by EnsureGnValue and a
        /// numeric string both work. A null value, a missing slot or non-numeric text gives false.
        /// </summary>
        private static bool IsSheetPropertyGridSupported(ZenviVoDicValue? value)
        {
            if (value == null || value.AttrVals == null || value.AttrVals.Length <= 2 || value.AttrVals[2] == null)
                return false;

            if (!int.TryParse(Convert.ToString(value.AttrVals[2]), out int gnType))
                return false;

            return gnType == Convert.ToInt16(ZENVIVOGnTypes.Entity)
                || gnType == Convert.ToInt16(ZENVIVOGnTypes.Worksheet);
        }

        /// <summary>
        /// Only user edits made in edit mode on a supported value mark the value dirty; nothing is
        /// saved here.
        /// </summary>
        private void GnPropertyGrid_PropertyValueChanged(object? sender, PropertyValueChangedEventArgs e)
        {
            if (_isUpdatingSheetPropertyGrid || !_editMode || !IsSheetPropertyGridSupported(GnDV))
                return;

            _hasPendingSheetPropertyChanges = true;
        }

        /// <summary>
        /// Posting delays the check until focus has settled, so the handler sees where focus
        /// actually went. Leave and LostFocus may both post for one focus change; once the first
        /// save succeeds, the cleared dirty flag turns the second into a no-op.
        /// </summary>
        private void GnPropertyGrid_Leave(object? sender, EventArgs e)
        {
            BeginInvoke(new Action(SaveSheetPropertyChangesIfNeededAfterFocusLost));
        }

        private void GnPropertyGrid_LostFocus(object? sender, EventArgs e)
        {
            BeginInvoke(new Action(SaveSheetPropertyChangesIfNeededAfterFocusLost));
        }

        /// <summary>
        /// Saves pending sheet edits first, then has the description control commit its own.
        /// </summary>
        public void CommitPendingChangesBeforeDevelopmentToolStripAction()
        {
            SaveSheetPropertyChangesIfNeeded();
            if (DescGnSheetControl != null)
                DescGnSheetControl.CommitPendingChangesBeforeDevelopmentToolStripAction();
        }

        /// <summary>
        /// Also returns when the control was disposed before the posted call ran, or when focus is
        /// still inside the grid, for example on one of its child controls.
        /// </summary>
        private void SaveSheetPropertyChangesIfNeededAfterFocusLost()
        {
            if (IsDisposed || !_editMode || _isUpdatingSheetPropertyGrid || _isSavingSheetProperties || !_hasPendingSheetPropertyChanges)
                return;

            if (GnPropertyGrid.ContainsFocus)
                return;

            SaveSheetPropertyChangesIfNeeded();
        }

        /// <summary>
        /// The sheet comes from the grid's current object, which the grid has already edited in
        /// place. It must have a non-blank ObjCode, or nothing is sent.
        /// </summary>
        private void SaveSheetPropertyChangesIfNeeded()
        {
            if (!_editMode || _isUpdatingSheetPropertyGrid || _isSavingSheetProperties || !_hasPendingSheetPropertyChanges || !IsSheetPropertyGridSupported(GnDV))
                return;

            ZenviVoSheet? oGnSheet = ExtractSelectedSheetObject();
            if (oGnSheet == null || string.IsNullOrWhiteSpace(oGnSheet.ObjCode))
                return;

            // The value's gn type selects both the edit operation code and the target's
            // object-type key.
            int gnType = GnDV.GetGnType();
            string? editOperationCode = ZenviVoGnOperationsRegistrar.GetEditPropertiesOperationCode((ZENVIVOGnTypes)gnType);

            _isSavingSheetProperties = true;
            try
            {
                var operationManager = new ZenviVoOperationManager(
                    Globals.ThisAddIn.RepositoryDev.registryOperations,
                    null,
                    Globals.ThisAddIn.RepositoryDev);

                var target = new ZenviVoOperationTarget
                {
                    ObjectType = ZenviVoGnOperationsRegistrar.GetObjectTypeKey((ZENVIVOGnTypes)gnType),
                    ObjectId = oGnSheet.ObjCode,
                    Scope = ZenviVoOperationTargetScope.WholeObject
                };

                // The edited sheet is serialized whole into the objectProperties argument,
                // matching the whole-object target scope.
                var args = new Newtonsoft.Json.Linq.JObject
                {
                    ["objectProperties"] = Newtonsoft.Json.Linq.JToken.FromObject(oGnSheet)
                };

                // On success the dirty flag is cleared. A cancelled or null result does nothing
                // and leaves the flag set. Any other failure shows ErrorText, or Message when
                // ErrorText is blank.
                var result = operationManager.StartFromUi(editOperationCode, target, args, "UI", null);
                if (result != null && result.Success && !result.IsCancelled)
                {
                    _hasPendingSheetPropertyChanges = false;
                    // Reloading before RefreshSheetPropertyGrid makes the grid rebind to the
                    // repository's copy of the value instead of the edited one. An ancestor's
                    // result handler takes precedence over the plain tree-node refresh.
                    ReloadCurrentGnValue();
                    if (!NotifyDevelopmentOperationUiResult(editOperationCode, result))
                        RefreshDevelopmentGnTreeNode(GnDV?.GetGnCode());
                    RefreshSheetPropertyGrid();
                }
                else if (result != null && !result.IsCancelled)
                {
                    var err = new DraroTro.ZenviVoError();
                    err.ErrCode = -1;
                    err.ErrMessage = !string.IsNullOrWhiteSpace(result.ErrorText) ? result.ErrorText : result.Message;
                    DraroTro.ZenviVoMessage.ZenviVoError(err, "ERROR");
                }
            }
            finally
            {
                // Reset even when the operation throws, so later saves are not blocked for good.
                _isSavingSheetProperties = false;
            }
        }

        /// <summary>
        /// Replaces GnDV with the first repository value whose gn code matches, ignoring case. With
        /// no code, no repository model or no match, GnDV stays unchanged.
        /// </summary>
        private void ReloadCurrentGnValue()
        {
            string gnCode = GnDV?.GetGnCode();
            if (string.IsNullOrWhiteSpace(gnCode)
                || Globals.ThisAddIn == null
                || Globals.ThisAddIn.RepositoryDev == null
                || Globals.ThisAddIn.RepositoryDev.Model == null
                || Globals.ThisAddIn.RepositoryDev.Model.General == null)
            {
                return;
            }

            foreach (ZenviVoDicValue value in Globals.ThisAddIn.RepositoryDev.Model.General.Values)
            {
                if (value != null && string.Equals(value.GetGnCode(), gnCode, StringComparison.OrdinalIgnoreCase))
                {
                    GnDV = value;
                    break;
                }
            }
        }



        /// <summary>
        /// Walks from this control up the Parent chain and invokes the first
        /// HandleDevelopmentOperationUiResult found. False means no control on the chain had one.
        /// </summary>
        private bool NotifyDevelopmentOperationUiResult(string operationCode, ZenviVoOperationResult result)
        {
            if (result == null || IsDisposed)
                return false;

            for (Control c = this; c != null; c = c.Parent)
            {
                if (TryInvokeDevelopmentOperationUiResult(c, operationCode, result))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Finds instance methods of any visibility with exactly these parameter types. An
        /// exception thrown inside the handler reaches the caller wrapped in a
        /// TargetInvocationException.
        /// </summary>
        private static bool TryInvokeDevelopmentOperationUiResult(object target, string operationCode, ZenviVoOperationResult result)
        {
            if (target == null || string.IsNullOrWhiteSpace(operationCode) || result == null)
                return false;

            var method = target.GetType().GetMethod(
                "HandleDevelopmentOperationUiResult",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                null,
                new[] { typeof(string), typeof(ZenviVoOperationResult) },
                null);

            if (method == null)
                return false;

            method.Invoke(target, new object[] { operationCode, result });
            return true;
        }

        /// <summary>
        /// Same lookup for GnNodeRefresh(string). A blank gnCode returns false at every level, so
        /// RefreshDevelopmentGnTreeNode then does nothing.
        /// </summary>
        private static bool TryInvokeGnNodeRefresh(object target, string gnCode)
        {
            if (target == null || string.IsNullOrWhiteSpace(gnCode))
                return false;

            var method = target.GetType().GetMethod(
                "GnNodeRefresh",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                null,
                new[] { typeof(string) },
                null);

            if (method == null)
                return false;

            method.Invoke(target, new object[] { gnCode });
            return true;
        }

        private void RefreshDevelopmentGnTreeNode(string gnCode)
        {
            for (Control c = this; c != null; c = c.Parent)
            {
                if (TryInvokeGnNodeRefresh(c, gnCode))
                    return;
            }
        }

        /// <summary>
        /// Checks support again because it takes the value as an argument. The updating flag covers
        /// only the SelectedObject assignment.
        /// </summary>
        private void SetObjectForSheetPropertyGrid(ZenviVoDicValue value)
        {
            if (!IsSheetPropertyGridSupported(value))
            {
                GnPropertyGrid.SelectedObject = null;
                return;
            }

            _isUpdatingSheetPropertyGrid = true;
            try
            {
                GnPropertyGrid.SelectedObject = new SheetPropertyGridWrapper(value.Sheet);
            }
            finally
            {
                _isUpdatingSheetPropertyGrid = false;
            }
        }

        /// <summary>
        /// Returns null for an empty grid or for any other object type, which makes the save skip.
        /// </summary>
        private ZenviVoSheet? ExtractSelectedSheetObject()
        {
            // A wrapped sheet is unwrapped; a bare ZenviVoSheet set on the grid is also accepted.
            if (GnPropertyGrid.SelectedObject is IFilteredSheetPropertyGridObject filteredObject)
                return filteredObject.SourceObject;

            return GnPropertyGrid.SelectedObject as ZenviVoSheet;
        }

        /// <summary>
        /// Lets ExtractSelectedSheetObject recover the sheet without depending on the wrapper
        /// class.
        /// </summary>
        private interface IFilteredSheetPropertyGridObject
        {
            ZenviVoSheet SourceObject { get; }
        }

        // Показываем в PropertyGrid отбираемый просмотр ZenviVoSheet без изменения самой модели.
        // Сохранение выполняем не через этот wrapper, а через стандартные операции ZENVIVO по фактическим объектам.
        private sealed class SheetPropertyGridWrapper : ICustomTypeDescriptor, IFilteredSheetPropertyGridObject
        {
            /// <summary>
            /// GetPropertyOwner returns this instance and the descriptors are the sheet's own, so
            /// values edited in the grid are written directly onto this sheet.
            /// </summary>
            private readonly ZenviVoSheet _sourceObject;

            /// <summary>
            /// Matched ignoring case. Names that ZenviVoSheet does not have are simply not shown,
            /// and display order follows the sheet's descriptors, not this list.
            /// </summary>
            private static readonly string[] _allowedPropertyNames =
            {
                "IsProtect",
                "IsComColumnHeads",
                "RunList",
                "RebuildSheet",
                "TabCollor"
            };

            public SheetPropertyGridWrapper(ZenviVoSheet sourceObject)
            {
                // A null sheet is replaced by a new ZenviVoSheet, so every descriptor call has an
                // instance to work on.
                _sourceObject = sourceObject ?? new ZenviVoSheet();
            }

            public ZenviVoSheet SourceObject
            {
                get => _sourceObject;
            }

            /// <summary>
            /// Passing true ignores any custom type descriptor on the sheet itself, so the sheet's
            /// reflected metadata is used.
            /// </summary>
            public AttributeCollection GetAttributes()
                => TypeDescriptor.GetAttributes(_sourceObject, true);

            public string GetClassName()
                => TypeDescriptor.GetClassName(_sourceObject, true);

            public string GetComponentName()
                => TypeDescriptor.GetComponentName(_sourceObject, true);

            public TypeConverter GetConverter()
                => TypeDescriptor.GetConverter(_sourceObject, true);

            public EventDescriptor GetDefaultEvent()
                => TypeDescriptor.GetDefaultEvent(_sourceObject, true);

            public PropertyDescriptor GetDefaultProperty()
                => TypeDescriptor.GetDefaultProperty(_sourceObject, true);

            public object GetEditor(Type editorBaseType)
                => TypeDescriptor.GetEditor(_sourceObject, editorBaseType, true);

            public EventDescriptorCollection GetEvents(Attribute[]? attributes)
                => TypeDescriptor.GetEvents(_sourceObject, attributes, true);

            public EventDescriptorCollection GetEvents()
                => TypeDescriptor.GetEvents(_sourceObject, true);

            /// <summary>
            /// The attribute filter is ignored, so both overloads return the same allowed set.
            /// </summary>
            public PropertyDescriptorCollection GetProperties(Attribute[]? attributes)
                => BuildFilteredProperties();

            public PropertyDescriptorCollection GetProperties()
                => BuildFilteredProperties();

            public object GetPropertyOwner(PropertyDescriptor? pd)
                => _sourceObject;

            private PropertyDescriptorCollection BuildFilteredProperties()
            {
                List<PropertyDescriptor> descriptors = new List<PropertyDescriptor>();
                HashSet<string> allowedNames = new HashSet<string>(_allowedPropertyNames, StringComparer.OrdinalIgnoreCase);

                PropertyDescriptorCollection sourceProperties = TypeDescriptor.GetProperties(_sourceObject, true);

                for (int i = 0; i < sourceProperties.Count; i++)
                {
                    PropertyDescriptor descriptor = sourceProperties[i];
                    if (descriptor == null)
                        continue;

                    if (!allowedNames.Contains(descriptor.Name))
                        continue;

                    descriptors.Add(descriptor);
                }

                // Built fresh on every call and returned as a read-only collection.
                return new PropertyDescriptorCollection(descriptors.ToArray(), true);
            }
        }
        #endregion

    }
}

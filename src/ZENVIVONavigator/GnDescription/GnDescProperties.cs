/*
 * Shows one element's description, its available operations and, for dictionary attributes and
 * user hierarchies only, a property grid limited to a per-type list of properties. Control_Set
 * normalises the incoming value, then RefreshControls builds a ZenviVoObject from fixed AttrVals
 * slots, pushes it to the child controls and binds the grid through a filtering wrapper. Grid
 * edits only raise a pending flag. The save runs later: on focus loss (deferred with BeginInvoke),
 * before switching to another element, or when a caller commits. It sends the edited object as an
 * edit-properties operation, reloads the value from the repository and tells an ancestor control
 * by reflection. Three flags guard against a nested save or against binding being mistaken for an
 * edit.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElveBex.GeneralObjects;
using ElveBex.DraroTro;
using Newtonsoft.Json.Linq;

namespace ElveBex.ZENVIVONavigator.GnDescription
{
    public class GnDescProperties : UserControl
    {
        private ZenviVoFullModel FModel;
        private AvailableOperations DescPropertiesAvailableOperations;
        private GnDescriptionControl DescPropertiesGnDescriptionControl;
        private SplitContainer GnOperPropSplitContainer;
        private PropertyGrid GnPropertyGrid;

        /// <summary>
        /// The setter refreshes only when the value actually changes; Control_Set writes the
        /// backing field directly so a new element is refreshed once, not twice.
        /// </summary>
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

        /// <summary>
        /// After Control_Set this is the normalised value from EnsureGnValue, or the repository
        /// instance that ReloadCurrentGnValue swapped in after a save.
        /// </summary>
        private ZenviVoDicValue GnDV = null;
        private bool _editMode = false;
        /// <summary>
        /// True while SelectedObject is being assigned, so change events raised by binding are not
        /// counted as user edits.
        /// </summary>
        private bool _isUpdatingPropertyGrid = false;
        /// <summary>
        /// True for the whole save, so focus or change events fired while it runs cannot start a
        /// second, nested save.
        /// </summary>
        private bool _isSavingPropertyChanges = false;
        /// <summary>
        /// Set only by a real grid edit; cleared on a successful save or when switching elements.
        /// </summary>
        private bool _hasPendingPropertyChanges = false;
        private IContainer components = null;

        /// <summary>
        /// InitializeComponent must run first because it creates the grid that
        /// SubscribePropertyGridEvents attaches to; Control_Set comes last so the first refresh
        /// sees wired controls.
        /// </summary>
        public GnDescProperties(ZenviVoFullModel FModel, bool EditMode = true, ZenviVoDicValue GnDV = null)
        {
            InitializeComponent();
            SubscribePropertyGridEvents();
            Control_Set(FModel, EditMode, GnDV);
        }

        public void Control_Set(ZenviVoFullModel FModel, bool EditMode = true, ZenviVoDicValue GnDV = null)
        {
            // This must come before FModel and GnDV are replaced, because the save reads the
            // current GnDV and the grid's current SelectedObject; saving afterwards would apply
            // old edits to the new element.
            SavePropertyChangesIfNeeded();
            this.FModel = FModel;
            this.GnDV = EnsureGnValue(GnDV);
            _editMode = EditMode;
            // Pending edits are saved above first; switching to another element drops any that
            // could not be saved.
            _hasPendingPropertyChanges = false;
            RefreshControls();
        }

        /// <summary>
        /// Same as Control_Set but keeps the model already held.
        /// </summary>
        public void GnDescProperties_Set(bool EditMode = true, ZenviVoDicValue GnDV = null)
        {
            Control_Set(this.FModel, EditMode, GnDV);
        }

        /// <summary>
        /// Removing each handler before adding it keeps the subscription single even if this runs
        /// more than once.
        /// </summary>
        private void SubscribePropertyGridEvents()
        {
            GnPropertyGrid.PropertyValueChanged -= GnPropertyGrid_PropertyValueChanged;
            GnPropertyGrid.PropertyValueChanged += GnPropertyGrid_PropertyValueChanged;
            GnPropertyGrid.Leave -= GnPropertyGrid_Leave;
            GnPropertyGrid.Leave += GnPropertyGrid_Leave;
            GnPropertyGrid.LostFocus -= GnPropertyGrid_LostFocus;
            GnPropertyGrid.LostFocus += GnPropertyGrid_LostFocus;
        }

        /// <summary>
        /// Order matters: the description control is loaded, then given its edit mode, then allowed
        /// to sync with its parent, before operations and the grid are refreshed for the same GnDV.
        /// </summary>
        private void RefreshControls()
        {
            ZenviVoObject ZENVIVOObj = GetDescriptionObject();

            DescPropertiesGnDescriptionControl.InitializeFromObject(FModel, ZENVIVOObj, _editMode);
            DescPropertiesGnDescriptionControl.SetEditableMode(_editMode);
            DescPropertiesGnDescriptionControl.TrySyncEditableModeFromParent();
            DescPropertiesAvailableOperations.AvailableOperationsRefresh(GnDV);
            RefreshPropertyGrid();
        }

        private void RefreshPropertyGrid()
        {
            bool isSupportedObject = IsHierAttrPropertyGridSupported(GnDV);

            // Unsupported types hide the whole lower panel; in read mode a supported grid stays
            // visible but disabled.
            GnOperPropSplitContainer.Panel2Collapsed = !isSupportedObject;
            GnPropertyGrid.Enabled = isSupportedObject && _editMode;
            GnPropertyGrid.ToolbarVisible = true;
            GnPropertyGrid.HelpVisible = true;

            if (!isSupportedObject)
            {
                GnPropertyGrid.SelectedObject = null;
                return;
            }

            SetObjectForHierAttrPropertyGrid(GnDV);
        }

        /// <summary>
        /// Mutates and returns the same object when one is given. A null source becomes a new value
        /// with a temporary code, 17 empty slots and one default hierarchy link. A shorter array is
        /// grown to 17 keeping its items: length 5 gives 17 slots, the first 5 copied and 12 null.
        /// Arrays of 17 or more are left as they are.
        /// </summary>
        private ZenviVoDicValue EnsureGnValue(ZenviVoDicValue source)
        {
            if (source == null)
            {
                source = new ZenviVoDicValue();
                source.ValCode = Convert.ToString(Globals.ThisAddIn.GetTemporySequenceForObject());
                source.AttrVals = new object[17];
                source.HierLinks = new (bool, string, long)[1];
                return source;
            }

            if (source.AttrVals == null || source.AttrVals.Length < 17)
            {
                object[] oldVals = source.AttrVals;
                source.AttrVals = new object[17];

                if (oldVals != null)
                    Array.Copy(oldVals, source.AttrVals, Math.Min(oldVals.Length, source.AttrVals.Length));
            }

            if (source.HierLinks == null || source.HierLinks.Length == 0)
                source.HierLinks = new (bool, string, long)[1];

            return source;
        }

        /// <summary>
        /// Any null value, null array or out-of-range index gives null instead of throwing.
        /// </summary>
        private static string GetSafeAttrValue(ZenviVoDicValue value, int index)
        {
            if (value == null || value.AttrVals == null || index < 0 || index >= value.AttrVals.Length)
                return null;

            return Convert.ToString(value.AttrVals[index]);
        }

        /// <summary>
        /// Slot mapping: 0 is a fallback name used when ValName is blank, 1 full name, 2 type id, 3
        /// formula identifier, 4 dictionary code; missing slots become null, and a missing type
        /// becomes 0.
        /// </summary>
        private ZenviVoObject GetDescriptionObject()
        {
            if (GnDV != null)
            {
                return new ZenviVoObject
                {
                    ObjCode = GnDV.ValCode,
                    ObjName = !string.IsNullOrWhiteSpace(GnDV.ValName) ? GnDV.ValName : GetSafeAttrValue(GnDV, 0),
                    ObjFullName = GetSafeAttrValue(GnDV, 1),
                    GnType = GnDV.AttrVals != null && GnDV.AttrVals.Length > 2 && GnDV.AttrVals[2] != null
                        ? Convert.ToInt16(GnDV.AttrVals[2])
                        : (short)0,
                    FormulaIdent = GetSafeAttrValue(GnDV, 3),
                    DicCode = GetSafeAttrValue(GnDV, 4),
                };
            }

            // Fallback for a null value: no code and type 0.
            return new ZenviVoObject() { ObjCode = null, GnType = 0 };
        }

        /// <summary>
        /// The type is parsed from its string form, so a boxed short, an int or a numeric string
        /// all work; a non-numeric value, or any type other than the two handled, returns false.
        /// </summary>
        private static bool IsHierAttrPropertyGridSupported(ZenviVoDicValue value)
        {
            if (value == null || value.AttrVals == null || value.AttrVals.Length <= 2 || value.AttrVals[2] == null)
                return false;

            int gnTypeId;
            if (!int.TryParse(Convert.ToString(value.AttrVals[2]), out gnTypeId))
                return false;

            return gnTypeId == (short)ZENVIVOGnTypes.DicAttribute
                || gnTypeId == (short)ZENVIVOGnTypes.UserHierarchy;
        }

        /// <summary>
        /// Only records that something changed; saving waits for focus loss or an explicit commit,
        /// so editing several properties in a row sends one operation.
        /// </summary>
        private void GnPropertyGrid_PropertyValueChanged(object s, PropertyValueChangedEventArgs e)
        {
            if (_isUpdatingPropertyGrid || !_editMode || !IsHierAttrPropertyGridSupported(GnDV))
                return;

            _hasPendingPropertyChanges = true;
        }

        /// <summary>
        /// Deferred so the check runs after the current focus change completes; Leave and LostFocus
        /// may both queue it, and the flags decide whether a queued call still saves.
        /// </summary>
        private void GnPropertyGrid_Leave(object sender, EventArgs e)
        {
            BeginInvoke(new Action(SavePropertyChangesIfNeededAfterFocusLost));
        }

        private void GnPropertyGrid_LostFocus(object sender, EventArgs e)
        {
            BeginInvoke(new Action(SavePropertyChangesIfNeededAfterFocusLost));
        }
        /// <summary>
        /// Lets a caller flush edits before running a toolbar action: this control's grid first,
        /// then the description control's own pending changes.
        /// </summary>
        public void CommitPendingChangesBeforeDevelopmentToolStripAction()
        {
            SavePropertyChangesIfNeeded();

            if (DescPropertiesGnDescriptionControl != null)
                DescPropertiesGnDescriptionControl.CommitPendingChangesBeforeDevelopmentToolStripAction();
        }

        private void SavePropertyChangesIfNeededAfterFocusLost()
        {
            // IsDisposed is checked because a queued call can run after the control has been
            // disposed.
            if (IsDisposed || !_editMode || _isUpdatingPropertyGrid || _isSavingPropertyChanges || !_hasPendingPropertyChanges)
                return;

            // If focus has come back into the grid, or into one of its child editors, editing is
            // still going on and the save is skipped.
            if (GnPropertyGrid.ContainsFocus)
                return;

            SavePropertyChangesIfNeeded();
        }

        private void SavePropertyChangesIfNeeded()
        {
            // Reached from focus loss, from Control_Set and from the public commit method, so
            // every guard applies to all three paths.
            if (!_editMode || _isUpdatingPropertyGrid || _isSavingPropertyChanges || !_hasPendingPropertyChanges || !IsHierAttrPropertyGridSupported(GnDV))
                return;

            // The grid edits the source object through the wrapper's descriptors, so unwrapping
            // yields the edited object itself; a missing object or blank code ends the save
            // silently.
            ZenviVoObjectAttributeHierarchy sourceObject = ExtractPropertyGridSourceObject(GnPropertyGrid.SelectedObject);
            if (sourceObject == null || string.IsNullOrWhiteSpace(sourceObject.ObjCode))
                return;

            // The element type chooses both the operation code and the target object type key.
            int gnTypeId = GnDV.GetGnType();
            string operationCode = ZenviVoGnOperationsRegistrar.GetEditPropertiesOperationCode((ZENVIVOGnTypes)gnTypeId);

            // Set before the operation starts and reset in finally, so an exception during the
            // save cannot leave the control unable to save again.
            _isSavingPropertyChanges = true;
            try
            {
                ZenviVoOperationManager manager = new ZenviVoOperationManager(
                    Globals.ThisAddIn.RepositoryDev.registryOperations,
                    (IMShOperationUiService)null,
                    Globals.ThisAddIn.RepositoryDev);

                ZenviVoOperationTarget target = new ZenviVoOperationTarget
                {
                    ObjectType = ZenviVoGnOperationsRegistrar.GetObjectTypeKey((ZENVIVOGnTypes)gnTypeId),
                    ObjectId = sourceObject.ObjCode,
                    Scope = ZenviVoOperationTargetScope.WholeObject
                };

                // The whole source object is serialised, not just the properties the grid shows.
                JObject payload = new JObject
                {
                    ["objectProperties"] = JToken.FromObject(sourceObject)
                };

                ZenviVoOperationResult result = manager.StartFromUi(
                    operationCode,
                    target,
                    payload,
                    "UI",
                    (string)null);

                // On success the flag is cleared first, then GnDV is replaced by the repository
                // copy, so the grid rebinding at the end shows the stored values.
                if (result != null && result.Success && !result.IsCancelled)
                {
                    _hasPendingPropertyChanges = false;
                    ReloadCurrentGnValue();

                    // A tree-node refresh is the fallback when no ancestor handles the result.
                    bool resultHandledByParent = NotifyDevelopmentOperationUiResult(operationCode, result);
                    if (!resultHandledByParent)
                        RefreshDevelopmentGnTreeNode(GnDV != null ? GnDV.GetGnCode() : null);

                    RefreshPropertyGrid();
                    return;
                }

                // A failure that was not cancelled shows ErrorText, or Message when ErrorText is
                // blank. The pending flag stays set, so a later focus loss or commit tries again;
                // a cancelled or null result shows nothing and also stays pending.
                if (result != null && !result.IsCancelled)
                {
                    ZenviVoError error = new ZenviVoError();
                    error.ErrCode = -1;
                    error.ErrMessage = !string.IsNullOrWhiteSpace(result.ErrorText)
                        ? result.ErrorText
                        : result.Message;
                    ZenviVoMessage.ZenviVoError(error, "ERROR");
                }
            }
            finally
            {
                _isSavingPropertyChanges = false;
            }
        }
        /// <summary>
        /// Looks for the first repository value whose code matches, ignoring case. If the code is
        /// blank, any link in the repository chain is null, or nothing matches, GnDV stays as it
        /// was.
        /// </summary>
        private void ReloadCurrentGnValue()
        {
            string gnCode = GnDV != null ? GnDV.GetGnCode() : null;
            if (string.IsNullOrWhiteSpace(gnCode) || Globals.ThisAddIn == null || Globals.ThisAddIn.RepositoryDev == null || Globals.ThisAddIn.RepositoryDev.Model == null || Globals.ThisAddIn.RepositoryDev.Model.General == null)
                return;

            foreach (ZenviVoDicValue value in Globals.ThisAddIn.RepositoryDev.Model.General.Values)
            {
                if (value != null && string.Equals(value.GetGnCode(), gnCode, StringComparison.OrdinalIgnoreCase))
                {
                    GnDV = value;
                    break;
                }
            }
        }

        private bool NotifyDevelopmentOperationUiResult(string operationCode, ZenviVoOperationResult result)
        {
            if (result == null || IsDisposed)
                return false;

            // The walk goes from this control up through its parents. The first control that
            // declares HandleDevelopmentOperationUiResult(string, ZenviVoOperationResult), public
            // or not, handles the result. Renaming that method or changing its parameters silently
            // falls back to the tree refresh.
            for (Control current = this; current != null; current = current.Parent)
            {
                if (TryInvokeDevelopmentOperationUiResult(current, operationCode, result))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The method is matched by exact parameter types among instance members. Invoking it
        /// counts as handled whatever it does; an exception it throws reaches the caller wrapped in
        /// TargetInvocationException.
        /// </summary>
        private static bool TryInvokeDevelopmentOperationUiResult(object target, string operationCode, ZenviVoOperationResult result)
        {
            if (target == null || string.IsNullOrWhiteSpace(operationCode) || result == null)
                return false;

            Type targetType = target.GetType();
            System.Reflection.MethodInfo method = targetType.GetMethod(
                "HandleDevelopmentOperationUiResult",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public,
                null,
                new Type[] { typeof(string), typeof(ZenviVoOperationResult) },
                null);

            if (method == null)
                return false;

            method.Invoke(target, new object[] { operationCode, result });
            return true;
        }

        /// <summary>
        /// Walks from this control up its parents, looking for a DevelopmentGnTreeView member with
        /// a GnNodeRefresh(string) method, and stops at the first that is invoked; if none is found
        /// nothing happens.
        /// </summary>
        private void RefreshDevelopmentGnTreeNode(string gnCode)
        {
            if (string.IsNullOrWhiteSpace(gnCode) || IsDisposed)
                return;

            for (Control current = this; current != null; current = current.Parent)
            {
                object treeView = TryGetObjectMemberValue(current, "DevelopmentGnTreeView");
                if (TryInvokeGnNodeRefresh(treeView, gnCode))
                    return;
            }
        }

        /// <summary>
        /// An instance property is tried before a field, both matched ignoring case; a property
        /// without a getter falls through to the field lookup.
        /// </summary>
        private static object TryGetObjectMemberValue(object source, string memberName)
        {
            if (source == null || string.IsNullOrWhiteSpace(memberName))
                return null;

            Type type = source.GetType();
            System.Reflection.PropertyInfo property = type.GetProperty(
                memberName,
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.IgnoreCase);

            if (property != null && property.CanRead)
                return property.GetValue(source, null);

            System.Reflection.FieldInfo field = type.GetField(
                memberName,
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.IgnoreCase);

            if (field != null)
                return field.GetValue(source);

            return null;
        }

        private static bool TryInvokeGnNodeRefresh(object target, string gnCode)
        {
            if (target == null || string.IsNullOrWhiteSpace(gnCode))
                return false;

            Type targetType = target.GetType();
            System.Reflection.MethodInfo method = targetType.GetMethod(
                "GnNodeRefresh",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public,
                null,
                new Type[] { typeof(string) },
                null);

            if (method == null)
                return false;

            method.Invoke(target, new object[] { gnCode });
            return true;
        }

        /// <summary>
        /// The grid holds either a wrapper or a raw object; anything else yields null, and the save
        /// then stops.
        /// </summary>
        private static ZenviVoObjectAttributeHierarchy ExtractPropertyGridSourceObject(object selectedObject)
        {
            IFilteredPropertyGridObject wrapper = selectedObject as IFilteredPropertyGridObject;
            if (wrapper != null)
                return wrapper.SourceObject;

            return selectedObject as ZenviVoObjectAttributeHierarchy;
        }

        public void SetObjectForHierAttrPropertyGrid(ZenviVoDicValue GnDV)
        {
            SetObjectForHierAttrPropertyGrid(GnDV != null ? GnDV.ObjectAttributeHierarchy : null);
        }

        /// <summary>
        /// The updating flag brackets the assignment, and finally clears it even on the early
        /// return for null.
        /// </summary>
        public void SetObjectForHierAttrPropertyGrid(ZenviVoObjectAttributeHierarchy Obj)
        {
            _isUpdatingPropertyGrid = true;

            try
            {
                if (Obj == null)
                {
                    GnPropertyGrid.SelectedObject = null;
                    return;
                }

                // Any type other than the two wrapped ones leaves the grid empty.
                if (Obj.GnType == Convert.ToInt16(ZENVIVOGnTypes.DicAttribute))
                {
                    GnPropertyGrid.SelectedObject = new DicAttributePropertyGridWrapper(Obj);
                }
                else if (Obj.GnType == Convert.ToInt16(ZENVIVOGnTypes.UserHierarchy))
                {
                    GnPropertyGrid.SelectedObject = new UserHierarchyPropertyGridWrapper(Obj);
                }
                else
                    GnPropertyGrid.SelectedObject = null;
            }
            finally
            {
                _isUpdatingPropertyGrid = false;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The description control is docked Top at 184 pixels and the split container fills the
        /// rest, with operations above and the grid below. The description control is added after
        /// the Fill container, so its Top dock is laid out first.
        /// </summary>
        private void InitializeComponent()
        {
            DescPropertiesAvailableOperations = new AvailableOperations();
            DescPropertiesGnDescriptionControl = new GnDescriptionControl();
            GnOperPropSplitContainer = new SplitContainer();
            GnPropertyGrid = new PropertyGrid();
            ((ISupportInitialize)GnOperPropSplitContainer).BeginInit();
            GnOperPropSplitContainer.Panel1.SuspendLayout();
            GnOperPropSplitContainer.Panel2.SuspendLayout();
            GnOperPropSplitContainer.SuspendLayout();
            SuspendLayout();
            // 
            // DescPropertiesAvailableOperations
            // 
            DescPropertiesAvailableOperations.Dock = DockStyle.Fill;
            DescPropertiesAvailableOperations.Location = new Point(0, 0);
            DescPropertiesAvailableOperations.Name = "DescPropertiesAvailableOperations";
            DescPropertiesAvailableOperations.Size = new Size(771, 162);
            DescPropertiesAvailableOperations.TabIndex = 1;
            // 
            // DescPropertiesGnDescriptionControl
            // 
            DescPropertiesGnDescriptionControl.Dock = DockStyle.Top;
            DescPropertiesGnDescriptionControl.ExistingFormulaIdentifiers = null;
            DescPropertiesGnDescriptionControl.Font = new Font("Segoe UI", 9F);
            DescPropertiesGnDescriptionControl.FormulaIdentMaxLength = 20;
            DescPropertiesGnDescriptionControl.Location = new Point(0, 0);
            DescPropertiesGnDescriptionControl.Margin = new Padding(0);
            DescPropertiesGnDescriptionControl.MinimumSize = new Size(360, 184);
            DescPropertiesGnDescriptionControl.Name = "DescPropertiesGnDescriptionControl";
            DescPropertiesGnDescriptionControl.Padding = new Padding(4);
            DescPropertiesGnDescriptionControl.Size = new Size(771, 184);
            DescPropertiesGnDescriptionControl.TabIndex = 0;
            // 
            // GnOperPropSplitContainer
            // 
            GnOperPropSplitContainer.Dock = DockStyle.Fill;
            GnOperPropSplitContainer.Location = new Point(0, 184);
            GnOperPropSplitContainer.Name = "GnOperPropSplitContainer";
            GnOperPropSplitContainer.Orientation = Orientation.Horizontal;
            GnOperPropSplitContainer.Panel1.Controls.Add(DescPropertiesAvailableOperations);
            GnOperPropSplitContainer.Panel2.Controls.Add(GnPropertyGrid);
            GnOperPropSplitContainer.Size = new Size(771, 409);
            GnOperPropSplitContainer.SplitterDistance = 162;
            GnOperPropSplitContainer.TabIndex = 2;
            // 
            // GnPropertyGrid
            // 
            GnPropertyGrid.Dock = DockStyle.Fill;
            GnPropertyGrid.Location = new Point(0, 0);
            GnPropertyGrid.Name = "GnPropertyGrid";
            GnPropertyGrid.Size = new Size(771, 243);
            GnPropertyGrid.TabIndex = 0;
            // 
            // GnDescProperties
            // 
            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(GnOperPropSplitContainer);
            Controls.Add(DescPropertiesGnDescriptionControl);
            Name = "GnDescProperties";
            Size = new Size(771, 593);
            GnOperPropSplitContainer.Panel1.ResumeLayout(false);
            GnOperPropSplitContainer.Panel2.ResumeLayout(false);
            ((ISupportInitialize)GnOperPropSplitContainer).EndInit();
            GnOperPropSplitContainer.ResumeLayout(false);
            ResumeLayout(false);
        }

        /// <summary>
        /// Grid view for dictionary attributes: only these five properties of the source object are
        /// shown, matched ignoring case; a name with no matching property is simply skipped.
        /// </summary>
        private sealed class DicAttributePropertyGridWrapper : GnPropertyGridObjectWrapper
        {
            private static readonly string[] _allowedPropertyNames = new string[]
            {
                "ObjectValType",
                "ObjTableName",
                "ObjFieldName",
                "WebResponseFieldName",
                "WebResponsePrefix"
            };

            public DicAttributePropertyGridWrapper(ZenviVoObjectAttributeHierarchy sourceObject)
                : base(sourceObject)
            {
            }

            protected override string[] AllowedPropertyNames
            {
                get { return _allowedPropertyNames; }
            }
        }

        /// <summary>
        /// Grid view for user hierarchies: the dictionary attribute list plus the sort-number
        /// fields.
        /// </summary>
        private sealed class UserHierarchyPropertyGridWrapper : GnPropertyGridObjectWrapper
        {
            private static readonly string[] _allowedPropertyNames = new string[]
            {
                "ObjectValType",
                "ObjTableName",
                "ObjFieldName",
                "SortNumbFieldName",
                "SortNumbFieldType",
                "WebResponseFieldName",
                "WebResponseFieldNameSNumb",
                "WebResponsePrefix"
            };

            public UserHierarchyPropertyGridWrapper(ZenviVoObjectAttributeHierarchy sourceObject)
                : base(sourceObject)
            {
            }

            protected override string[] AllowedPropertyNames
            {
                get { return _allowedPropertyNames; }
            }
        }

        /// <summary>
        /// Gives the save path the underlying object whichever wrapper is bound.
        /// </summary>
        private interface IFilteredPropertyGridObject
        {
            ZenviVoObjectAttributeHierarchy SourceObject { get; }
        }

        /// <summary>
        /// PropertyGrid reads members through ICustomTypeDescriptor. Every call is forwarded to the
        /// source object's own type information, except the property list, which is filtered.
        /// GetPropertyOwner returns the source, so values typed into the grid are written straight
        /// into that object.
        /// </summary>
        private abstract class GnPropertyGridObjectWrapper : ICustomTypeDescriptor, IFilteredPropertyGridObject
        {
            /// <summary>
            /// Identity fields never shown. Exclusion is checked before the allow list, so a name
            /// in both lists stays hidden.
            /// </summary>
            private static readonly HashSet<string> _excludedPropertyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "ObjCode",
                "ObjName",
                "DicCode",
                "FormulaIdent",
                "ObjFullName",
                "ObjType",
                "GnType"
            };

            private readonly ZenviVoObjectAttributeHierarchy _sourceObject;

            protected GnPropertyGridObjectWrapper(ZenviVoObjectAttributeHierarchy sourceObject)
            {
                _sourceObject = sourceObject;
            }

            public ZenviVoObjectAttributeHierarchy SourceObject
            {
                get { return _sourceObject; }
            }

            protected abstract string[] AllowedPropertyNames { get; }

            public AttributeCollection GetAttributes()
            {
                return TypeDescriptor.GetAttributes(_sourceObject, true);
            }

            public string GetClassName()
            {
                return TypeDescriptor.GetClassName(_sourceObject, true);
            }

            public string GetComponentName()
            {
                return TypeDescriptor.GetComponentName(_sourceObject, true);
            }

            public TypeConverter GetConverter()
            {
                return TypeDescriptor.GetConverter(_sourceObject, true);
            }

            public EventDescriptor GetDefaultEvent()
            {
                return TypeDescriptor.GetDefaultEvent(_sourceObject, true);
            }

            public PropertyDescriptor GetDefaultProperty()
            {
                return TypeDescriptor.GetDefaultProperty(_sourceObject, true);
            }

            public object GetEditor(Type editorBaseType)
            {
                return TypeDescriptor.GetEditor(_sourceObject, editorBaseType, true);
            }

            public EventDescriptorCollection GetEvents(Attribute[] attributes)
            {
                return TypeDescriptor.GetEvents(_sourceObject, attributes, true);
            }

            public EventDescriptorCollection GetEvents()
            {
                return TypeDescriptor.GetEvents(_sourceObject, true);
            }

            /// <summary>
            /// The attribute filter passed by the grid is not applied; both overloads return the
            /// same list.
            /// </summary>
            public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
            {
                return BuildFilteredProperties();
            }

            public PropertyDescriptorCollection GetProperties()
            {
                return BuildFilteredProperties();
            }

            public object GetPropertyOwner(PropertyDescriptor pd)
            {
                return _sourceObject;
            }

            /// <summary>
            /// For each descriptor of the source type: skip excluded names, skip names not in the
            /// allow list, skip names already added. The result follows the source type's
            /// descriptor order, not the order of the allow list.
            /// </summary>
            private PropertyDescriptorCollection BuildFilteredProperties()
            {
                List<PropertyDescriptor> properties = new List<PropertyDescriptor>();
                HashSet<string> addedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                HashSet<string> allowedNames = AllowedPropertyNames == null
                    ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                    : new HashSet<string>(AllowedPropertyNames, StringComparer.OrdinalIgnoreCase);

                PropertyDescriptorCollection rawProperties = TypeDescriptor.GetProperties(_sourceObject, true);

                for (int i = 0; i < rawProperties.Count; i++)
                {
                    PropertyDescriptor property = rawProperties[i];
                    if (property == null)
                        continue;

                    if (_excludedPropertyNames.Contains(property.Name))
                        continue;

                    if (!allowedNames.Contains(property.Name))
                        continue;

                    if (!addedNames.Add(property.Name))
                        continue;

                    properties.Add(property);
                }

                // The collection is read-only as a list; the properties in it stay editable.
                return new PropertyDescriptorCollection(properties.ToArray(), true);
            }
        }
    }
}

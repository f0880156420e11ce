/*
 * Shows one task dictionary value in a WinForms control made of three parts: a description panel,
 * a list of available operations and a property grid for the task's action settings. Control_Set
 * stores the model and the value, filling in or padding the value's arrays, and RefreshControls
 * then passes them to the child controls and rebuilds the grid. The grid shows the
 * ZenvivoTaskAction through a type-descriptor wrapper that exposes only the properties allowed for
 * the action's GnType. Grid edits change the action object directly and only raise a pending flag.
 * The pending changes are sent as an edit-properties operation when focus leaves the grid or when
 * CommitPendingChangesBeforeDevelopmentToolStripAction is called. After a successful save the
 * value is re-read from the repository and parent controls, found by reflection, are told about
 * the result.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Reflection;
using ElveBex.GeneralObjects;
using ElveBex.DraroTro;
using ElveBex.ZENVIVONavigator.GnDescription;
using Newtonsoft.Json.Linq;

namespace ElveBex.ZENVIVONavigator.GnTask
{
	public class GnTaskControl : UserControl
	{
		private AvailableOperations TaskAvailableOperations;
		private GnDescriptionControl TaskGnDescriptionControl;
		private PropertyGrid TaskActionPropertyGrid;
		private SplitContainer TaskSplitContainer;
		private IContainer components=null;

		/// <summary>
		/// Only a real change runs RefreshControls, so assigning the current value does not rebuild
		/// the child controls or the grid.
		/// </summary>
		public bool EditMode 
		{ 
			get { return (_editMode); }
			set { if (_editMode == value) return; _editMode = value; RefreshControls(); }
		}

		/// <summary>
		/// After Control_Set this is non-null, because EnsureGnValue creates a value when none is
		/// given; ReloadCurrentGnValue may later swap it for the repository's instance.
		/// </summary>
		private ZenviVoDicValue GnDV=null;

		private bool _editMode=false;
		private ZenviVoFullModel FModel;

		/// <summary>
		/// Raised while SelectedObject is being replaced, so change events fired during that swap
		/// are not counted as user edits.
		/// </summary>
		private bool _isUpdatingTaskActionPropertyGrid=false;
		/// <summary>
		/// Raised for the whole save, so a focus event that arrives while the operation runs cannot
		/// start a second save.
		/// </summary>
		private bool _isSavingTaskActionProperties=false;
		/// <summary>
		/// Set by grid edits and cleared by a successful save or by Control_Set; no save is
		/// attempted while it is false.
		/// </summary>
		private bool _hasPendingTaskActionPropertyChanges=false;

		/// <summary>
		/// Keeps a typed reference to the action, so the save path can get the ZenvivoTaskAction
		/// back from SelectedObject.
		/// </summary>
		private sealed class TaskActionPropertyGridWrapper:TaskActionPropertyGridObjectWrapper
		{
			public TaskActionPropertyGridWrapper(ZenvivoTaskAction sourceObject,int gnType):base(sourceObject,gnType)
			{
				SourceObject=sourceObject;
			}
			public ZenvivoTaskAction SourceObject
			{
				get;
				private set;
			}
		}

		/// <summary>
		/// PropertyGrid asks an ICustomTypeDescriptor for its metadata; every member here forwards
		/// to TypeDescriptor for the source object, and only GetProperties filters the result.
		/// </summary>
		private abstract class TaskActionPropertyGridObjectWrapper:ICustomTypeDescriptor
		{
			/// <summary>
			/// Removed for every GnType, even if a per-type allowed list named one of them.
			/// </summary>
			private static readonly HashSet<string> HiddenPropertyNames=new HashSet<string>(StringComparer.OrdinalIgnoreCase)
			{
				"ObjCode",
				"ObjName",
				"ObjFullName",
				"ObjType",
				"GnType",
				"FormulaIdent",
				"DicCode"
			};

			/// <summary>
			/// Allowed property names per GnType, with keys that match the cases in
			/// IsTaskActionPropertyGridSupported; a GnType with no entry here gets an empty set, so
			/// the grid lists nothing.
			/// </summary>
			private static readonly Dictionary<int,HashSet<string>> AllowedPropertyNamesByGnType=
				new Dictionary<int,HashSet<string>>
			{
				{
					(int)ZENVIVOGnTypes.Task_Load_BdTable,CreatePropertyNameSet(new[]
					{
						"TableName",
						"DtDbConnectionCode",
						"VersionFieldName",
						"TskActnFieldName",
						"IsMeasMapping",
						"IsLog",
						"IsClean",
						"TskActnFieldScenId",
						"TskActnFieldScenName",
						"TskActnFieldScenDeleted",
						"TskActnTableScen",
						"IsRecalc"
					})
				},
				{
					(int)ZENVIVOGnTypes.Task_Load_BdTable_ByArea,CreatePropertyNameSet(new[]
					{
						"TableName",
						"DtDbConnectionCode",
						"VersionFieldName",
						"TskActnFieldName",
						"AreaFieldName",
						"IsNullValue",
						"IsMeasMapping",
						"IsLog",
						"TskActnFieldScenId",
						"TskActnFieldScenName",
						"TskActnFieldScenDeleted",
						"TskActnTableScen",
						"IsRecalc"
					})
				},
				{
					(int)ZENVIVOGnTypes.Task_Load_XlTable,CreatePropertyNameSet(new[]
					{
						"IsNullValue",
						"IsLog",
						"IsWebPy",
						"PyWebResPrgName",
						"OutFile",
						"InFile",
						"TxtEncoding",
						"IsRecalc"
					})
				},
				{
					(int)ZENVIVOGnTypes.Task_Load_WebResource,CreatePropertyNameSet(new[]
					{
						"VersionFieldName",
						"TskActnFieldName",
						"IsMeasMapping",
						"IsLog",
						"IsClean",
						"ResourceAddress1",
						"ResourceAddress2ForFltr",
						"ResourceAddress3WrkBkFltr",
						"ResourceAddress4",
						"ForResourceDicIdnt",
						"WebResponseTableVal",
						"IsRecalc"
					})
				},
				{
					(int)ZENVIVOGnTypes.Task_Load_WebResponse,CreatePropertyNameSet(new[]
					{
						"VersionFieldName",
						"TskActnFieldName",
						"IsNullValue",
						"IsMeasMapping",
						"IsLog",
						"ResourceAddress1",
						"WebResponseTableVal",
						"WebResponseInitJson",
						"IsRecalc"
					})
				},
				{
					(int)ZENVIVOGnTypes.Task_Load_WebResLoadDataSet,CreatePropertyNameSet(new[]
					{
						"IsLog",
						"IsRecalc"
					})
				},
				{
					(int)ZENVIVOGnTypes.Task_Load_TxtFile,CreatePropertyNameSet(new[]
					{
						"IsMeasMapping",
						"IsLog",
						"IsClean",
						"InFile",
						"FlDataFormat",
						"SepFixWidth",
						"IsFieldsFirstRow",
						"TxtEncoding",
						"IsRecalc"
					})
				},
				{
					(int)ZENVIVOGnTypes.Task_Export_TxtFile,CreatePropertyNameSet(new[]
					{
						"IsMeasMapping",
						"IsLog",
						"OutFile",
						"FlDataFormat",
						"SepFixWidth",
						"IsFieldsFirstRow",
						"TxtEncoding",
						"IsRecalc"
					})
				},
				{
					(int)ZENVIVOGnTypes.Task_Load_XlTableSheet,CreatePropertyNameSet(new[]
					{
						"IsMeasMapping",
						"IsLog",
						"IsClean",
						"InFile",
						"IsFieldsFirstRow",
						"TxtEncoding",
						"IsRecalc"
					})
				}
			};

			protected TaskActionPropertyGridObjectWrapper(object sourceObject,int gnType)
			{
				SourceObjectUntyped=sourceObject;
				GnType=gnType;
			}

			protected object SourceObjectUntyped
			{
				get;
				private set;
			}

			protected int GnType
			{
				get;
				private set;
			}

			private static HashSet<string> CreatePropertyNameSet(params string[] propertyNames)
			{
				// A null array gives an empty set; names are compared without regard to case, so
				// "islog" matches "IsLog".
				return new HashSet<string>(propertyNames??new string[0],StringComparer.OrdinalIgnoreCase);
			}

			public AttributeCollection GetAttributes()
			{
				// The true argument makes TypeDescriptor skip any custom type descriptor and read
				// the source's own metadata.
				return TypeDescriptor.GetAttributes(SourceObjectUntyped,true);
			}

			public string GetClassName()
			{
				return TypeDescriptor.GetClassName(SourceObjectUntyped,true);
			}

			public string GetComponentName()
			{
				return TypeDescriptor.GetComponentName(SourceObjectUntyped,true);
			}

			public TypeConverter GetConverter()
			{
				return TypeDescriptor.GetConverter(SourceObjectUntyped,true);
			}

			public EventDescriptor GetDefaultEvent()
			{
				return TypeDescriptor.GetDefaultEvent(SourceObjectUntyped,true);
			}

			public PropertyDescriptor GetDefaultProperty()
			{
				return TypeDescriptor.GetDefaultProperty(SourceObjectUntyped,true);
			}

			public object GetEditor(Type editorBaseType)
			{
				return TypeDescriptor.GetEditor(SourceObjectUntyped,editorBaseType,true);
			}

			public EventDescriptorCollection GetEvents(Attribute[] attributes)
			{
				return TypeDescriptor.GetEvents(SourceObjectUntyped,attributes,true);
			}

			public EventDescriptorCollection GetEvents()
			{
				return TypeDescriptor.GetEvents(SourceObjectUntyped,true);
			}

			/// <summary>
			/// Descriptors come from the source object's type, so they must get and set values on
			/// the source. Grid edits therefore change the ZenvivoTaskAction itself.
			/// </summary>
			public object GetPropertyOwner(PropertyDescriptor pd)
			{
				return SourceObjectUntyped;
			}

			public PropertyDescriptorCollection GetProperties()
			{
				return GetProperties(null);
			}

			/// <summary>
			/// The attributes argument is not used. A property is kept only when it is not hidden
			/// and appears in the type's allowed list; for Task_Load_WebResLoadDataSet that leaves
			/// at most IsLog and IsRecalc.
			/// </summary>
			public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
			{
				PropertyDescriptorCollection baseProperties=TypeDescriptor.GetProperties(SourceObjectUntyped,true);
				List<PropertyDescriptor> visibleProperties=new List<PropertyDescriptor>();
				HashSet<string> allowedPropertyNames;
				if(!AllowedPropertyNamesByGnType.TryGetValue(GnType,out allowedPropertyNames))
				{
					allowedPropertyNames=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				}

				foreach(PropertyDescriptor propertyDescriptor in baseProperties.Cast<PropertyDescriptor>())
				{
					if(HiddenPropertyNames.Contains(propertyDescriptor.Name))
					{
						continue;
					}

					if(!allowedPropertyNames.Contains(propertyDescriptor.Name))
					{
						continue;
					}

					visibleProperties.Add(propertyDescriptor);
				}

				// The true argument makes the returned collection read-only.
				return new PropertyDescriptorCollection(visibleProperties.ToArray(),true);
			}
		}

		public GnTaskControl(ZenviVoFullModel FModel, bool EditMode = true, ZenviVoDicValue GnDV = null)
		{
			// Must come first, because the grid whose events are subscribed next is created here.
			InitializeComponent();

			SubscribeTaskActionPropertyGridEvents();
			Control_Set(FModel, EditMode, GnDV);
		}

        /// <summary>
        /// Writes _editMode to the field rather than through EditMode, so RefreshControls runs
        /// exactly once; clearing the pending flag drops unsaved grid edits of the previous value
        /// without saving them.
        /// </summary>
        public void Control_Set(ZenviVoFullModel FModel, bool EditMode = true, ZenviVoDicValue GnDV = null)
		{
			this.FModel=FModel;
			this.GnDV=EnsureGnValue(GnDV);
			_editMode=EditMode;
			_hasPendingTaskActionPropertyChanges=false;
			RefreshControls();
		}

		public void GnTaskControl_Set(bool EditMode = true, ZenviVoDicValue GnDV = null)
		{
			// Keeps the model passed earlier and replaces only the mode and the value.
			Control_Set(FModel, EditMode, GnDV);
		}

		private void SubscribeTaskActionPropertyGridEvents()
		{
			// Removing each handler before adding it keeps one subscription per event even if this
			// runs more than once.
			TaskActionPropertyGrid.PropertyValueChanged -= TaskActionPropertyGrid_PropertyValueChanged;
			TaskActionPropertyGrid.PropertyValueChanged += TaskActionPropertyGrid_PropertyValueChanged;
			TaskActionPropertyGrid.Leave -= TaskActionPropertyGrid_Leave;
			TaskActionPropertyGrid.Leave += TaskActionPropertyGrid_Leave;
			TaskActionPropertyGrid.LostFocus -= TaskActionPropertyGrid_LostFocus;
			TaskActionPropertyGrid.LostFocus += TaskActionPropertyGrid_LostFocus;
		}

		private void RefreshControls()
		{
			// The description panel and the operations list are refreshed before the grid, which
			// is rebuilt last from the same GnDV.
			ZenviVoObject descriptionObject = GetDescriptionObject();
			TaskGnDescriptionControl.InitializeFromObject(FModel, descriptionObject, _editMode);
			TaskGnDescriptionControl.SetEditableMode(_editMode);
			TaskGnDescriptionControl.TrySyncEditableModeFromParent();
			TaskAvailableOperations.AvailableOperationsRefresh(GnDV);
			RefreshTaskActionPropertyGrid();
		}

		/// <summary>
		/// Refresh the action property grid without saving changes to database.
		/// </summary>
		private void RefreshTaskActionPropertyGrid()
		{
			bool editSupported=IsTaskActionPropertyGridSupported(GnDV);
			// Unsupported types hide the grid; supported types outside edit mode show it disabled,
			// so it is read-only.
			TaskActionPropertyGrid.Visible=editSupported;
			TaskActionPropertyGrid.Enabled=editSupported&&_editMode;
			TaskActionPropertyGrid.ToolbarVisible=true;
			TaskActionPropertyGrid.HelpVisible=true;

			if(!editSupported)
			{
				TaskActionPropertyGrid.SelectedObject=null;
				return;
			}

			SetObjectForTaskActionPropertyGrid(GnDV);
		}

		private ZenviVoDicValue EnsureGnValue(ZenviVoDicValue source)
		{
			if(source==null)
			{
				source=new ZenviVoDicValue();
				// A new value gets a temporary code from the add-in's sequence and GnType Task.
				source.ValCode=Convert.ToString(Globals.ThisAddIn.GetTemporySequenceForObject());
				// AttrVals is sized to EndDummy, so every ZENVIVODicAttrNames index below it can
				// be read without a range check.
				source.AttrVals=new object[(int)ZENVIVODicAttrNames.EndDummy];
				source.HierLinks=new (bool, string, long)[0];
				source.AttrVals[(int)ZENVIVODicAttrNames.GnType]=Convert.ToInt16(ZENVIVOGnTypes.Task);
			}
			else
			{
				//оберегаемся от укороченных/пустых массивов
				if(source.AttrVals==null||source.AttrVals.Length<(int)ZENVIVODicAttrNames.EndDummy)
				{
					// Existing entries are kept at their indexes; for example, an array of 3 items
					// is copied into the first 3 slots and the remaining slots stay null.
					object[] oldValues=source.AttrVals;
					source.AttrVals=new object[(int)ZENVIVODicAttrNames.EndDummy];
					if(oldValues!=null)Array.Copy(oldValues,source.AttrVals,Math.Min(oldValues.Length,source.AttrVals.Length));
				}
				if(source.HierLinks==null)source.HierLinks=new (bool, string, long)[0];
			}
			return source;
		}

		private static bool IsTaskActionPropertyGridSupported(ZenviVoDicValue value)
		{
			// GnType may be stored as any type; it is turned into a string and parsed, so a short
			// 5 and the string "5" both pass, while a non-numeric value means unsupported.
			if(value==null||value.AttrVals==null||value.AttrVals.Length<=(int)ZENVIVODicAttrNames.GnType||value.AttrVals[(int)ZENVIVODicAttrNames.GnType]==null)return false;

			int parsedGnType;
			if(!int.TryParse(Convert.ToString(value.AttrVals[(int)ZENVIVODicAttrNames.GnType]),out parsedGnType))return false;

			switch(parsedGnType)
			{
				case (int)ZENVIVOGnTypes.Task_Load_BdTable:
				case (int)ZENVIVOGnTypes.Task_Load_BdTable_ByArea:
				case (int)ZENVIVOGnTypes.Task_Load_XlTable:
				case (int)ZENVIVOGnTypes.Task_Load_WebResource:
				case (int)ZENVIVOGnTypes.Task_Load_WebResponse:
				case (int)ZENVIVOGnTypes.Task_Load_WebResLoadDataSet:
				case (int)ZENVIVOGnTypes.Task_Load_TxtFile:
				case (int)ZENVIVOGnTypes.Task_Export_TxtFile:
				case (int)ZENVIVOGnTypes.Task_Load_XlTableSheet:
					return(true);
				default:
					return(false);
			}
		}

		private ZenviVoObject GetDescriptionObject()
		{
			if(GnDV!=null)return(GnDV.Object);

			//без GnDV описание рисуем как для пустой задачи
			return new ZenviVoObject { ObjCode=null,GnType=Convert.ToInt16(ZENVIVOGnTypes.Task) };
		}

		private void TaskActionPropertyGrid_PropertyValueChanged(object s, PropertyValueChangedEventArgs e)
		{
			// Edits made during a grid rebuild or outside edit mode are ignored; this handler only
			// marks changes as pending and does not save.
			if(_isUpdatingTaskActionPropertyGrid || !_editMode)return;
			if(!IsTaskActionPropertyGridSupported(GnDV))return;

			_hasPendingTaskActionPropertyChanges=true;
		}

		private void TaskActionPropertyGrid_Leave(object sender, EventArgs e)
		{
			// BeginInvoke runs the save after focus has actually moved, so the ContainsFocus test
			// sees where focus went; Leave and LostFocus can both queue a call, and the flags make
			// the later call return once the first has saved.
			BeginInvoke((Action)SaveTaskActionPropertyChangesIfNeededAfterFocusLost);
		}

		private void TaskActionPropertyGrid_LostFocus(object sender, EventArgs e)
		{
			BeginInvoke((Action)SaveTaskActionPropertyChangesIfNeededAfterFocusLost);
		}

		/// <summary>
		/// Synchronously saves pending changes of the property grid and the description control
		/// before a development tool strip action runs.
		/// </summary>
		public void CommitPendingChangesBeforeDevelopmentToolStripAction()
		{
			SaveTaskActionPropertyChangesIfNeeded();
			if(TaskGnDescriptionControl!=null)
			{
				TaskGnDescriptionControl.CommitPendingChangesBeforeDevelopmentToolStripAction();
			}
		}

		private void SaveTaskActionPropertyChangesIfNeededAfterFocusLost()
		{
			// The posted call can run after the control is disposed or after the mode changed, so
			// these states are checked again here.
			if(IsDisposed || !_editMode || _isUpdatingTaskActionPropertyGrid || _isSavingTaskActionProperties)
			{
				return;
			}

			if(!_hasPendingTaskActionPropertyChanges)
			{
				return;
			}

			// Focus went back into the grid, for example into one of its editors, so the save
			// waits for a later focus loss.
			if(TaskActionPropertyGrid.ContainsFocus)
			{
				return;
			}

			SaveTaskActionPropertyChangesIfNeeded();
		}

		/// <summary>
		/// Saves only an action with a non-blank ObjCode. The operation's object type and operation
		/// code come from GnDV's GnType, and the parameters carry the whole action serialized to
		/// JSON under "objectProperties".
		/// </summary>
		private void SaveTaskActionPropertyChangesIfNeeded()
		{
			if(!_editMode || _isUpdatingTaskActionPropertyGrid || _isSavingTaskActionProperties || !_hasPendingTaskActionPropertyChanges)return;
			if(!IsTaskActionPropertyGridSupported(GnDV))return;

			ZenvivoTaskAction selectedTaskAction=ExtractSelectedTaskActionObject();
			if(selectedTaskAction==null || string.IsNullOrWhiteSpace(selectedTaskAction.ObjCode))
			{
				return;
			}

			int taskTypeValue=GnDV.GetGnType();
			_isSavingTaskActionProperties=true;
			try
			{
				ZenviVoOperationManager operationManager=new ZenviVoOperationManager(
					Globals.ThisAddIn.RepositoryDev.registryOperations,
					null,
					Globals.ThisAddIn.RepositoryDev);
				ZenviVoOperationTarget operationTarget=new ZenviVoOperationTarget
				{
					ObjectType=ZenviVoGnOperationsRegistrar.GetObjectTypeKey((ZENVIVOGnTypes)taskTypeValue),
					ObjectId=selectedTaskAction.ObjCode,
					Scope=ZenviVoOperationTargetScope.WholeObject
				};
				JObject operationParams=new JObject
				{
					["objectProperties"]=JToken.FromObject(selectedTaskAction)
				};

				string editOperationCode=ZenviVoGnOperationsRegistrar.GetEditPropertiesOperationCode((ZENVIVOGnTypes)taskTypeValue);
				ZenviVoOperationResult result=operationManager.StartFromUi(
					editOperationCode,
					operationTarget,
					operationParams,
					"UI",null);

				// On success the order matters: the pending flag is cleared first, then the value
				// is reloaded, so the grid rebuilt last shows the repository's values; if no
				// ancestor handles the result, the tree node is refreshed instead.
				if(result!=null && result.Success && !result.IsCancelled)
				{
					_hasPendingTaskActionPropertyChanges=false;
					ReloadCurrentGnValue();
					if(!NotifyDevelopmentOperationUiResult(editOperationCode,result))RefreshDevelopmentGnTreeNode(GnDV != null ? GnDV.GetGnCode() : null);
					RefreshTaskActionPropertyGrid();

					return;
				}

				// A failure that was not cancelled shows ErrorText, or Message when ErrorText is
				// blank. In every unsuccessful case the pending flag stays set, so the next focus
				// loss tries again.
				if(result != null && !result.IsCancelled)
				{
					ZenviVoError error=new ZenviVoError { ErrCode=-1,ErrMessage=!string.IsNullOrWhiteSpace(result.ErrorText)?result.ErrorText:result.Message };
					ZenviVoMessage.ZenviVoError(error,"ERROR");
				}
			}
			finally
			{
				// Runs even if the operation throws, so later saves are not blocked forever.
				_isSavingTaskActionProperties=false;
			}
		}

		/// <summary>
		/// Re-reads the current gn value from the repository model so the control holds
		/// up-to-date properties after a save operation.
		/// </summary>
		private void ReloadCurrentGnValue()
		{
			string gnCode=GnDV != null ? GnDV.GetGnCode() : null;
			if(string.IsNullOrWhiteSpace(gnCode))
			{
				return;
			}

			if(Globals.ThisAddIn == null || Globals.ThisAddIn.RepositoryDev == null
				|| Globals.ThisAddIn.RepositoryDev.Model == null
				|| Globals.ThisAddIn.RepositoryDev.Model.General == null)
			{
				return;
			}

			// Uses the first value whose code matches without regard to case; if none matches,
			// GnDV stays the old instance.
			foreach(ZenviVoDicValue value in Globals.ThisAddIn.RepositoryDev.Model.General.Values)
			{
				if(value == null)
				{
					continue;
				}
				if(string.Equals(value.GetGnCode(), gnCode, StringComparison.OrdinalIgnoreCase))
				{
					GnDV=value;
					break;
				}
			}
		}

		private bool NotifyDevelopmentOperationUiResult(string operationCode,ZenviVoOperationResult result)
		{
			if(result==null || IsDisposed)
			{
				return false;
			}

			// This walks up the parent chain. The first control with
			// HandleDevelopmentOperationUiResult(string, ZenviVoOperationResult) takes the
			// result. Exceptions from the invoked method arrive wrapped in
			// TargetInvocationException.
			Control current=this;
			while(current!=null)
			{
				if(TryInvokeDevelopmentOperationUiResult(current,operationCode,result))
				{
					return true;
				}
				current=current.Parent;
			}
			// False means no ancestor handled the result, which makes the caller fall back to
			// refreshing the tree node.
			return false;
		}

		private static bool TryInvokeDevelopmentOperationUiResult(object target,string operationCode,ZenviVoOperationResult result)
		{
			if(target==null || string.IsNullOrWhiteSpace(operationCode) || result==null)
			{
				return false;
			}

			// Needs an exact (string, ZenviVoOperationResult) signature; non-public instance
			// methods are found too.
			MethodInfo method=target.GetType().GetMethod(
				"HandleDevelopmentOperationUiResult",
				BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
				null,
				new[] { typeof(string),typeof(ZenviVoOperationResult) },
				null);
			if(method==null)
			{
				return false;
			}

			method.Invoke(target,new object[] { operationCode,result });
			return true;
		}

		/// <summary>
		/// Walks up the parent chain looking for a member named DevelopmentGnTreeView, as a
		/// property or field in any letter case, whose value has GnNodeRefresh(string); it stops at
		/// the first one that is invoked.
		/// </summary>
		private void RefreshDevelopmentGnTreeNode(string gnCode)
		{
			if(string.IsNullOrWhiteSpace(gnCode) || IsDisposed)
			{
				return;
			}

			Control current=this;
			while(current!=null)
			{
				object firstLevelPipeline=TryGetObjectMemberValue(current,"DevelopmentGnTreeView");
				if(TryInvokeGnNodeRefresh(firstLevelPipeline,gnCode))
				{
					return;
				}
				current=current.Parent;
			}
		}

		private static object TryGetObjectMemberValue(object source,string memberName)
		{
			if(source==null || string.IsNullOrWhiteSpace(memberName))
			{
				return null;
			}

			// A readable property is used before a field of the same name.
			PropertyInfo property=source.GetType().GetProperty(
				memberName,
				BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
			if(property != null && property.CanRead)
			{
				return property.GetValue(source,null);
			}

			FieldInfo field=source.GetType().GetField(
				memberName,
				BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
			return field != null ? field.GetValue(source) : null;
		}

		private static bool TryInvokeGnNodeRefresh(object target,string gnCode)
		{
			if(target==null || string.IsNullOrWhiteSpace(gnCode))
			{
				return false;
			}

			MethodInfo method=target.GetType().GetMethod(
				"GnNodeRefresh",
				BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
				null,
				new[] { typeof(string) },
				null);
			if(method==null)
			{
				return false;
			}

			method.Invoke(target,new object[] { gnCode });
			return true;
		}

		public void SetObjectForTaskActionPropertyGrid(ZenviVoDicValue GnDV)
		{
			// A null value or a value with no TaskAction clears the grid.
			SetObjectForTaskActionPropertyGrid(GnDV!=null?GnDV.TaskAction:null);
		}

		public void SetObjectForTaskActionPropertyGrid(ZenvivoTaskAction Obj)
		{
			// Cleared in finally, so the flag also resets on the early return for a null action.
			_isUpdatingTaskActionPropertyGrid=true;
			try
			{
				if(Obj==null)
				{
					TaskActionPropertyGrid.SelectedObject=null;
					return;
				}

				// Uses the action's own GnType, not GnDV's; a value that cannot be converted falls
				// back to 0, and a type with no allowed-list entry shows no properties.
				int parsedGnType=0;
				try
				{
					parsedGnType=Convert.ToInt32(Obj.GnType);
				}
				catch
				{
					parsedGnType=0;
				}

				TaskActionPropertyGrid.SelectedObject=new TaskActionPropertyGridWrapper(Obj,parsedGnType);
			}
			finally
			{
				_isUpdatingTaskActionPropertyGrid=false;
			}
		}

		private ZenvivoTaskAction ExtractSelectedTaskActionObject()
		{
			// A plain ZenvivoTaskAction set as SelectedObject by an outside caller is also
			// accepted.
			TaskActionPropertyGridWrapper selectedWrapper=TaskActionPropertyGrid.SelectedObject as TaskActionPropertyGridWrapper;
			if(selectedWrapper!=null)return selectedWrapper.SourceObject;

			return TaskActionPropertyGrid.SelectedObject as ZenvivoTaskAction;
		}

		protected override void Dispose(bool disposing)
		{
			if(disposing && components!=null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The split container is added before the description control, so the top-docked
		/// description takes its strip first and the fill-docked container gets the remaining area,
		/// with the operations list above the grid.
		/// </summary>
		private void InitializeComponent()
		{
			TaskAvailableOperations=new AvailableOperations();
			TaskGnDescriptionControl=new GnDescriptionControl();
			TaskActionPropertyGrid=new PropertyGrid();
			TaskSplitContainer=new SplitContainer();
			((ISupportInitialize)TaskSplitContainer).BeginInit();
			TaskSplitContainer.Panel1.SuspendLayout();
			TaskSplitContainer.Panel2.SuspendLayout();
			TaskSplitContainer.SuspendLayout();
			SuspendLayout();

			//TaskAvailableOperations
			TaskAvailableOperations.Dock=DockStyle.Fill;
			TaskAvailableOperations.Location=new Point(0,0);
			TaskAvailableOperations.Name="TaskAvailableOperations";
			TaskAvailableOperations.Size=new Size(760,92);
			TaskAvailableOperations.TabIndex=2;

			//TaskGnDescriptionControl
			TaskGnDescriptionControl.Dock=DockStyle.Top;
			TaskGnDescriptionControl.ExistingFormulaIdentifiers=null;
			TaskGnDescriptionControl.Font=new Font("Segoe UI",9f);
			TaskGnDescriptionControl.FormulaIdentMaxLength=20;
			TaskGnDescriptionControl.Location=new Point(0,0);
			TaskGnDescriptionControl.Margin=new Padding(0);
			TaskGnDescriptionControl.MinimumSize=new Size(360,184);
			TaskGnDescriptionControl.Name="TaskGnDescriptionControl";
			TaskGnDescriptionControl.Padding=new Padding(4);
			TaskGnDescriptionControl.Size=new Size(760,184);
			TaskGnDescriptionControl.TabIndex=0;

			//TaskActionPropertyGrid
			TaskActionPropertyGrid.Dock=DockStyle.Fill;
			TaskActionPropertyGrid.Location=new Point(0,0);
			TaskActionPropertyGrid.Name="TaskActionPropertyGrid";
			TaskActionPropertyGrid.Size=new Size(760,120);
			TaskActionPropertyGrid.TabIndex=1;

			//TaskSplitContainer
			TaskSplitContainer.Dock=DockStyle.Fill;
			TaskSplitContainer.Location=new Point(0,184);
			TaskSplitContainer.Name="TaskSplitContainer";
			TaskSplitContainer.Orientation=Orientation.Horizontal;
			TaskSplitContainer.Panel1.Controls.Add(TaskAvailableOperations);
			TaskSplitContainer.Panel2.Controls.Add(TaskActionPropertyGrid);
			TaskSplitContainer.Size=new Size(760,216);
			TaskSplitContainer.SplitterDistance=92;
			TaskSplitContainer.TabIndex=3;

			//GnTaskControl
			AutoScaleDimensions=new SizeF(8f,16f);
			AutoScaleMode=AutoScaleMode.Font;
			Controls.Add(TaskSplitContainer);
			Controls.Add(TaskGnDescriptionControl);
			Name="GnTaskControl";
			Size=new Size(760,400);
			TaskSplitContainer.Panel1.ResumeLayout(false);
			TaskSplitContainer.Panel2.ResumeLayout(false);
			((ISupportInitialize)TaskSplitContainer).EndInit();
			TaskSplitContainer.ResumeLayout(false);
			ResumeLayout(false);
		}
	}
}

/*
 * Reflection helpers and dialog launchers for MShGnOperationsRegistrar. They find a WinForms
 * dialog type by its simple name among the loaded assemblies and build it, either through a
 * constructor that fits the arguments or through a parameterless constructor plus an initializer
 * method. The dialog is shown modally, and its results are read back through properties or fields
 * by name. Both Request methods follow that path: look up the object by code, build arguments,
 * create and show the dialog, then return null on success with the configured value in the out
 * parameter, or a Fail/Cancelled result otherwise. Other helpers resolve object codes from the
 * execution context, turn error objects into MShError and failure results, name object types, and
 * hold canonical selection tokens and area-formula regexes.
 */
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElveBex.DraroTro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace ElveBex.GeneralObjects
{
    public static partial class MShGnOperationsRegistrar
    {
        /// <summary>
        /// Scans properties first, then fields, both public and non-public instance members, and
        /// returns the first non-null value whose declared type is MShSelection or derives from it.
        /// A null instance, or no such value, yields null. Reflection does not promise member
        /// order, so when several selection members are set, which one wins is not fixed.
        /// </summary>
        private static MShSelection GetAnySelectionPropertyOrFieldValue(object instance)
        {
            if (instance == null)
            {
                return null;
            }

            var type = instance.GetType();
            foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // Write-only properties are skipped. A readable selection-typed property that is
                // currently null falls through to the next member rather than ending the search.
                if (property == null || !property.CanRead || !typeof(MShSelection).IsAssignableFrom(property.PropertyType))
                {
                    continue;
                }

                if (property.GetValue(instance, null) is MShSelection selection)
                {
                    return selection;
                }
            }

            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field == null || !typeof(MShSelection).IsAssignableFrom(field.FieldType))
                {
                    continue;
                }

                if (field.GetValue(instance) is MShSelection selection)
                {
                    return selection;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns a nullable bool so callers can tell a missing or non-bool member (null) apart
        /// from an actual false, and can supply their own fallback with ??.
        /// </summary>
        private static bool? GetBoolPropertyOrFieldValue(object instance, string memberName)
        {
            if (instance == null || string.IsNullOrWhiteSpace(memberName))
            {
                return null;
            }

            var property = instance.GetType().GetProperty(
                memberName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // If a property of that name exists but its value is not a bool (for example the
            // string "true"), the search continues to a field with the same name instead of giving
            // up.
            if (property != null)
            {
                var propertyValue = property.GetValue(instance, null);
                if (propertyValue is bool result)
                {
                    return result;
                }
            }

            var field = instance.GetType().GetField(
                memberName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
            {
                var fieldValue = field.GetValue(instance);
                if (fieldValue is bool result)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike the bool helper, a found property ends the lookup. If it holds something other
        /// than an MShSelection, the result is null and no field of that name is consulted.
        /// </summary>
        private static MShSelection GetSelectionPropertyOrFieldValue(object instance, string memberName)
        {
            if (instance == null || string.IsNullOrWhiteSpace(memberName))
            {
                return null;
            }

            var property = instance.GetType().GetProperty(
                memberName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property != null)
            {
                return property.GetValue(instance, null) as MShSelection;
            }

            var field = instance.GetType().GetField(
                memberName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return field != null ? field.GetValue(instance) as MShSelection : null;
        }

        /// <summary>
        /// Shows the FieldsMapping dialog for the object with code gnCode and returns the task
        /// action the user configured. Success is a null return with argument set. Any non-null
        /// result (Fail or Cancelled) leaves argument null.
        /// </summary>
        private static MShOperationResult RequestTaskActionFromFieldsMappingDialog(
            string gnCode,
            MSHGnTypes gnType,
            out MshTaskAction argument)
        {
            argument = null;

            var gnValue = FindGeneralValueByCode(gnCode);
            if (gnValue == null)
            {
                return MShOperationResult.Fail("Не найден объект для настройки соответствия с внешними данными.");
            }

            // When the object already carries a TaskAction, that same instance is given the code
            // and type and is handed to the dialog. Otherwise a fresh one is started.
            var taskAction = gnValue.TaskAction ?? new MshTaskAction();
            taskAction.ObjCode = gnCode;
            taskAction.GnType = Convert.ToInt16(gnType);

            string initialInputGnCode = null;
            // For table-data import types, the first hierarchy link may point at an object of type
            // TableData; if so, that table's code becomes a fourth constructor argument. If the
            // linked object is missing or of another type, the three-argument form is used.
            if (IsTableDataImportType(gnType)
                && gnValue.HierLinks != null
                && gnValue.HierLinks.Length > 0
                && !string.IsNullOrWhiteSpace(gnValue.HierLinks[0].Item2))
            {
                var tableGnCode = gnValue.HierLinks[0].Item2;
                var tableDicValue = FindGeneralValueByCode(tableGnCode);
                var tableGnType = GetGnType(tableDicValue);
                if (tableGnType.HasValue && tableGnType.Value == MSHGnTypes.TableData)
                {
                    initialInputGnCode = tableGnCode;
                }
            }

            // TryCreateInstance only accepts constructors with at least as many parameters as
            // arguments, so the four-argument array rules out three-parameter constructors.
            var constructorArguments = initialInputGnCode == null
                ? new object[]
                {
                    Globals.ThisAddIn.RepositoryDev,
                    taskAction,
                    Properties.Settings.Default.Language
                }
                : new object[]
                {
                    Globals.ThisAddIn.RepositoryDev,
                    taskAction,
                    Properties.Settings.Default.Language,
                    initialInputGnCode
                };

            if (!TryCreateDialogForm("FieldsMapping", constructorArguments, out var dialog))
            {
                return MShOperationResult.Fail("Не удалось открыть диалог FieldsMapping для настройки соответствия с внешними данными.");
            }

            using (dialog)
            {
                var dialogResult = dialog.ShowDialog();
                // The dialog's own IsEnter flag decides confirmation when it exists as a bool.
                // Only when it is missing or not a bool does an OK dialog result count as
                // confirmation.
                var isEnter = GetBoolPropertyOrFieldValue(dialog, "IsEnter") ?? dialogResult == DialogResult.OK;
                if (!isEnter)
                {
                    return MShOperationResult.Cancelled("Настройка соответствия с внешними данными отменена пользователем.");
                }

                // TskActn is read as a property or, failing that, a field. A confirmed dialog that
                // leaves it null is reported as a failure, with separate technical and user
                // messages.
                argument = GetPropertyOrFieldValue<MshTaskAction>(dialog, "TskActn");
                if (argument == null)
                {
                    return MShOperationResult.Fail(
                        "Диалог FieldsMapping подтвердил ввод, но не вернул настроенный MshTaskAction (TskActn).",
                        "Ошибка получения результата настройки соответствия с внешними данными.");
                }
            }

            return null;
        }

        /// <summary>
        /// Same contract as RequestTaskActionFromFieldsMappingDialog: a null return means success
        /// with argument set. The object's current MeasCopy, possibly null, is given to the Copy
        /// dialog as its starting profile.
        /// </summary>
        private static MShOperationResult RequestMeasCopyFromCopyDialog(
            string gnCode,
            out MshMeasCopy argument)
        {
            argument = null;

            var gnValue = FindGeneralValueByCode(gnCode);
            if (gnValue == null)
            {
                return MShOperationResult.Fail("Не найден объект для настройки профиля копирования.");
            }

            var sourceMeasCopy = gnValue.MeasCopy;
            if (!TryCreateDialogForm("Copy", new object[]
                {
                    Globals.ThisAddIn.RepositoryDev,
                    sourceMeasCopy
                }, out var dialog))
            {
                return MShOperationResult.Fail("Не удалось открыть диалог Copy для настройки профиля копирования.");
            }

            using (dialog)
            {
                var dialogResult = dialog.ShowDialog();
                // Here only DialogResult.OK counts as confirmation; no IsEnter member is
                // consulted.
                if (dialogResult != DialogResult.OK)
                {
                    return MShOperationResult.Cancelled("Настройка профиля копирования отменена пользователем.");
                }

                // MeasCopy is read as a property only, and a null value is reported as a
                // cancellation, not a failure.
                argument = GetPropertyValue<MshMeasCopy>(dialog, "MeasCopy");
                if (argument == null)
                {
                    return MShOperationResult.Cancelled("Настройка профиля копирования отменена пользователем.");
                }
            }

            return null;
        }

        /// <summary>
        /// Picks the object code in priority order: the context target's ObjectId, then the
        /// input-data member named directCodeName, then the objectCodePropertyName member inside
        /// the nested object named objectName. Example: with no target and input {"code": " ",
        /// "obj": {"id": 42}}, called with ("code", "obj", "id"), the blank direct value is skipped
        /// and "42" is returned. Returns null when nothing is found.
        /// </summary>
        private static string ResolveGnCode(
            MShOperationExecutionContext context,
            string directCodeName,
            string objectName,
            string objectCodePropertyName)
        {
            if (context != null && context.Target != null && !string.IsNullOrWhiteSpace(context.Target.ObjectId))
            {
                return context.Target.ObjectId;
            }

            if (context?.InputData != null)
            {
                // This lookup ignores case, while the nested object and its code property below
                // are matched by exact name.
                var directValue = GetOptionalString(context.InputData, directCodeName);
                if (!string.IsNullOrWhiteSpace(directValue))
                {
                    return directValue;
                }

                var objectNode = context.InputData.Value<JObject>(objectName);
                if (objectNode != null)
                {
                    var objectCode = objectNode[objectCodePropertyName];
                    // An explicit JSON null is treated as absent, but an empty string is returned
                    // as it is.
                    if (objectCode != null && objectCode.Type != JTokenType.Null)
                    {
                        return Convert.ToString(objectCode);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Uses two creation routes: a public constructor matching the arguments or, if that yields
        /// nothing, a parameterless constructor followed by a compatible initializer method.
        /// Returns false when no Form type of that name is loaded or neither route produced an
        /// instance. The caller owns the returned form and must dispose it.
        /// </summary>
        private static bool TryCreateDialogForm(string simpleTypeName, object[] constructorArguments, out Form dialogForm)
        {
            dialogForm = null;

            var dialogType = FindLoadedType(simpleTypeName);
            if (dialogType == null)
            {
                return false;
            }

            var instance = TryCreateInstance(dialogType, constructorArguments);
            if (instance == null)
            {
                instance = TryCreateAndInitializeInstance(dialogType, constructorArguments);
            }

            dialogForm = instance as Form;
            return dialogForm != null;
        }

        /// <summary>
        /// Searches every assembly loaded in the current AppDomain for a Form-derived type whose
        /// simple name equals simpleTypeName, ignoring case. Namespaces are not considered, so if
        /// two forms share a name, the first match in assembly enumeration order wins.
        /// </summary>
        private static Type FindLoadedType(string simpleTypeName)
        {
            if (string.IsNullOrWhiteSpace(simpleTypeName))
            {
                return null;
            }

            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var assembly in assemblies)
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // When some types fail to load, the exception still carries the ones that did
                    // load, with null entries for the failures. Those nulls are filtered out by
                    // the predicate below.
                    types = ex.Types;
                }
                catch
                {
                    // Any other failure to enumerate types skips just that assembly.
                    continue;
                }

                if (types == null)
                {
                    continue;
                }

                var matchedType = types.FirstOrDefault(x =>
                    x != null
                    && typeof(Form).IsAssignableFrom(x)
                    && string.Equals(x.Name, simpleTypeName, StringComparison.OrdinalIgnoreCase));
                if (matchedType != null)
                {
                    return matchedType;
                }
            }

            return null;
        }

        /// <summary>
        /// Chooses the first public constructor whose leading parameters accept the arguments by
        /// position and whose remaining parameters are all optional, then invokes it. Returns null
        /// when none fits or when anything throws, including the constructor itself, which sends
        /// TryCreateDialogForm to its fallback route.
        /// </summary>
        private static object TryCreateInstance(Type dialogType, object[] constructorArguments)
        {
            try
            {
                var args = constructorArguments ?? new object[0];
                var constructor = dialogType
                    .GetConstructors()
                    .FirstOrDefault(candidate =>
                    {
                        if (candidate == null)
                        {
                            return false;
                        }

                        var parameters = candidate.GetParameters();
                        if (args.Length > parameters.Length)
                        {
                            return false;
                        }

                        for (var i = 0; i < args.Length; i++)
                        {
                            // A null argument is accepted for any parameter type, so nulls cannot
                            // steer the choice between overloads.
                            if (args[i] == null)
                            {
                                continue;
                            }

                            var parameterType = parameters[i].ParameterType;
                            // Matching uses IsInstanceOfType, so no numeric or other conversions
                            // apply: an int argument will not match a long parameter.
                            if (!parameterType.IsInstanceOfType(args[i]))
                            {
                                return false;
                            }
                        }

                        for (var i = args.Length; i < parameters.Length; i++)
                        {
                            if (!parameters[i].IsOptional)
                            {
                                return false;
                            }
                        }

                        return true;
                    });
                if (constructor == null)
                {
                    return null;
                }

                var parametersInfo = constructor.GetParameters();
                var resolvedArgs = new object[parametersInfo.Length];
                for (var i = 0; i < args.Length; i++)
                {
                    resolvedArgs[i] = args[i];
                }

                // Fills trailing optional parameters. Example: arguments (repository, action,
                // language) against a constructor (repository, action, language, string code =
                // null) give resolvedArgs[3] = null.
                for (var i = args.Length; i < parametersInfo.Length; i++)
                {
                    var defaultValue = parametersInfo[i].DefaultValue;
                    // DBNull.Value or Type.Missing means the parameter is optional but has no
                    // recorded default. The type's default is used instead: a zeroed value for
                    // value types, null otherwise.
                    if (defaultValue == DBNull.Value || defaultValue == Type.Missing)
                    {
                        resolvedArgs[i] = parametersInfo[i].ParameterType.IsValueType
                            ? Activator.CreateInstance(parametersInfo[i].ParameterType)
                            : null;
                    }
                    else
                    {
                        resolvedArgs[i] = defaultValue;
                    }
                }

                return constructor.Invoke(resolvedArgs);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The fallback route requires a public parameterless constructor. If no initializer fits,
        /// the bare instance is still returned without the arguments applied. If the initializer
        /// throws, null is returned.
        /// </summary>
        private static object TryCreateAndInitializeInstance(Type dialogType, object[] constructorArguments)
        {
            try
            {
                var instance = Activator.CreateInstance(dialogType);
                var initializer = FindCompatibleInitializer(dialogType, constructorArguments);
                if (instance != null && initializer != null)
                {
                    initializer.Invoke(instance, constructorArguments);
                }

                return instance;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Finds the first instance method that meets all of these tests: it is not a special-name
        /// member such as a property accessor or operator; it has exactly as many parameters as
        /// arguments; each non-null argument is an instance of its parameter type; and its name
        /// contains "Init" or equals the type's name, ignoring case. A null arguments array matches
        /// only parameterless methods.
        /// </summary>
        private static MethodInfo FindCompatibleInitializer(Type dialogType, object[] arguments)
        {
            if (dialogType == null)
            {
                return null;
            }

            var methods = dialogType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return methods.FirstOrDefault(method =>
            {
                if (method == null || method.IsSpecialName)
                {
                    return false;
                }

                var parameters = method.GetParameters();
                if (parameters.Length != (arguments?.Length ?? 0))
                {
                    return false;
                }

                for (var i = 0; i < parameters.Length; i++)
                {
                    if (arguments[i] == null)
                    {
                        continue;
                    }

                    var parameterType = parameters[i].ParameterType;
                    if (!parameterType.IsInstanceOfType(arguments[i]))
                    {
                        return false;
                    }
                }

                var methodName = method.Name;
                return methodName.IndexOf("Init", StringComparison.OrdinalIgnoreCase) >= 0
                    || methodName.IndexOf("Initialize", StringComparison.OrdinalIgnoreCase) >= 0
                    || string.Equals(methodName, dialogType.Name, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Reads only a property; a missing property or a value not of type T gives null.
        /// </summary>
        private static T GetPropertyValue<T>(object source, string propertyName) where T : class
        {
            if (source == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return null;
            }

            var property = source.GetType().GetProperty(
                propertyName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property == null)
            {
                return null;
            }

            return property.GetValue(source, null) as T;
        }

        /// <summary>
        /// Prefers a property of that name. If one exists, its value decides the result even when
        /// it is not of type T, and the field of the same name is not checked.
        /// </summary>
        private static T GetPropertyOrFieldValue<T>(object source, string memberName) where T : class
        {
            if (source == null || string.IsNullOrWhiteSpace(memberName))
            {
                return null;
            }

            var type = source.GetType();
            var property = type.GetProperty(
                memberName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property != null)
            {
                return property.GetValue(source, null) as T;
            }

            var field = type.GetField(
                memberName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return field?.GetValue(source) as T;
        }

        /// <summary>
        /// Turns any error-like object into an MShError. Null gives a new empty MShError rather
        /// than null, and an MShError is returned as the same instance. Any other object is read by
        /// duck typing through public ErrCode and ErrMessage properties, each copied only when
        /// present and non-null. Example: an object with a short ErrCode of 12 and ErrMessage
        /// "Timeout" becomes ErrCode 12, ErrMessage "Timeout".
        /// </summary>
        private static MShError ConvertToMShError(object value)
        {
            if (value == null)
            {
                return new MShError();
            }

            if (value is MShError typedError)
            {
                return typedError;
            }

            var err = new MShError();
            var type = value.GetType();
            var errCodeProperty = type.GetProperty("ErrCode", BindingFlags.Instance | BindingFlags.Public);
            var errMessageProperty = type.GetProperty("ErrMessage", BindingFlags.Instance | BindingFlags.Public);

            if (errCodeProperty != null)
            {
                var errCode = errCodeProperty.GetValue(value, null);
                if (errCode != null)
                {
                    err.ErrCode = Convert.ToInt32(errCode);
                }
            }

            if (errMessageProperty != null)
            {
                var errMessage = errMessageProperty.GetValue(value, null);
                if (errMessage != null)
                {
                    err.ErrMessage = Convert.ToString(errMessage);
                }
            }

            return err;
        }

        /// <summary>
        /// For launches from the UI, the error is also shown through MShMessage.MShError before the
        /// result is built; other sources only get the result.
        /// </summary>
        private static MShOperationResult BuildErrorResult(
            MShOperationExecutionContext context,
            MShError err,
            string fallbackMessage)
        {
            if (context != null
                && context.Request != null
                && context.Request.Source == MShOperationLaunchSource.UI)
            {
                MShMessage.MShError(err, "ERROR");
            }

            // When err exists, the technical message always takes the "code: message" form, even
            // with an empty message. The user message falls back when the error text is blank.
            // Example: ErrCode 7 with an empty ErrMessage gives "7: " and the fallback text, and a
            // null err gives the fallback for both.
            var errMessage = err != null
                ? err.ErrCode + ": " + err.ErrMessage
                : fallbackMessage;

            var userMessage = !string.IsNullOrWhiteSpace(err?.ErrMessage)
                ? err.ErrMessage
                : fallbackMessage;

            return MShOperationResult.Fail(errMessage, userMessage);
        }

        /// <summary>
        /// Looks up name ignoring case. Missing members and JSON nulls give null. Strings come back
        /// unquoted and other tokens as their JSON text, so a number 42 yields "42" and a nested
        /// object yields its serialized form.
        /// </summary>
        private static string GetOptionalString(JObject inputData, string name)
        {
            if (inputData == null)
            {
                return null;
            }

            JToken token;
            if (!inputData.TryGetValue(name, StringComparison.OrdinalIgnoreCase, out token) || token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            return token.Type == JTokenType.String
                ? token.Value<string>()
                : token.ToString();
        }

        /// <summary>
        /// Converts the enum to its numeric text and looks it up by ObjCode in
        /// MSHFixesValues.GnTypes, using exact matching. The entry's ObjName is preferred, then its
        /// ObjCode. The enum member name is used when no entry matches or both are blank.
        /// </summary>
        private static string GetGnTypeName(MSHGnTypes gnType)
        {
            var typeCode = Convert.ToInt32(gnType).ToString();
            var gnTypeObject = MSHFixesValues.GnTypes.FirstOrDefault(item =>
                item != null && string.Equals(item.ObjCode, typeCode, StringComparison.Ordinal));
            if (gnTypeObject == null)
            {
                return gnType.ToString();
            }

            return !string.IsNullOrWhiteSpace(gnTypeObject.ObjName)
                ? gnTypeObject.ObjName
                : !string.IsNullOrWhiteSpace(gnTypeObject.ObjCode)
                    ? gnTypeObject.ObjCode
                    : gnType.ToString();
        }

        /// <summary>
        /// Returns the Russian genitive phrase used inside messages, as in "of a workbook". Types
        /// without a case here fall back to GetGnTypeName, which gives the catalog display name
        /// rather than a genitive form.
        /// </summary>
        private static string GetGnTypeNameInGenitiveCase(MSHGnTypes gnType)
        {
            switch (gnType)
            {
                case MSHGnTypes.SystemFolder:
                    return "системной группы";
                case MSHGnTypes.Workbook:
                    return "книги";
                case MSHGnTypes.WorkbookWithDic:
                    return "книги со справочником";
                case MSHGnTypes.Worksheet:
                    return "листа";
                case MSHGnTypes.WorksheetWithDic:
                    return "листа со справочником";
                case MSHGnTypes.SystemDictionary:
                    return "системного справочника";
                case MSHGnTypes.UserFolder:
                    return "группы";
                case MSHGnTypes.UserDictionary:
                    return "справочника";
                case MSHGnTypes.Area:
                    return "области данных";
                case MSHGnTypes.SystemHierarchy:
                    return "системной иерархии";
                case MSHGnTypes.UserHierarchy:
                    return "иерархии";
                case MSHGnTypes.DBImport:
                    return "загрузки данных из БД";
                case MSHGnTypes.DBExport:
                    return "передачи данных в БД";
                case MSHGnTypes.DicAttribute:
                    return "атрибута";
                case MSHGnTypes.TableData:
                    return "табличных данных";
                case MSHGnTypes.PythonProgramm:
                    return "программы Python";
                case MSHGnTypes.Task:
                    return "задания";
                case MSHGnTypes.WebImport:
                    return "загрузки данных из Web сервиса";
                case MSHGnTypes.WebExport:
                    return "передачи данных в Web сервис";
                case MSHGnTypes.ActionGroup:
                    return "группы действий";
                case MSHGnTypes.Copy:
                    return "копирования";
                case MSHGnTypes.FileImport:
                    return "загрузки данных из файла";
                case MSHGnTypes.FileExport:
                    return "выгрузки данных в файл";
                case MSHGnTypes.ExcelImport:
                    return "загрузки данных из Excel файла";
                case MSHGnTypes.UserDictionaryAlias:
                    return "справочника - копии";
                case MSHGnTypes.Report:
                    return "отчета";
                default:
                    return GetGnTypeName(gnType);
            }
        }

        /// <summary>
        /// Fixed uppercase tokens for the four selection actions.
        /// </summary>
        private static readonly string[] CanonicalSelectionActions =
        {
            "TO",
            "ADD",
            "KEEP",
            "REMOVE"
        };

        /// <summary>
        /// Fourteen canonical selection operation types, in uppercase.
        /// </summary>
        private static readonly string[] CanonicalSelectionOperationTypes =
        {
            "ALL",
            "LIST",
            "HIERARCHY",
            "PARENTS",
            "CHILDS",
            "ANCESTORS",
            "DESCENDANTS",
            "TOPANCESTORS",
            "BOTTOMDESCENDANTS",
            "SELECTION",
            "RELATION",
            "EXPRESSION",
            "FIRST",
            "LAST"
        };

        /// <summary>
        /// Matches a whole formula made only of the hierarchy keyword, in English or Russian,
        /// optionally followed by one aggregate in braces with any spacing, ignoring case. Example:
        /// "hierarchy { max }" matches, while "HIERARCHY{COUNT}" and "HIERARCHY SUM" do not.
        /// </summary>
        private static readonly Regex AreaHierarchyFormulaRegex = new Regex(
            @"^(?:HIERARCHY|ИЕРАРХИЯ)(?:\s*\{\s*(?:SUM|AVERAGE|MAX|MIN)\s*\})?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

        /// <summary>
        /// Matches only the start: the keyword followed either by end of text or, after optional
        /// spaces, by an opening brace. "HIERARCHY{COUNT}" matches this but not the full pattern
        /// above, while "HIERARCHYX" matches neither.
        /// </summary>
        private static readonly Regex AreaHierarchyFormulaPrefixRegex = new Regex(
            @"^(?:HIERARCHY|ИЕРАРХИЯ)(?:\s*\{|$)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

        /// <summary>
        /// Finds an identifier wrapped in braces, with optional inner spaces, that is not directly
        /// preceded by a letter, digit or underscore. Example: in "A + { Price }" the "{ Price }"
        /// part matches. Nothing matches in "x{Price}", nor in "{1abc}", since the identifier must
        /// start with a letter or underscore.
        /// </summary>
        private static readonly Regex AreaFormulaWrappedVariableRegex = new Regex(
            @"(?<![\p{L}\p{N}_])\{\s*[\p{L}_][\p{L}\p{N}_]*\s*\}",
            RegexOptions.CultureInvariant | RegexOptions.Compiled);
    }
}

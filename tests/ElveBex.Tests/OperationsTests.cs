/*
 * Tests that operations run through MShOperationManager: StartFromAi takes JSON text arguments,
 * StartFromUi takes a JObject, and both return an MShOperationResult whose Success, Message,
 * ErrorText, IsCancelled and OutputData are checked. Tests that need the development model swap a
 * prepared repository into the started add-in through WithModel and build the manager on that
 * repository's registry. Tests of the manager's own rules register a single TEST_OP bound to
 * object type "T" in their own registry. Tests whose operation records a pending entry clear it
 * with ClearPendingOperationsAfterSave once their checks are done. The xUnit collection keeps
 * these tests from running in parallel with others that share the add-in.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using ElveBex.DraroTro;
using ElveBex.GeneralObjects;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElveBex.Tests
{
    /// <summary>
    /// Operations job: operations registered by the program (MShOperationRegistry runs the general,
    /// administration and user registrars) run through MShOperationManager; and the manager's own rules.
    /// </summary>
    [Collection("ThisAddIn")]
    public class OperationsTests
    {
        /// <summary>
        /// Handlers read the development model from Globals.ThisAddIn.RepositoryDev: the started add-in gets a
        /// fresh repository (its registry filled by the registrars) with folder F1 and user dictionary D1 for the
        /// call, and its own repository back after it.
        /// </summary>
        private static void WithModel(Action<ZENVIVORepository> run)
        {
            // The add-in's repository is saved first so that the finally block can put it back
            // even when run throws.
            ThisAddIn addIn = TestAddIn.Get();
            ZENVIVORepository previousRepository = addIn.RepositoryDev;
            // The structure is built and General.FModel is pointed back at the repository before
            // any general values are added to it.
            var repository = new ZENVIVORepository { Model = new MShModel() };
            repository.Model.MShModel_DefStructue();
            repository.Model.General.FModel = repository;
            // F1 and D1 become general values of the folder and user-dictionary types, and D1 also
            // gets a dictionary under the same code, marked loaded, for the dictionary operations
            // to read.
            repository.Model.General.Values.Add(GeneralValue(repository, "F1", MSHGnTypes.UserFolder));
            repository.Model.General.Values.Add(GeneralValue(repository, "D1", MSHGnTypes.UserDictionary));
            repository.Model.Dictionaries["D1"] = new MShDictionary { ObjCode = "D1", IsLoaded = true };
            // The swap happens before run so that handlers reading Globals.ThisAddIn.RepositoryDev
            // see this model and not the add-in's own.
            addIn.RepositoryDev = repository;
            try { run(repository); }
            finally { addIn.RepositoryDev = previousRepository; }
        }

        private static MShDicValue GeneralValue(ZENVIVORepository repository, string code, MSHGnTypes type)
        {
            // A general value keeps its type as an Int16 in attribute slot 2 and "Idnt_" plus its
            // code in slot 3. For example, code "F1" gives name "nF1" and identifier "Idnt_F1".
            var value = new MShDicValue(repository) { ValCode = code, ValName = "n" + code, LastLoadedTime = DateTime.Now };
            value.AttrVals[2] = Convert.ToInt16(type);
            value.AttrVals[3] = "Idnt_" + code;
            // The second item of the first hierarchy link holds the parent code, which is the item
            // checked after a create. Here it is null, so the value has no parent.
            value.HierLinks[0] = (true, null, 10);
            return value;
        }

        /// <summary>
        /// Scope defaults to WholeObject, so only the tests of part scope pass one.
        /// </summary>
        private static MShOperationTarget Target(string objectType, string objectId, MShOperationTargetScope scope = MShOperationTargetScope.WholeObject) =>
            new MShOperationTarget { ObjectType = objectType, ObjectId = objectId, Scope = scope };

        [Fact]
        public void GeneralObjects_CreateFolderUnderParent_AddsObjectAndRecordsPendingOperation()
        {
            // the add-in's start registers the operations (its repository's registry runs the registrars)
            MShOperationRegistry started = TestAddIn.Get().RepositoryDev.registryOperations;
            Assert.NotNull(started.GetOperation(MShUserOperationsRegistrar.ReadDataOperationCode));
            Assert.NotNull(started.GetOperation(MShAdminOperationsRegistrar.AdminTaskRunOperationCode));
            WithModel(repository =>
            {
                // The manager gets no UI service and uses the repository as its host.
                var manager = new MShOperationManager(repository.registryOperations, null, repository);
                string typeKey = MShGnOperationsRegistrar.GetObjectTypeKey(MSHGnTypes.UserFolder);
                // The parent is given as lower-case "f1" while the folder's code is "F1", so the
                // check below compares the stored parent link ignoring case.
                MShOperationResult result = manager.StartFromAi(MShGnOperationsRegistrar.GetCreateOperationCode(MSHGnTypes.UserFolder),
                    Target(typeKey, "F1"), "{\"parentCode\":\"f1\"}");

                Assert.True(result.Success, result.ErrorText);
                // The create handler reports the code of the new value in OutputData under
                // "createdGnCode".
                string created = result.OutputData.Value<string>("createdGnCode");
                MShDicValue value = repository.Model.General.Values.Single(v => v.ValCode == created);
                Assert.Equal((int)MSHGnTypes.UserFolder, value.GetGnType());
                Assert.Equal("f1", value.HierLinks[0].Item2, StringComparer.OrdinalIgnoreCase);
                // The create leaves exactly one pending operation, stored under the object-type
                // key and the new code. Its ExecutionId, written in "D" format, equals the
                // operationExecutionId the result returned.
                MShExecutedOperation pending = manager.GetPendingOperations(typeKey, created).Single();
                Assert.Equal(result.OutputData.Value<string>("operationExecutionId"), pending.ExecutionId.ToString("D"));
                manager.ClearPendingOperationsAfterSave(typeKey, created);
            });
        }

        [Fact]
        public void Dictionaries_EditValues_AddsValueToUserDictionary()
        {
            WithModel(repository =>
            {
                var manager = new MShOperationManager(repository.registryOperations, null, repository);
                // Each entry of "values" carries a valCode and a valName. One new entry gives
                // changedValuesCount 1 and adds the value to D1's dictionary.
                MShOperationResult result = manager.StartFromAi(MShGnOperationsRegistrar.GetEditValuesOperationCode(),
                    Target(MShGnOperationsRegistrar.GetObjectTypeKey(MSHGnTypes.UserDictionary), "D1"),
                    "{\"values\":[{\"valCode\":\"A\",\"valName\":\"Альфа\"}]}");

                Assert.True(result.Success, result.ErrorText);
                Assert.Equal(1, result.OutputData.Value<int>("changedValuesCount"));
                Assert.Equal("Альфа", repository.Model.Dictionaries["D1"].Values.Single(v => v.ValCode == "A").ValName);
                manager.ClearPendingOperationsAfterSave(MShGnOperationsRegistrar.GetObjectTypeKey(MSHGnTypes.UserDictionary), "D1");
            });
        }

        [Fact]
        public void Dictionaries_LoadValues_AsksForTheFileOnlyWhenTheUserLaunchesIt()
        {
            WithModel(repository =>
            {
                var manager = new MShOperationManager(repository.registryOperations, null, repository);
                string typeKey = MShGnOperationsRegistrar.GetObjectTypeKey(MSHGnTypes.UserDictionary);
                // The web resource tells the loader to read JSON and to take the key from field
                // "code" and the description from field "name", which matches the file written
                // below.
                repository.Model.Dictionaries["D1"].WebResourcesDB.Add(new MShDicWebResourceDb { WebResponseFieldNameKeyCode = "code", WebResponseFieldNameDesc = "name", FlDataFormat = "JSON" });
                // A Guid in the name keeps each run's temporary file distinct, and the finally
                // block deletes it.
                string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ops_load_" + Guid.NewGuid().ToString("N") + ".json");
                System.IO.File.WriteAllText(file, "[{\"code\":\"A\",\"name\":\"Альфа\"}]");
                try
                {
                    // the agent's launch without a file path fails at once, with no window
                    MShOperationResult result = null;
                    // Driving's returned collection must be empty. An AI launch with "{}" gives no
                    // file path, so the result fails with "Не задан файл".
                    Assert.Empty(TestAddIn.Driving(DialogResult.OK, () => result = manager.StartFromAi(MShGnOperationsRegistrar.GetLoadValuesOperationCode(), Target(typeKey, "D1"), "{}")));
                    Assert.False(result.Success);
                    Assert.Contains("Не задан файл", result.ErrorText);

                    // the user's launch asks for the file (its file name box) and loads it
                    Assert.Empty(TestAddIn.Driving(DialogResult.OK,
                        () => result = manager.StartFromUi(MShGnOperationsRegistrar.GetLoadValuesOperationCode(), Target(typeKey, "D1"), new JObject { ["gnCode"] = "D1" }, null, null),
                        dialog => { dialog.Controls.OfType<ComboBox>().Single(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file; dialog.AcceptButton.PerformClick(); }));
                    Assert.True(result.Success, result.ErrorText);
                    Assert.Contains(repository.Model.Dictionaries["D1"].Values, v => v.ValCode == "A");
                    manager.ClearPendingOperationsAfterSave(typeKey, "D1");
                }
                finally
                {
                    System.IO.File.Delete(file);
                }
            });
        }

        /// <summary>Administration handlers run the method of the same name on the panel that hosts the manager.</summary>
        public class AdminHost
        {
            /// <summary>
            /// The context that was handed in is kept so that the test can read who started the
            /// operation.
            /// </summary>
            public MShOperationExecutionContext Received;
            public MShOperationResult ExecuteAdminVersionSetOperation(MShOperationExecutionContext context)
            {
                Received = context;
                // The handler echoes versionCode back so that the test can see the input arrived.
                return MShOperationResult.Ok("set", new JObject { ["versionCode"] = context.InputData.Value<string>("versionCode") });
            }
        }

        [Fact]
        public void Administration_RunsHostMethod_AndFailsWhenHostLacksIt()
        {
            var host = new AdminHost();
            // A freshly constructed registry already contains the administration operations. The
            // AdminHost passed as host is where the manager looks for the method that handles each
            // one.
            var manager = new MShOperationManager(new MShOperationRegistry(), null, host);
            MShOperationResult result = manager.StartFromUi(MShAdminOperationsRegistrar.AdminVersionSetOperationCode,
                MShAdminOperationsRegistrar.CreateVersionsTarget("Version"), new JObject { ["versionCode"] = "V2" }, null, null);
            Assert.True(result.Success, result.ErrorText);
            Assert.Equal("V2", result.OutputData.Value<string>("versionCode"));
            // StartFromUi marks the request's Initiator as "UI".
            Assert.Equal("UI", host.Received.Request.Initiator);

            // AdminHost has no method for the file-open operation, so the run fails with an error
            // containing "не поддерживает" and does not throw.
            result = manager.StartFromUi(MShAdminOperationsRegistrar.AdminFileOpenOperationCode, MShAdminOperationsRegistrar.CreateFilesTarget("Files"));
            Assert.False(result.Success);
            Assert.Contains("не поддерживает", result.ErrorText);
        }

        [Fact]
        public void UserOperations_ReadData_ChecksArgumentsAndNeedsLoadedWorkbook()
        {
            WithModel(repository =>
            {
                var manager = new MShOperationManager(repository.registryOperations, null, repository);
                // The JSON is left unclosed so that each call can append its own ending.
                string args = "{\"measure_identifiers\":[\"M1\"],\"is_administration_mode\":false";
                // "Excel" with a capital letter is rejected, so the source value must match
                // "excel" or "storage" exactly, including case.
                MShOperationResult result = manager.StartFromAi(MShUserOperationsRegistrar.ReadDataOperationCode,
                    MShUserOperationsRegistrar.CreateReadDataTarget(), args + ",\"source\":\"Excel\"}");
                Assert.False(result.Success);
                Assert.Equal("source должен быть excel или storage.", result.ErrorText);

                // Without source the arguments pass the checks, but the run still fails with the
                // read-data error Message. The test name ties this failure to having no loaded
                // workbook.
                result = manager.StartFromAi(MShUserOperationsRegistrar.ReadDataOperationCode, MShUserOperationsRegistrar.CreateReadDataTarget(), args + "}");
                Assert.False(result.Success);
                Assert.Equal("Ошибка операции считывания данных.", result.Message);
            });
        }

        private static MShOperationRegistry RegistryWith(MShOperationDefinition definition, bool wholeObject = true, bool objectPart = false)
        {
            var registry = new MShOperationRegistry();
            // Rollback and pending records are turned off for TEST_OP. The managers built from
            // this registry are given no repository.
            definition.AllowRollback = false;
            definition.AddToPendingOperations = false;
            registry.RegisterOperation(definition);
            // The single binding ties TEST_OP to object type "T". By default it allows whole
            // objects and not object parts.
            registry.AddBinding(new MShOperationBinding { OperationCode = definition.OperationCode, ObjectType = "T", AllowWholeObject = wholeObject, AllowObjectPart = objectPart });
            return registry;
        }

        private static MShOperationDefinition Definition(Func<MShOperationExecutionContext, MShOperationResult> handler, params MShOperationParameterDefinition[] parameters)
        {
            // MShDelegateOperationHandler wraps the lambda, so each test supplies its handler
            // inline.
            var definition = new MShOperationDefinition { OperationCode = "TEST_OP", DisplayName = "Тест", Handler = new MShDelegateOperationHandler(handler) };
            definition.Parameters.AddRange(parameters);
            return definition;
        }

        [Fact]
        public void Manager_ValidatesParameters_ByTypeRequirementAndSource()
        {
            JObject received = null;
            var registry = RegistryWith(Definition(c => { received = c.InputData; return MShOperationResult.Ok("ok"); },
                new MShOperationParameterDefinition { Name = "count", ParameterType = MShOperationParameterType.Integer, IsRequired = true },
                new MShOperationParameterDefinition { Name = "code", ParameterType = MShOperationParameterType.String, IsRequired = true, IsRequiredForAiOnly = true }));
            var manager = new MShOperationManager(registry);

            // "COUNT" is matched to count despite its case, but the string "5" is not accepted as
            // an Integer. The AI must also give "code", so both errors are reported and the
            // handler never runs.
            MShOperationResult result = manager.StartFromAi("TEST_OP", Target("T", "1"), "{\"COUNT\":\"5\"}");
            Assert.False(result.Success);
            Assert.Equal("Некорректные аргументы операции.", result.Message);
            Assert.Contains("'count' имеет неверный тип", result.ErrorText);
            Assert.Contains("'code'", result.ErrorText);
            Assert.Null(received);

            // names are matched ignoring case; an AI-only parameter is not required from the UI
            result = manager.StartFromUi("TEST_OP", Target("T", "1"), new JObject { ["Count"] = 5 }, null, null);
            Assert.True(result.Success, result.ErrorText);
            Assert.Equal(5, received.Value<int>("count"));
        }

        [Fact]
        public void Manager_ParentPolicy_RequiresParentOnlyWhereThePolicySaysSo()
        {
            // Creating a user folder has the Required parent policy. With a null object id and no
            // arguments, the error names 'parentCode'.
            var manager = new MShOperationManager(new MShOperationRegistry());
            Assert.Equal(MShOperationParentPolicy.Required, manager.Registry.GetOperation(MShGnOperationsRegistrar.GetCreateOperationCode(MSHGnTypes.UserFolder)).ParentPolicy);
            MShOperationResult result = manager.StartFromAi(MShGnOperationsRegistrar.GetCreateOperationCode(MSHGnTypes.UserFolder),
                Target(MShGnOperationsRegistrar.GetObjectTypeKey(MSHGnTypes.UserFolder), null), "{}");
            Assert.False(result.Success);
            Assert.Contains("'parentCode'", result.ErrorText);

            // Creating a workbook uses OptionalDefault, and under that policy its parentCode
            // parameter is not required.
            MShOperationDefinition workbookCreate = manager.Registry.GetOperation(MShGnOperationsRegistrar.GetCreateOperationCode(MSHGnTypes.Workbook));
            Assert.Equal(MShOperationParentPolicy.OptionalDefault, workbookCreate.ParentPolicy);
            Assert.False(workbookCreate.Parameters.Single(p => p.Name == "parentCode").IsRequired);
        }

        [Fact]
        public void Manager_TargetScope_AndBindings()
        {
            var registry = RegistryWith(Definition(c => MShOperationResult.Ok("ok")));
            var manager = new MShOperationManager(registry);
            // Looking up object type "t" finds the binding for "T", so type matching ignores case.
            // No operations are allowed on object parts.
            Assert.Single(manager.GetAllowedOperations("t", MShOperationTargetScope.WholeObject));
            Assert.Empty(manager.GetAllowedOperations("T", MShOperationTargetScope.ObjectPart));

            // Each failure here gets its own error text: a scope the binding does not allow, an
            // unknown operation code, and a null target. Null arguments are accepted once the
            // target fits.
            MShOperationResult result = manager.StartFromAi("TEST_OP", Target("T", "1", MShOperationTargetScope.ObjectPart), null);
            Assert.False(result.Success);
            Assert.Contains("не привязана", result.ErrorText);
            Assert.Contains("не зарегистрирована", manager.StartFromAi("NO_SUCH_OP", Target("T", "1"), null).ErrorText);
            Assert.Contains("Не задан объект", manager.StartFromAi("TEST_OP", null, null).ErrorText);
            Assert.True(manager.StartFromAi("TEST_OP", Target("t", "1"), null).Success);
        }

        [Fact]
        public void Manager_TurnsHandlerFaultsIntoErrorResults()
        {
            // An exception from the handler is caught and becomes a failed result. It carries a
            // generic Message and keeps the exception text in ErrorText.
            var manager = new MShOperationManager(RegistryWith(Definition(c => throw new InvalidOperationException("сбой"))));
            MShOperationResult result = manager.StartFromAi("TEST_OP", Target("T", "1"), null);
            Assert.False(result.Success);
            Assert.Equal("Ошибка выполнения операции.", result.Message);
            Assert.Contains("сбой", result.ErrorText);

            // A handler that returns null also gives a failed result, and OutputData still carries
            // an operationExecutionId.
            manager = new MShOperationManager(RegistryWith(Definition(c => null)));
            result = manager.StartFromAi("TEST_OP", Target("T", "1"), null);
            Assert.False(result.Success);
            Assert.Equal("Обработчик операции вернул пустой результат.", result.ErrorText);
            Assert.NotNull(result.OutputData.Value<string>("operationExecutionId"));
        }

        private class FakeUi : IMShOperationUiService
        {
            /// <summary>
            /// The same prepared Answer is returned whatever arguments come in.
            /// </summary>
            public MShOperationUiResult Answer;
            public MShOperationUiResult RequestOperationInput(string uiKey, MShOperationDefinition definition, MShOperationTarget target, JObject inputData, object host) => Answer;
        }

        [Fact]
        public void Manager_UiInput_UsesTheHandedInService()
        {
            JObject received = null;
            MShOperationDefinition definition = Definition(c => { received = c.InputData; return MShOperationResult.Ok("ok"); });
            // With UseUiInput set, the manager gets its input through IMShOperationUiService under
            // UiKey "form". A manager built without that service fails with an error that names
            // it.
            definition.UseUiInput = true;
            definition.UiKey = "form";
            MShOperationRegistry registry = RegistryWith(definition);

            Assert.Contains("IMShOperationUiService", new MShOperationManager(registry).StartFromUi("TEST_OP", Target("T", "1")).ErrorText);

            // A UI answer that is not accepted marks the result cancelled, and the handler is not
            // called.
            var ui = new FakeUi { Answer = new MShOperationUiResult { Accepted = false } };
            MShOperationResult result = new MShOperationManager(registry, ui, null).StartFromUi("TEST_OP", Target("T", "1"));
            Assert.True(result.IsCancelled);
            Assert.Null(received);

            // The accepted Data replaces the input passed in: the handler receives exactly
            // {"x":1}, and "y" does not reach it.
            ui.Answer = new MShOperationUiResult { Accepted = true, Data = new JObject { ["x"] = 1 } };
            Assert.True(new MShOperationManager(registry, ui, null).StartFromUi("TEST_OP", Target("T", "1"), new JObject { ["y"] = 2 }, null, null).Success);
            Assert.True(JToken.DeepEquals(new JObject { ["x"] = 1 }, received));
        }
    }
}

/*
 * Checks the AI rules that run without a server, each test building its input inline from JSON or
 * object initialisers. Routing decisions and manifests are deserialised, passed through their
 * normalising step, then checked for the values they are rewritten to. Tool arguments are
 * validated against a JSON-schema-like parameter object. A completed design is lowered into an
 * ordered execution manifest. No state is shared between tests.
 */
using System.Collections.Generic;
using System.Linq;
using ElveBex.AI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElveBex.Tests
{
    /// <summary>
    /// AI rules that need no server: request routing, operation argument schemas, execution
    /// manifests and the plan built from them.
    /// </summary>
    public class AiRulesTests
    {
        [Fact]
        public void RoutingDecision_IsNormalizedPerRequestKind()
        {
            // The strings are padded and mixed-case on purpose: after Normalize the test expects
            // trimmed ids and the lowercase action "create". The manifest source "design" is also
            // expected to become "direct", matching the direct_execution kind rather than what the
            // JSON says.
            var direct = JsonConvert.DeserializeObject<AIExecutionRoutingDecision>(
                "{'request_type':' Execution ','execution_kind':'direct_execution','manifest':{'source':'design','groups':[" +
                "{'group_id':' execution_dictionaries ','targets':[{'target_id':' tg1 ','target_kind':'UserDictionary.Object','target_kind_action':'CREATE'}]}]}}");
            direct.Normalize();
            Assert.True(direct.IsDirect && direct.IsValid);
            Assert.Equal("direct", direct.Manifest.Source);
            Assert.Equal("execution_dictionaries", direct.Manifest.Groups[0].GroupId);
            Assert.Equal("tg1", direct.Manifest.Groups[0].Targets[0].TargetId);
            Assert.Equal("create", direct.Manifest.Groups[0].Targets[0].TargetKindAction);

            // A design_execution decision that arrives with a manifest is expected to lose it
            // (null) and to gain the request domain "model_development".
            var design = JsonConvert.DeserializeObject<AIExecutionRoutingDecision>(
                "{'request_type':'execution','execution_kind':'design_execution','manifest':{'source':'direct'}}");
            design.Normalize();
            Assert.True(design.IsDesign);
            Assert.Null(design.Manifest);
            Assert.Equal("model_development", design.RequestDomain);

            // The same request type "user_data" is rejected by the execution routing decision but
            // accepted by AIRequestTypeDecision, so the two types allow different request kinds.
            var userData = new AIExecutionRoutingDecision { RequestType = "user_data" };
            userData.Normalize();
            Assert.False(userData.IsValid);
            Assert.True(new AIRequestTypeDecision { RequestType = "user_data" }.IsValid);
        }

        [Fact]
        public void OperationArguments_AreCheckedAgainstTheToolSchema()
        {
            // Schema under test: name is a required non-empty string, count an integer of at least
            // 1, kind one of "a" or "b", and no other root properties are allowed.
            var definition = new AIToolDefinition
            {
                Function = new AIToolFunctionDefinition
                {
                    Name = "model_test",
                    Parameters = JObject.Parse("{'type':'object','properties':{'name':{'type':'string','minLength':1}," +
                        "'count':{'type':'integer','minimum':1},'kind':{'type':'string','enum':['a','b']}},'required':['name'],'additionalProperties':false}")
                }
            };

            // Conforming arguments pass without throwing; each following call breaks exactly one
            // rule of the schema.
            AIToolRegistry.ValidateArgumentsAgainstDefinition(definition, JObject.Parse("{'name':'x','count':2,'kind':'a'}"));
            Assert.Throws<AIModelOperationValidationException>(() => AIToolRegistry.ValidateArgumentsAgainstDefinition(definition, JObject.Parse("{'count':2}")));
            // Count arrives as the string "2", which is refused, so a numeric-looking string is
            // not coerced to an integer.
            Assert.Throws<AIModelOperationValidationException>(() => AIToolRegistry.ValidateArgumentsAgainstDefinition(definition, JObject.Parse("{'name':'x','count':'2'}")));
            Assert.Throws<AIModelOperationValidationException>(() => AIToolRegistry.ValidateArgumentsAgainstDefinition(definition, JObject.Parse("{'name':'x','kind':'c'}")));
            Assert.Throws<AIModelOperationValidationException>(() => AIToolRegistry.ValidateArgumentsAgainstDefinition(definition, JObject.Parse("{'name':'x','extra':1}")));
            // The unknown "extra" property refused just above passes once unknown root properties
            // are tolerated.
            AIToolRegistry.ValidateArgumentsAgainstDefinition(definition, JObject.Parse("{'name':'x','extra':1}"), tolerateUnknownRootProperties: true);
        }

        [Fact]
        public void Manifest_IsRegroupedAndValidated()
        {
            // Both targets start in execution_model_structure; the dictionary target uses action
            // "add". One read names an object by formula_ident "dic1" and the other by name.
            var manifest = JsonConvert.DeserializeObject<AIExecutionManifest>(
                "{'source':'direct','groups':[{'group_id':'execution_model_structure','targets':[" +
                "{'target_id':'area','target_kind':'Area.Object','target_kind_action':'create','formula_ident':'AR1','target_spec':{}}," +
                "{'target_id':'dic','target_kind':'UserDictionary.Object','target_kind_action':'add','formula_ident':'DIC1','target_spec':{'owner_target_id':'area'}}]," +
                "'model_reads':[{'formula_ident':'dic1','sections':['dictionary.structure']},{'name':'Other','sections':['area.summary']}]}]}");

            // Regrouping is expected to move the UserDictionary target into an
            // execution_dictionaries group placed first. The read "dic1" follows it there although
            // the target's ident is "DIC1", while the read by name stays behind.
            AICommonExecutionRuntime.NormalizeCanonicalGroups(manifest);
            Assert.Equal(new[] { "execution_dictionaries", "execution_model_structure" }, manifest.Groups.Select(group => group.GroupId));
            Assert.Equal("dic", manifest.Groups[0].Targets.Single().TargetId);
            Assert.Equal("dic1", manifest.Groups[0].ModelReads.Single().FormulaIdent);
            Assert.Equal("Other", manifest.Groups[1].ModelReads.Single().Name);

            // Validation succeeds and, as a side effect, rewrites the "add" action to "create".
            var valid = AICommonExecutionRuntime.ValidateManifest(manifest);
            Assert.True(valid.Success);
            Assert.Equal("create", manifest.Groups[0].Targets[0].TargetKindAction);

            // Renaming "area" to the reserved-looking "t1" also leaves dic's owner_target_id
            // "area" unresolved. Together with the null ident, null spec and unknown section, each
            // break should yield its own issue code in one validation pass.
            manifest.Groups[1].Targets[0].TargetId = "t1";
            manifest.Groups[1].Targets[0].FormulaIdent = null;
            manifest.Groups[1].Targets[0].TargetSpec = null;
            manifest.Groups[1].ModelReads[0].Sections = new List<string> { "nonsense" };
            var codes = AICommonExecutionRuntime.ValidateManifest(manifest).Issues.Select(issue => issue.Code).ToList();
            Assert.Contains("target_id_reserved", codes);
            Assert.Contains("unknown_target_reference", codes);
            Assert.Contains("formula_ident_required_for_new_object", codes);
            Assert.Contains("target_spec_required", codes);
            Assert.Contains("unknown_model_read_section", codes);
        }

        [Fact]
        public void CompletedDesign_IsLoweredToAnOrderedManifest()
        {
            // A reused system dictionary (object 77), a new user dictionary, and an area holding
            // formula f1 that consumes a read of object 77.
            var project = JObject.Parse(
                "{'schema_version':1,'dictionaries':[{'design_id':'sys','target_kind':'SystemDictionary','action':'reuse','object_id':'77'}," +
                "{'design_id':'dic','target_kind':'UserDictionary.Object','action':'create','formula_ident':'DIC1','name':'Товары'}]," +
                "'areas':[{'design_id':'area','target_kind':'Area.Object','action':'create','formula_ident':'AR1'," +
                "'model_reads':[{'consumer_design_id':'f1','object_id':'77','sections':['dictionary.values']}]," +
                "'formulas':[{'design_id':'f1','target_kind':'Area.Formulas','action':'create','application_semantics':'sum'}]}]}").ToObject<AIDesignCompletedProject>();

            // Lowering is expected to produce three groups in fixed order. The reused dictionary
            // yields no target. The formula target takes its area's ident "AR1" and carries
            // application_semantics in its spec. The read lands in the calculation group of its
            // consumer f1, not in the structure group.
            var lowering = AIDesignExecutionManifestLowering.Lower(project);
            Assert.True(lowering.Success, string.Join("; ", lowering.Errors));
            Assert.Equal("design", lowering.Manifest.Source);
            Assert.Equal(new[] { "execution_dictionaries", "execution_model_structure", "execution_calculations" }, lowering.Manifest.Groups.Select(group => group.GroupId));
            Assert.DoesNotContain(lowering.Manifest.Groups.SelectMany(group => group.Targets), target => target.TargetId == "sys");
            var formula = lowering.Manifest.Groups[2].Targets.Single();
            Assert.Equal("AR1", formula.FormulaIdent);
            Assert.Equal("sum", (string)formula.TargetSpec["application_semantics"]);
            Assert.Equal("77", lowering.Manifest.Groups[2].ModelReads.Single().ObjectId);
            Assert.Empty(lowering.Manifest.Groups[1].ModelReads);

            // An unknown action is enough to fail the whole lowering.
            project.Areas[0].Action = "explode";
            Assert.False(AIDesignExecutionManifestLowering.Lower(project).Success);
            Assert.DoesNotContain("Area.Object", AIDesignExecutionManifestLowering.GetAdditionalObjectTargetKinds());
            Assert.Contains("TableData.Object", AIDesignExecutionManifestLowering.GetAdditionalObjectTargetKinds());
        }

        [Fact]
        public void ExecutedPlanStep_ReachesTheModelByItsName()
        {
            // the model tools send a step's state as State.ToString(); its aliases ResultChecked and Completed share the value
            Assert.Equal("Executed", AIOperationPlanItemState.Executed.ToString());
        }
    }
}

/*
 * Registers a catalogue of model-object operations in an MShOperationRegistry, one pass per value
 * of the MSHGnTypes enum, and builds every operation code as a text prefix plus the type's integer
 * value. RegisterStandardGnOperations walks every enum value and hands each one to
 * RegisterForGnType. That method builds the definitions, registers them, and only then adds one
 * binding per registered definition, tying its OperationCode to the type's numeric key for the
 * whole object and never for a part. Which extra operations a type gets is decided by equality
 * checks against specific enum members and by Supports* predicates. The public Get*OperationCode
 * methods let other code rebuild the same code strings without a registry.
 */
using System;
using System.Linq;

namespace ElveBex.GeneralObjects
{
    public static partial class MShGnOperationsRegistrar
    {
        /// <summary>
        /// Returns a snapshot of the canonical selection actions for AI-facing consumers. LINQ
        /// ToArray always allocates a new array, so a caller that casts the result and writes into
        /// it changes only its own copy, not the shared collection behind it.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<string> GetCanonicalSelectionActionsForAi()
        {
            // Materialising here also means later changes to the source collection are not seen
            // through an already returned sequence; callers must call again to observe them.
            return CanonicalSelectionActions.ToArray();
        }

        /// <summary>
        /// Same snapshot pattern as the selection actions above, applied to the canonical selection
        /// operation types: a fresh array per call, detached from the shared source.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<string> GetCanonicalSelectionOperationTypesForAi()
        {
            return CanonicalSelectionOperationTypes.ToArray();
        }

        /// <summary>
        /// Entry point that fills a registry with operations for every MSHGnTypes value; calling it
        /// twice on the same registry repeats every RegisterOperation and AddBinding call, and what
        /// the registry does with repeats is decided by the registry, not here.
        /// </summary>
        public static void RegisterStandardGnOperations(MShOperationRegistry registry)
        {
            // Fails fast before any enumeration, so a null registry never leaves a partially
            // filled state behind.
            if (registry == null) throw new ArgumentNullException("registry");

            // Enum.GetValues returns the values sorted by their unsigned numeric magnitude, so
            // types are registered in ascending numeric order rather than declaration order;
            // nothing in RegisterForGnType depends on that order.
            var values = Enum.GetValues(typeof(ElveBex.DraroTro.MSHGnTypes));
            foreach (var value in values)
            {
                // GetValues yields a non-generic Array, so each element arrives boxed as object
                // and must be cast back to the enum before it can be passed on.
                var gnType = (ElveBex.DraroTro.MSHGnTypes)value;
                RegisterForGnType(registry, gnType);
            }
        }

        /// <summary>
        /// Builds, registers and binds all operations that apply to one type. Registration always
        /// runs before binding, so every binding references a code the registry has already been
        /// given. Public so a single type can be re-registered on its own, which is why it repeats
        /// the null check.
        /// </summary>
        public static void RegisterForGnType(MShOperationRegistry registry, ElveBex.DraroTro.MSHGnTypes gnType)
        {
            // Repeated here because callers may reach this method directly without passing through
            // RegisterStandardGnOperations.
            if (registry == null) throw new ArgumentNullException("registry");

            // Create and edit-description are built for every type without a predicate, so every
            // type gets at least these two operations and two bindings.
            var createDef = BuildCreateOperationDefinition(gnType);
            var editDescriptionDef = BuildEditDescriptionOperationDefinition(gnType);
            // Delete is optional per type; a null here is the marker the later binding section
            // relies on to skip the delete binding.
            var deleteDef = SupportsDeleteOperation(gnType)
                ? BuildDeleteOperationDefinition(gnType)
                : null;
            // Move follows the same null-as-absent convention as delete.
            var moveDef = SupportsMoveOperation(gnType)
                ? BuildMoveOperationDefinition(gnType)
                : null;
            // Every optional definition starts as null and is assigned only inside the branch that
            // registers it. The binding section below tests each one for null, so a non-null
            // variable always means the definition was registered first.
            MShOperationDefinition editPropertiesDef = null;
            MShOperationDefinition externalDataMappingDef = null;
            MShOperationDefinition copyProfileDef = null;
            MShOperationDefinition reportConfigDef = null;
            MShOperationDefinition defineSelectionDef = null;
            MShOperationDefinition editAreaSelectionDef = null;
            MShOperationDefinition editAreaDisplayedFieldsDef = null;
            MShOperationDefinition defineAreaDictionariesDef = null;
            MShOperationDefinition editAreaMeasuresDef = null;
            MShOperationDefinition moveAreaDictionaryDef = null;
            MShOperationDefinition setAreaHorizontalFilterDef = null;
            MShOperationDefinition setAreaVerticalFilterDef = null;
            MShOperationDefinition setAreaDictionaryFormatDef = null;
            MShOperationDefinition editAreaFormatParametersDef = null;
            MShOperationDefinition createAreaAxisFormatRuleDef = null;
            MShOperationDefinition editAreaAxisFormatRuleDef = null;
            MShOperationDefinition deleteAreaAxisFormatRuleDef = null;
            MShOperationDefinition moveAreaAxisFormatRuleDef = null;
            MShOperationDefinition defineAreaMeasureDataFormatDef = null;
            MShOperationDefinition setAreaMeasureHeaderLevelDef = null;
            MShOperationDefinition createAreaMeasureFormulaDef = null;
            MShOperationDefinition editAreaMeasureFormulaDef = null;
            MShOperationDefinition deleteAreaMeasureFormulaDef = null;
            MShOperationDefinition moveAreaMeasureFormulaDef = null;
            MShOperationDefinition setAreaMeasureFormulaSelectionsDef = null;
            MShOperationDefinition toggleAreaMeasureFormulaHierarchyDef = null;
            MShOperationDefinition openTableDataDef = null;
            MShOperationDefinition saveTableDataDef = null;
            MShOperationDefinition editDictionaryPropertiesDef = null;
            MShOperationDefinition editValuesDef = null;
            MShOperationDefinition loadValuesDef = null;
            MShOperationDefinition addSavedSelectionDef = null;
            MShOperationDefinition editSavedSelectionDef = null;
            MShOperationDefinition deleteSavedSelectionDef = null;
            MShOperationDefinition loadTableDataValuesDef = null;

            // Registration happens in a fixed order: base operations first, then type-specific
            // blocks. All bindings are added afterwards in a separate pass.
            registry.RegisterOperation(createDef);
            registry.RegisterOperation(editDescriptionDef);
            // The null guard mirrors the conditional build above; passing null to the registry is
            // never attempted.
            if (deleteDef != null) registry.RegisterOperation(deleteDef);
            if (moveDef != null) registry.RegisterOperation(moveDef);

            // Unlike delete and move, the optional definitions from here on are built and
            // registered inside the same branch, so building and registering can never get out of
            // step.
            if (SupportsEditPropertiesOperation(gnType))
            {
                editPropertiesDef = BuildEditPropertiesOperationDefinition(gnType);
                registry.RegisterOperation(editPropertiesDef);
            }

            if (SupportsExternalDataMappingOperation(gnType))
            {
                externalDataMappingDef = BuildConfigureExternalDataMappingOperationDefinition(gnType);
                registry.RegisterOperation(externalDataMappingDef);
            }

            // DBImport, WebImport and FileImport each get a load-values operation whose code
            // embeds their own type number, because the getter takes the type as an argument.
            if (IsTableDataImportType(gnType))
            {
                loadTableDataValuesDef = BuildLoadTableDataValuesOperationDefinition(gnType);
                registry.RegisterOperation(loadTableDataValuesDef);
            }

            // Copy and Report are matched by direct equality, and their builders take no type
            // argument, since each operation exists for exactly one type.
            if (gnType == ElveBex.DraroTro.MSHGnTypes.Copy)
            {
                copyProfileDef = BuildConfigureCopyProfileOperationDefinition();
                registry.RegisterOperation(copyProfileDef);
            }

            if (gnType == ElveBex.DraroTro.MSHGnTypes.Report)
            {
                reportConfigDef = BuildConfigureReportOperationDefinition();
                registry.RegisterOperation(reportConfigDef);
            }

            // Whether a type can define a selection is decided by the predicate alone; the
            // definition embeds the caller's type number through GetDefineSelectionOperationCode.
            if (SupportsDefineSelectionOperation(gnType))
            {
                defineSelectionDef = BuildDefineSelectionOperationDefinition(gnType);
                registry.RegisterOperation(defineSelectionDef);
            }

            // Area and TableData share one block. The builders inside take no type argument, so
            // whatever they return cannot vary between the two types; only the bindings below,
            // keyed by objectTypeKey, tell the two apart.
            if (gnType == ElveBex.DraroTro.MSHGnTypes.Area || gnType == ElveBex.DraroTro.MSHGnTypes.TableData)
            {
                // All twenty-one definitions are built first and registered afterwards, so an
                // exception from any builder leaves none of this block registered for the type.
                editAreaSelectionDef = BuildEditAreaSelectionOperationDefinition();
                editAreaDisplayedFieldsDef = BuildEditAreaDisplayedFieldsOperationDefinition();
                editAreaMeasuresDef = BuildEditAreaMeasuresOperationDefinition();
                defineAreaDictionariesDef = BuildDefineAreaDictionariesOperationDefinition();
                moveAreaDictionaryDef = BuildMoveAreaDictionaryOperationDefinition();
                setAreaHorizontalFilterDef = BuildSetAreaHorizontalFilterOperationDefinition();
                setAreaVerticalFilterDef = BuildSetAreaVerticalFilterOperationDefinition();
                setAreaDictionaryFormatDef = BuildSetAreaDictionaryFormatOperationDefinition();
                editAreaFormatParametersDef = BuildEditAreaFormatParametersOperationDefinition();
                createAreaAxisFormatRuleDef = BuildCreateAreaAxisFormatRuleOperationDefinition();
                editAreaAxisFormatRuleDef = BuildEditAreaAxisFormatRuleOperationDefinition();
                deleteAreaAxisFormatRuleDef = BuildDeleteAreaAxisFormatRuleOperationDefinition();
                moveAreaAxisFormatRuleDef = BuildMoveAreaAxisFormatRuleOperationDefinition();
                defineAreaMeasureDataFormatDef = BuildDefineAreaMeasureDataFormatOperationDefinition();
                setAreaMeasureHeaderLevelDef = BuildSetAreaMeasureHeaderLevelOperationDefinition();
                createAreaMeasureFormulaDef = BuildCreateAreaMeasureFormulaOperationDefinition();
                editAreaMeasureFormulaDef = BuildEditAreaMeasureFormulaOperationDefinition();
                deleteAreaMeasureFormulaDef = BuildDeleteAreaMeasureFormulaOperationDefinition();
                moveAreaMeasureFormulaDef = BuildMoveAreaMeasureFormulaOperationDefinition();
                setAreaMeasureFormulaSelectionsDef = BuildSetAreaMeasureFormulaSelectionsOperationDefinition();
                toggleAreaMeasureFormulaHierarchyDef = BuildToggleAreaMeasureFormulaHierarchyCalculationOperationDefinition();
                // Registration order inside the block matches the order in which the definitions
                // were built.
                registry.RegisterOperation(editAreaSelectionDef);
                registry.RegisterOperation(editAreaDisplayedFieldsDef);
                registry.RegisterOperation(editAreaMeasuresDef);
                registry.RegisterOperation(defineAreaDictionariesDef);
                registry.RegisterOperation(moveAreaDictionaryDef);
                registry.RegisterOperation(setAreaHorizontalFilterDef);
                registry.RegisterOperation(setAreaVerticalFilterDef);
                registry.RegisterOperation(setAreaDictionaryFormatDef);
                registry.RegisterOperation(editAreaFormatParametersDef);
                registry.RegisterOperation(createAreaAxisFormatRuleDef);
                registry.RegisterOperation(editAreaAxisFormatRuleDef);
                registry.RegisterOperation(deleteAreaAxisFormatRuleDef);
                registry.RegisterOperation(moveAreaAxisFormatRuleDef);
                registry.RegisterOperation(defineAreaMeasureDataFormatDef);
                registry.RegisterOperation(setAreaMeasureHeaderLevelDef);
                registry.RegisterOperation(createAreaMeasureFormulaDef);
                registry.RegisterOperation(editAreaMeasureFormulaDef);
                registry.RegisterOperation(deleteAreaMeasureFormulaDef);
                registry.RegisterOperation(moveAreaMeasureFormulaDef);
                registry.RegisterOperation(setAreaMeasureFormulaSelectionsDef);
                registry.RegisterOperation(toggleAreaMeasureFormulaHierarchyDef);
                // Open and save are nested inside the Area/TableData block, so they can only ever
                // be registered for TableData; Area never receives them.
                if (gnType == ElveBex.DraroTro.MSHGnTypes.TableData)
                {
                    openTableDataDef = BuildOpenTableDataOperationDefinition();
                    registry.RegisterOperation(openTableDataDef);

                    saveTableDataDef = BuildSaveTableDataOperationDefinition();
                    registry.RegisterOperation(saveTableDataDef);
                }
            }

            // The values-editing operations are limited to UserDictionary.
            if (gnType == ElveBex.DraroTro.MSHGnTypes.UserDictionary)
            {
                editDictionaryPropertiesDef = BuildEditDictionaryPropertiesOperationDefinition();
                registry.RegisterOperation(editDictionaryPropertiesDef);
                editValuesDef = BuildEditValuesOperationDefinition();
                registry.RegisterOperation(editValuesDef);
                loadValuesDef = BuildLoadValuesOperationDefinition();
                registry.RegisterOperation(loadValuesDef);
            }

            // Saved-selection operations cover both dictionary kinds. Their code getters always
            // embed UserDictionary's number, so the operation code is the same string whichever
            // kind is being registered; the binding then ties it to the current type's key.
            if (gnType == ElveBex.DraroTro.MSHGnTypes.UserDictionary ||
                gnType == ElveBex.DraroTro.MSHGnTypes.SystemDictionary)
            {
                addSavedSelectionDef = BuildAddSavedSelectionOperationDefinition();
                editSavedSelectionDef = BuildEditSavedSelectionOperationDefinition();
                deleteSavedSelectionDef = BuildDeleteSavedSelectionOperationDefinition();
                registry.RegisterOperation(addSavedSelectionDef);
                registry.RegisterOperation(editSavedSelectionDef);
                registry.RegisterOperation(deleteSavedSelectionDef);
            }

            // Computed once and reused by every binding below; it is the bare integer text of the
            // type, with no prefix.
            var objectTypeKey = GetObjectTypeKey(gnType);

            // Every binding in this method uses the same flags: allowed on the whole object,
            // disallowed on a part of it. Only OperationCode changes from one binding to the next.
            registry.AddBinding(new MShOperationBinding
            {
                OperationCode = createDef.OperationCode,
                ObjectType = objectTypeKey,
                AllowWholeObject = true,
                AllowObjectPart = false
            });

            registry.AddBinding(new MShOperationBinding
            {
                OperationCode = editDescriptionDef.OperationCode,
                ObjectType = objectTypeKey,
                AllowWholeObject = true,
                AllowObjectPart = false
            });

            // From here on each binding is guarded by the null check of its definition, which by
            // the rule above is equivalent to "this definition was registered for this type".
            if (deleteDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = deleteDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            if (moveDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = moveDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            // Only types accepted by SupportsEditPropertiesOperation reach this binding; for the
            // rest the variable stayed null.
            if (editPropertiesDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = editPropertiesDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            if (externalDataMappingDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = externalDataMappingDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            if (loadTableDataValuesDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = loadTableDataValuesDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            if (copyProfileDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = copyProfileDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            if (reportConfigDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = reportConfigDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            if (defineSelectionDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = defineSelectionDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            // The Area/TableData bindings are written one per definition in the same order as the
            // variables were declared, not in registration order; for example, measures is
            // registered before dictionaries but bound after it.
            if (editAreaSelectionDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = editAreaSelectionDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            if (editAreaDisplayedFieldsDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = editAreaDisplayedFieldsDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            if (defineAreaDictionariesDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = defineAreaDictionariesDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            if (editAreaMeasuresDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = editAreaMeasuresDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            if (moveAreaDictionaryDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = moveAreaDictionaryDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            if (setAreaHorizontalFilterDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = setAreaHorizontalFilterDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            if (setAreaVerticalFilterDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = setAreaVerticalFilterDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            if (setAreaDictionaryFormatDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = setAreaDictionaryFormatDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            if (editAreaFormatParametersDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = editAreaFormatParametersDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            if (createAreaAxisFormatRuleDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = createAreaAxisFormatRuleDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            if (editAreaAxisFormatRuleDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = editAreaAxisFormatRuleDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            if (deleteAreaAxisFormatRuleDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = deleteAreaAxisFormatRuleDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            if (moveAreaAxisFormatRuleDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = moveAreaAxisFormatRuleDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            if (defineAreaMeasureDataFormatDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = defineAreaMeasureDataFormatDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            if (setAreaMeasureHeaderLevelDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = setAreaMeasureHeaderLevelDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            if (createAreaMeasureFormulaDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = createAreaMeasureFormulaDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            if (editAreaMeasureFormulaDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = editAreaMeasureFormulaDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            if (deleteAreaMeasureFormulaDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = deleteAreaMeasureFormulaDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            if (moveAreaMeasureFormulaDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = moveAreaMeasureFormulaDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            if (setAreaMeasureFormulaSelectionsDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = setAreaMeasureFormulaSelectionsDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            if (toggleAreaMeasureFormulaHierarchyDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = toggleAreaMeasureFormulaHierarchyDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            // Open and save bindings exist only when the TableData branch assigned them, so they
            // never appear for Area.
            if (openTableDataDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = openTableDataDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            if (saveTableDataDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = saveTableDataDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            // The dictionary-properties, values and load-values bindings depend on the
            // UserDictionary block alone.
            if (editDictionaryPropertiesDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = editDictionaryPropertiesDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            if (editValuesDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = editValuesDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            if (loadValuesDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = loadValuesDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            // Saved-selection bindings are added for both UserDictionary and SystemDictionary,
            // each time with that type's own key.
            if (addSavedSelectionDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = addSavedSelectionDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            if (editSavedSelectionDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = editSavedSelectionDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }

            // Last binding; any new optional operation needs a null-initialised variable above, a
            // build-and-register branch, and a matching guarded binding here.
            if (deleteSavedSelectionDef != null)
            {
                registry.AddBinding(new MShOperationBinding
                {
                    OperationCode = deleteSavedSelectionDef.OperationCode,
                    ObjectType = objectTypeKey,
                    AllowWholeObject = true,
                    AllowObjectPart = false
                });
            }
        }

        /// <summary>
        /// Operation codes are the prefix followed by the enum's integer value, so a type with
        /// numeric value 5 yields "GnCreate_5". The suffix equals GetObjectTypeKey for the same
        /// type.
        /// </summary>
        public static string GetCreateOperationCode(ElveBex.DraroTro.MSHGnTypes gnType)
        {
            // Convert.ToInt32 turns the enum into its underlying number, so renaming an enum
            // member keeps the code stable, while renumbering it changes every stored code for
            // that type.
            return "GnCreate_" + Convert.ToInt32(gnType).ToString();
        }

        public static string GetEditDescriptionOperationCode(ElveBex.DraroTro.MSHGnTypes gnType)
        {
            return "GnEditDescription_" + Convert.ToInt32(gnType).ToString();
        }

        public static string GetDeleteOperationCode(ElveBex.DraroTro.MSHGnTypes gnType)
        {
            return "GnDelete_" + Convert.ToInt32(gnType).ToString();
        }

        public static string GetMoveOperationCode(ElveBex.DraroTro.MSHGnTypes gnType)
        {
            return "GnMove_" + Convert.ToInt32(gnType).ToString();
        }

        public static string GetEditPropertiesOperationCode(ElveBex.DraroTro.MSHGnTypes gnType)
        {
            return "GnEditProperties_" + Convert.ToInt32(gnType).ToString();
        }

        /// <summary>
        /// The type is fixed rather than passed in: the suffix is always UserDictionary's number,
        /// since the values operations are registered only for that type.
        /// </summary>
        public static string GetEditValuesOperationCode()
        {
            return "GnEditValues_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.UserDictionary).ToString();
        }

        public static string GetLoadValuesOperationCode()
        {
            return "GnLoadValues_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.UserDictionary).ToString();
        }

        /// <summary>
        /// The suffix is UserDictionary's number even though saved selections are also registered
        /// for SystemDictionary, so both dictionary kinds resolve to this one code string.
        /// </summary>
        public static string GetAddSavedSelectionOperationCode()
        {
            return "GnAddSavedSelection_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.UserDictionary).ToString();
        }

        public static string GetEditSavedSelectionOperationCode()
        {
            return "GnEditSavedSelection_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.UserDictionary).ToString();
        }

        public static string GetDeleteSavedSelectionOperationCode()
        {
            return "GnDeleteSavedSelection_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.UserDictionary).ToString();
        }

        /// <summary>
        /// Fixed to UserDictionary, matching the only branch in RegisterForGnType that registers
        /// dictionary properties.
        /// </summary>
        public static string GetEditDictionaryPropertiesOperationCode()
        {
            return "GnEditDictionaryProperties_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.UserDictionary).ToString();
        }

        /// <summary>
        /// Takes the type because external data mapping is registered for every type that passes
        /// its predicate, each under its own suffix.
        /// </summary>
        public static string GetConfigureExternalDataMappingOperationCode(ElveBex.DraroTro.MSHGnTypes gnType)
        {
            return "GnConfigureExternalDataMapping_" + Convert.ToInt32(gnType).ToString();
        }

        /// <summary>
        /// Parameterised so each import type gets its own code, for example
        /// "GnLoadTableDataValues_" followed by that import type's number.
        /// </summary>
        public static string GetLoadTableDataValuesOperationCode(ElveBex.DraroTro.MSHGnTypes gnType)
        {
            return "GnLoadTableDataValues_" + Convert.ToInt32(gnType).ToString();
        }

        /// <summary>
        /// Recognises the load-table-data family by prefix alone, so it matches the code of any
        /// import type without knowing its number.
        /// </summary>
        public static bool IsLoadTableDataValuesOperationCode(string operationCode)
        {
            // Null, empty and whitespace-only input returns false before StartsWith runs. The
            // comparison is ordinal and case-insensitive, so "gnloadtabledatavalues_7" matches;
            // the suffix is not checked, so "GnLoadTableDataValues_" with nothing after it also
            // matches.
            return !string.IsNullOrWhiteSpace(operationCode) &&
                operationCode.StartsWith("GnLoadTableDataValues_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Fixed to Copy, the only type whose branch registers the copy profile operation.
        /// </summary>
        public static string GetConfigureCopyProfileOperationCode()
        {
            return "GnConfigureCopyProfile_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.Copy).ToString();
        }

        /// <summary>
        /// Fixed to Report, mirroring the equality check in RegisterForGnType.
        /// </summary>
        public static string GetConfigureReportOperationCode()
        {
            return "GnConfigureReport_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.Report).ToString();
        }

        /// <summary>
        /// Open and save carry TableData's number because only TableData ever registers them.
        /// </summary>
        public static string GetOpenTableDataOperationCode()
        {
            return "GnOpenTableData_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.TableData).ToString();
        }

        public static string GetSaveTableDataOperationCode()
        {
            return "GnSaveTableData_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.TableData).ToString();
        }

        /// <summary>
        /// Parameterised because define-selection is offered to every type its predicate accepts.
        /// </summary>
        public static string GetDefineSelectionOperationCode(ElveBex.DraroTro.MSHGnTypes gnType)
        {
            return "GnDefineSelection_" + Convert.ToInt32(gnType).ToString();
        }

        /// <summary>
        /// Every Area* code getter from here on embeds Area's number, even though the same
        /// operations are also registered and bound for TableData; the code alone therefore does
        /// not reveal which of the two types it was bound to.
        /// </summary>
        public static string GetEditAreaSelectionOperationCode()
        {
            return "GnEditAreaSelection_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.Area).ToString();
        }

        public static string GetEditAreaDisplayedFieldsOperationCode()
        {
            return "GnEditAreaDisplayedFields_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.Area).ToString();
        }

        public static string GetSetAreaDictionaryFormatOperationCode()
        {
            return "GnSetAreaDictionaryFormat_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.Area).ToString();
        }

        public static string GetEditAreaFormatParametersOperationCode()
        {
            return "GnEditAreaFormatParameters_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.Area).ToString();
        }

        public static string GetCreateAreaAxisFormatRuleOperationCode()
        {
            return "GnCreateAreaAxisFormatRule_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.Area).ToString();
        }

        public static string GetEditAreaAxisFormatRuleOperationCode()
        {
            return "GnEditAreaAxisFormatRule_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.Area).ToString();
        }

        public static string GetDeleteAreaAxisFormatRuleOperationCode()
        {
            return "GnDeleteAreaAxisFormatRule_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.Area).ToString();
        }

        public static string GetMoveAreaAxisFormatRuleOperationCode()
        {
            return "GnMoveAreaAxisFormatRule_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.Area).ToString();
        }

        public static string GetDefineAreaDictionariesOperationCode()
        {
            return "GnDefineAreaDictionaries_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.Area).ToString();
        }

        public static string GetEditAreaMeasuresOperationCode()
        {
            return "GnEditAreaMeasures_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.Area).ToString();
        }

        public static string GetMoveAreaDictionaryOperationCode()
        {
            return "GnMoveAreaDictionary_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.Area).ToString();
        }

        public static string GetSetAreaHorizontalFilterOperationCode()
        {
            return "GnSetAreaHorizontalFilter_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.Area).ToString();
        }

        public static string GetSetAreaVerticalFilterOperationCode()
        {
            return "GnSetAreaVerticalFilter_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.Area).ToString();
        }

        public static string GetDefineAreaMeasureDataFormatOperationCode()
        {
            return "GnDefineAreaMeasureDataFormat_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.Area).ToString();
        }

        public static string GetSetAreaMeasureHeaderLevelOperationCode()
        {
            return "GnSetAreaMeasureHeaderLevel_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.Area).ToString();
        }

        public static string GetCreateAreaMeasureFormulaOperationCode()
        {
            return "GnCreateAreaMeasureFormula_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.Area).ToString();
        }

        public static string GetEditAreaMeasureFormulaOperationCode()
        {
            return "GnEditAreaMeasureFormula_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.Area).ToString();
        }

        public static string GetDeleteAreaMeasureFormulaOperationCode()
        {
            return "GnDeleteAreaMeasureFormula_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.Area).ToString();
        }

        public static string GetMoveAreaMeasureFormulaOperationCode()
        {
            return "GnMoveAreaMeasureFormula_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.Area).ToString();
        }

        public static string GetSetAreaMeasureFormulaSelectionsOperationCode()
        {
            return "GnSetAreaMeasureFormulaSelections_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.Area).ToString();
        }

        /// <summary>
        /// Last of the Area-suffixed getters; like the others it takes no argument and returns one
        /// fixed string.
        /// </summary>
        public static string GetToggleAreaMeasureFormulaHierarchyCalculationOperationCode()
        {
            return "GnToggleAreaMeasureFormulaHierarchyCalculation_" + Convert.ToInt32(ElveBex.DraroTro.MSHGnTypes.Area).ToString();
        }

        /// <summary>
        /// Object-type keys are just the integer text of the enum value, for example "5". Bindings
        /// use this key, and it is the same digits that end the per-type operation codes.
        /// </summary>
        public static string GetObjectTypeKey(ElveBex.DraroTro.MSHGnTypes gnType)
        {
            return Convert.ToInt32(gnType).ToString();
        }

        /// <summary>
        /// Joins six labelled fields into one multi-line block used as an operation's
        /// AiDescription. Field order is fixed and the last line has no trailing newline.
        /// </summary>
        private static string BuildAiOperationDescription(
            string purpose,
            string modelPanelContext,
            string target,
            string result,
            string executionMode,
            string restrictions)
        {
            // C# string concatenation treats a null argument as empty, so a missing field leaves
            // its label with nothing after it instead of throwing.
            return
                "Назначение: " + purpose + "\n" +
                "Контекст ModelPanel2: " + modelPanelContext + "\n" +
                "Цель: " + target + "\n" +
                "Результат: " + result + "\n" +
                "Режим выполнения: " + executionMode + "\n" +
                "Ограничения и подготовка: " + restrictions;
        }

        /// <summary>
        /// Returns extra text about allowed parents for the create operation of selected types, or
        /// null when no constraint applies. Callers drop a null or whitespace result with
        /// IsNullOrWhiteSpace.
        /// </summary>
        private static string GetAiCreateParentConstraint(ElveBex.DraroTro.MSHGnTypes gnType)
        {
            // The checks run in sequence and the first match wins. Task and ActionGroup are
            // matched exactly before the broader groups, so a type covered by a later predicate
            // never receives text meant for them.
            if (gnType == ElveBex.DraroTro.MSHGnTypes.Task)
                return "Допустимый родитель: только существующий системный раздел заданий (SystemFolder с GnCode, равным системному TaskCode). Используй его фактический код из модели; Worksheet/Area родителями Task не являются.";
            if (gnType == ElveBex.DraroTro.MSHGnTypes.ActionGroup)
                return "Допустимый родитель: только Task (GnType 18). ActionGroup является необязательным контейнером действий внутри задания.";
            // Import types are tested before IsTaskActionEditPropertiesType, so if an import type
            // also satisfied that predicate it would still get the text that includes TableData as
            // a parent.
            if (IsTableDataImportType(gnType))
                return "Допустимый родитель: Task (GnType 18), ActionGroup (GnType 21) или TableData (GnType 16). Под TableData объект является собственным источником загрузки табличных данных.";
            if (IsTaskActionEditPropertiesType(gnType))
                return "Допустимый родитель: Task (GnType 18) или ActionGroup (GnType 21). Это действие задания, а не самостоятельный Task.";
            // Null rather than empty string, which is why each consumer guards with
            // IsNullOrWhiteSpace before appending.
            return null;
        }

        /// <summary>
        /// The three import kinds that get a load-table-data operation, direct AI execution flags
        /// on create, and their own parent constraint text.
        /// </summary>
        private static bool IsTableDataImportType(ElveBex.DraroTro.MSHGnTypes gnType)
        {
            return gnType == ElveBex.DraroTro.MSHGnTypes.DBImport ||
                gnType == ElveBex.DraroTro.MSHGnTypes.WebImport ||
                gnType == ElveBex.DraroTro.MSHGnTypes.FileImport;
        }

        /// <summary>
        /// Builds the create definition for one type. A fixed set of types gets an optional parent
        /// and the rest get a required one, and that choice drives the policy, the AI texts and the
        /// parentCode parameter together.
        /// </summary>
        private static MShOperationDefinition BuildCreateOperationDefinition(ElveBex.DraroTro.MSHGnTypes gnType)
        {
            var gnTypeName = GetGnTypeName(gnType);
            var gnTypeNameInGenitive = GetGnTypeNameInGenitiveCase(gnType);
            // Workbook, WorkbookWithDic, UserDictionary, UserDictionaryAlias and TableData are the
            // types treated as root types; any other value, including types added to the enum
            // later, falls into the required-parent path.
            var isRootWorkbookType = gnType == ElveBex.DraroTro.MSHGnTypes.Workbook ||
                gnType == ElveBex.DraroTro.MSHGnTypes.WorkbookWithDic ||
                gnType == ElveBex.DraroTro.MSHGnTypes.UserDictionary ||
                gnType == ElveBex.DraroTro.MSHGnTypes.UserDictionaryAlias ||
                gnType == ElveBex.DraroTro.MSHGnTypes.TableData;
            // Only two outcomes here: OptionalDefault for root types and Required for everything
            // else.
            var parentPolicy = isRootWorkbookType
                ? MShOperationParentPolicy.OptionalDefault
                : MShOperationParentPolicy.Required;
            // Evaluated once and reused in three places below: the AI target text, the
            // restrictions text, and the parameter description.
            var aiCreateParentConstraint = GetAiCreateParentConstraint(gnType);

            // DisplayName is built from the genitive form and Description from the plain name, so
            // both name helpers must handle every enum value.
            var def = new MShOperationDefinition
            {
                OperationCode = GetCreateOperationCode(gnType),
                DisplayName = "Добавление " + gnTypeNameInGenitive,
                Description = "Создание объекта типа '" + gnTypeName + "'.",
                AiStateSemantics = "CREATE",
                AiMissingFieldPolicy = "GnCreate_* создает только физический объект. name/full name/FormulaIdent не являются параметрами create: если semantic target требует их, добавь отдельный GnEditDescription_* после успешного create.",
                AiDescription = BuildAiOperationDescription(
                    "Создает новый объект типа '" + gnTypeName + "' в структуре модели.",
                    "Дерево объектов и список «Доступные операции» на вкладке разработки.",
                    isRootWorkbookType
                        ? "Новый объект; parentCode необязателен, потому что при отсутствии GnValueCreate назначает стандартный системный родитель этого типа."
                        : "Новый объект; parentCode обязателен и должен ссылаться на допустимый родительский объект." + (string.IsNullOrWhiteSpace(aiCreateParentConstraint) ? string.Empty : " " + aiCreateParentConstraint),
                    "В дереве появляется объект; в результате возвращаются его код и тип.",
                    "Операция разработчика: выполняется сразу, попадает в несохраненные изменения и может быть отменена.",
                    isRootWorkbookType
                        ? "parentCode необязателен. Не ищи родителя в дереве: при отсутствии runtime оставляет поле пустым, а GnValueCreate назначает стандартный родитель. Явно переданный parentCode все равно проверяется живыми правилами иерархии."
                        : "parentCode обязателен. Получи точный код существующего родителя либо package-local tN предыдущего успешного GnCreate. " + (string.IsNullOrWhiteSpace(aiCreateParentConstraint) ? string.Empty : aiCreateParentConstraint + " ") + "Поля создаваемого объекта заполняются последующими операциями редактирования."),
                UseUiInput = false,
                ParentPolicy = parentPolicy,
                RelatedObjectType = GetObjectTypeKey(gnType),
                RelatedObjectTypeName = gnTypeName,
                RelatedGnType = Convert.ToInt32(gnType),
            };
            // Import types are explicitly marked for direct AI execution, queued as pending
            // changes and made rollback-capable. Other types keep whatever values the definition
            // already had for these three properties.
            if (IsTableDataImportType(gnType))
            {
                def.SupportsDirectAiExecution = true;
                def.AddToPendingOperations = true;
                def.AllowRollback = true;
            }
            // The lambda captures this call's gnType parameter, so each definition's handler
            // always creates objects of the type it was built for, even though one builder serves
            // every type.
            def.Handler = new MShDelegateOperationHandler(context => ExecuteCreateOperation(context, gnType));

            // The parameter's required flag is derived from parentPolicy rather than from
            // isRootWorkbookType directly, so both always agree: required exactly when the policy
            // is Required.
            def.Parameters.Add(
                new MShOperationParameterDefinition
                {
                    Name = "parentCode",
                    ParameterType = MShOperationParameterType.String,
                    IsRequired = parentPolicy != MShOperationParentPolicy.OptionalDefault,
                    Description = isRootWorkbookType
                        ? "Необязательный код родительского объекта. При отсутствии GnValueCreate назначает стандартный системный родитель для этого типа."
                        : "Обязательный код допустимого родительского объекта. Может быть точным кодом модели или package-local tN созданного ранее объекта. " + (string.IsNullOrWhiteSpace(aiCreateParentConstraint) ? string.Empty : aiCreateParentConstraint),
                    AiRequirement = isRootWorkbookType ? "OPTIONAL_DEFAULT" : "REQUIRED",
                    AiSource = "target parent_object_id / resolved parent_target_id / package-local tN",
                    AiIfMissing = isRootWorkbookType
                        ? "Omit: GnValueCreate uses the standard system parent."
                        : "Package is incomplete: resolve the structural parent before execution.",
                    AiOmitEffect = isRootWorkbookType
                        ? "Use standard system parent."
                        : "Invalid for this object type."
                }
            );

            // The returned definition is only a description plus handler; it takes effect once
            // RegisterForGnType passes it to the registry and adds its binding.
            return def;
        }
    }
}

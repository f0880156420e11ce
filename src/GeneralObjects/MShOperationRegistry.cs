/*
 * Keeps a case-insensitive catalogue of operation definitions keyed by operation code, plus a list
 * of bindings that say which object types and target scopes each code applies to. The constructor
 * fills both through three registrar calls, so a new instance already holds the standard
 * operations. Lookups combine the two: a binding decides whether an operation is permitted for a
 * target, and the definition is what gets returned. Definitions and bindings are stored
 * separately, so a binding may name a code with no definition, and removing one leaves the other
 * in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElveBex.GeneralObjects
{
    public class MShOperationRegistry
    {
        /// <summary>
        /// Keyed ignoring case, so "Copy" and "COPY" are the same operation.
        /// </summary>
        private readonly Dictionary<string, MShOperationDefinition> _definitions;
        /// <summary>
        /// Duplicates are allowed and order matters, because FindBinding returns the first match.
        /// </summary>
        private readonly List<MShOperationBinding> _bindings;
        public MShGnTypeRuleRegistry GnTypeRules { get; private set; }

        public MShOperationRegistry()
        {
            _definitions = new Dictionary<string, MShOperationDefinition>(
                            StringComparer.OrdinalIgnoreCase
                            );

            _bindings = new List<MShOperationBinding>();
            // Assigned before the registrar calls, so it is non-null while they run.
            GnTypeRules = new MShGnTypeRuleRegistry();
            MShGnOperationsRegistrar.RegisterStandardGnOperations(this);
            MShAdminOperationsRegistrar.RegisterStandardAdminOperations(this);
            MShUserOperationsRegistrar.Register(this);


        }

        public void RegisterOperation(MShOperationDefinition definition)
        {
            if (definition == null) throw new ArgumentNullException("definition");

            if (string.IsNullOrWhiteSpace(definition.OperationCode))
                throw new InvalidOperationException("Не задан код операции.");

            if (definition.Handler == null)
                throw new InvalidOperationException("Для операции не задан обработчик.");

            // The indexer overwrites, so registering an existing code replaces the earlier
            // definition instead of throwing.
            _definitions[definition.OperationCode] = definition;
        }

        public void AddBinding(MShOperationBinding binding)
        {
            if (binding == null) throw new ArgumentNullException("binding");

            if (string.IsNullOrWhiteSpace(binding.OperationCode))
                throw new InvalidOperationException("Не задан код операции в привязке.");

            if (string.IsNullOrWhiteSpace(binding.ObjectType))
                throw new InvalidOperationException("Не задан тип объекта в привязке.");

            // No duplicate check; adding the same binding twice keeps both entries.
            _bindings.Add(binding);
        }

        public bool RemoveOperation(string operationCode)
        {
            if (string.IsNullOrWhiteSpace(operationCode))
                return false;

            // Only the definition is removed; its bindings remain until RemoveBindings is called
            // for the same code.
            return _definitions.Remove(operationCode);
        }

        public int RemoveBindings(string operationCode)
        {
            if (string.IsNullOrWhiteSpace(operationCode))
                return 0;

            return _bindings.RemoveAll(x => string.Equals(
                x.OperationCode,
                operationCode,
                StringComparison.OrdinalIgnoreCase));
        }

        public MShOperationDefinition GetOperation(string operationCode)
        {
            MShOperationDefinition def;
            // A missing code yields null; a null code makes the dictionary throw
            // ArgumentNullException, since there is no guard here.
            _definitions.TryGetValue(operationCode, out def);
            return def;
        }

        public List<MShOperationDefinition> GetAllOperations()
        {
            // Sorts by display name, falling back to the code when the name is null.
            return _definitions.Values
                .OrderBy(x => x.DisplayName ?? x.OperationCode)
                .ToList();
        }

        public MShOperationBinding FindBinding(string operationCode, MShOperationTarget target)
        {
            if (target == null)
                return null;

            // A binding matches when the code and object type are equal ignoring case and the flag
            // for the target's scope is set. For example, an ObjectPart target with
            // AllowObjectPart false fails even if AllowWholeObject is true. Any other scope value
            // matches nothing.
            return _bindings.FirstOrDefault(x =>
                string.Equals(x.OperationCode, operationCode, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.ObjectType, target.ObjectType, StringComparison.OrdinalIgnoreCase) &&
                (
                    (target.Scope == MShOperationTargetScope.WholeObject && x.AllowWholeObject) ||
                    (target.Scope == MShOperationTargetScope.ObjectPart && x.AllowObjectPart)
                ));
        }

        public List<MShOperationDefinition> GetAllowedOperations(
            string objectType,
            MShOperationTargetScope scope)
        {
            List<string> codes = _bindings
                .Where(x =>
                    string.Equals(x.ObjectType, objectType, StringComparison.OrdinalIgnoreCase) &&
                    (
                        (scope == MShOperationTargetScope.WholeObject && x.AllowWholeObject) ||
                        (scope == MShOperationTargetScope.ObjectPart && x.AllowObjectPart)
                    ))
                .Select(x => x.OperationCode)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            List<MShOperationDefinition> result = new List<MShOperationDefinition>();

            foreach (string code in codes)
            {
                MShOperationDefinition def = GetOperation(code);
                // Bound codes that have no registered definition are dropped.
                if (def != null)
                    result.Add(def);
            }

            return result
                .OrderBy(x => x.DisplayName ?? x.OperationCode)
                .ToList();
        }

        public bool IsOperationAllowed(string operationCode, MShOperationTarget target)
        {
            return FindBinding(operationCode, target) != null;
        }
    }
}

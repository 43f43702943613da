/*
 * Builds a two-way map between concrete ActionBase types and the wire names in their
 * PipeActionAttribute. It scans the assembly that defines ActionBase once, at construction. Types
 * in other assemblies and types without the attribute never appear in either direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BELRORIA.Fit.Core.Models;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.AppInterface
{
    /// <summary>
    /// Maps each action type to the name its [PipeAction] gives it on the wire, and back.
    /// </summary>
    public class PipeActionDictionary
    {
        private readonly Dictionary<string, Type> _types = new Dictionary<string, Type>();
        private readonly Dictionary<Type, string> _actions = new Dictionary<Type, string>();

        public PipeActionDictionary()
        {
            foreach (var type in typeof(ActionBase).Assembly.GetTypes().Where(t => !t.IsAbstract && typeof(ActionBase).IsAssignableFrom(t)))
            {
                var attribute = type.GetCustomAttribute<PipeActionAttribute>();
                if (attribute == null) continue;
                // If two types carry the same name, the later one wins this entry, but both types
                // keep their own reverse entry.
                _types[attribute.ActionType] = type;
                _actions[type] = attribute.ActionType;
            }
        }

        public string GetActionForType(Type type)
        {
            // An unmapped type throws here instead of returning null, unlike GetTypeForAction.
            return _actions.TryGetValue(type, out var action) ? action : throw new ArgumentException($"{type.Name} has no pipe action");
        }

        public Type GetTypeForAction(string action)
        {
            return action != null && _types.TryGetValue(action, out var type) ? type : null;
        }
    }
}

// Stand-in for SimHub's PluginManager. SimHub, the host program, can't run here; this keeps, by
// name, the properties that a plug-in attaches and the actions that it adds, so that the host can
// read a property and fire an action, as SimHub does when a bound key is pressed.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SimHub.Plugins
{
    /// <summary>The host's registry of plug-in properties and actions.</summary>
    public class PluginManager
    {
        private readonly Dictionary<string, Func<object>> _properties = new Dictionary<string, Func<object>>();
        private readonly Dictionary<string, (Type Owner, Action Action)> _actions = new Dictionary<string, (Type, Action)>();

        /// <summary>Names of the attached properties.</summary>
        public IEnumerable<string> PropertyNames => _properties.Keys;

        /// <summary>Attaches a property, replacing one of the same name.</summary>
        public void AttachDelegate(string name, Func<object> getter) => _properties[name] = getter;

        /// <summary>Reads an attached property; null when none has that name.</summary>
        public object GetPropertyValue(string name)
            => _properties.TryGetValue(name, out var getter) ? getter() : null;

        /// <summary>Adds an action of the owner plug-in type, replacing one of the same name.</summary>
        public void AddAction(string name, Type owner, Action action) => _actions[name] = (owner, action);

        /// <summary>Fires an action by name; false when none has that name.</summary>
        public bool TriggerAction(string name)
        {
            if (!_actions.TryGetValue(name, out var entry)) return false;
            entry.Action();
            return true;
        }

        /// <summary>Removes the owner's actions whose names start with the prefix.</summary>
        public void ClearActions(Type owner, string prefix)
        {
            foreach (var name in _actions.Where(a => a.Value.Owner == owner && a.Key.StartsWith(prefix, StringComparison.Ordinal))
                                         .Select(a => a.Key).ToList())
                _actions.Remove(name);
        }
    }
}

// Stand-in for Visual Studio's designer SDK (Microsoft.Windows.Design.Metadata), which is not to be
// had here: the attribute tables that a design assembly hands to the designer, written from their
// callers.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Windows.Design.Metadata
{
    /// <summary>A design assembly's class that hands the designer its attribute table.</summary>
    public interface IProvideAttributeTable
    {
        AttributeTable AttributeTable { get; }
    }

    /// <summary>Fills in the attributes of one type when its callback runs.</summary>
    public delegate void AttributeCallback(AttributeCallbackBuilder builder);

    /// <summary>Collects callbacks per type; CreateTable hands them to a table.</summary>
    public class AttributeTableBuilder
    {
        private readonly Dictionary<Type, List<AttributeCallback>> _callbacks = new Dictionary<Type, List<AttributeCallback>>();

        public void AddCallback(Type type, AttributeCallback callback)
        {
            if (!_callbacks.TryGetValue(type, out var list))
                _callbacks[type] = list = new List<AttributeCallback>();
            list.Add(callback);
        }

        public AttributeTable CreateTable()
        {
            return new AttributeTable(_callbacks);
        }
    }

    /// <summary>Answers the attributes of a type and its members; runs the type's callbacks when first asked.</summary>
    public class AttributeTable
    {
        private readonly Dictionary<Type, List<AttributeCallback>> _callbacks;
        private readonly Dictionary<Type, AttributeCallbackBuilder> _built = new Dictionary<Type, AttributeCallbackBuilder>();

        internal AttributeTable(Dictionary<Type, List<AttributeCallback>> callbacks)
        {
            _callbacks = callbacks;
        }

        public IEnumerable GetCustomAttributes(Type type)
        {
            return Build(type).TypeAttributes;
        }

        public IEnumerable GetCustomAttributes(Type type, string memberName)
        {
            return Build(type).MemberAttributes.TryGetValue(memberName, out var list) ? list : new List<Attribute>();
        }

        private AttributeCallbackBuilder Build(Type type)
        {
            if (!_built.TryGetValue(type, out var builder))
            {
                _built[type] = builder = new AttributeCallbackBuilder();
                if (_callbacks.TryGetValue(type, out var list))
                {
                    foreach (var callback in list)
                        callback(builder);
                }
            }
            return builder;
        }
    }

    /// <summary>Takes the attributes a callback gives for its type or for one member of it.</summary>
    public class AttributeCallbackBuilder
    {
        internal readonly List<Attribute> TypeAttributes = new List<Attribute>();
        internal readonly Dictionary<string, List<Attribute>> MemberAttributes = new Dictionary<string, List<Attribute>>();

        internal AttributeCallbackBuilder()
        {
        }

        public void AddCustomAttributes(params Attribute[] attributes)
        {
            TypeAttributes.AddRange(attributes);
        }

        public void AddCustomAttributes(string memberName, params Attribute[] attributes)
        {
            if (!MemberAttributes.TryGetValue(memberName, out var list))
                MemberAttributes[memberName] = list = new List<Attribute>();
            list.AddRange(attributes);
        }
    }
}

/*
 * Stand-in for the editor host and the graph package that the value port widgets extend, which no
 * package registry serves. Only the members the two widgets use are here: the Widget attribute, the
 * port-widget bases, the value ports, inspector metadata over a member of an object, the default
 * value options, the icon sets and AllowsNull. Each answer is worked out from the port it is given.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Unity.VisualScripting
{
    /// <summary>
    /// Tells the host which widget draws elements of the given type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class WidgetAttribute : Attribute
    {
        public WidgetAttribute(Type widgetedType)
        {
            this.widgetedType = widgetedType;
        }

        public Type widgetedType { get; }
    }

    /// <summary>
    /// A value port; defaultValues is the owning unit's store of default values, shared by its
    /// ports and keyed by port key.
    /// </summary>
    public abstract class ValuePort
    {
        protected ValuePort(string key, Type type, IDictionary<string, object> defaultValues)
        {
            this.key = key;
            this.type = type;
            this.defaultValues = defaultValues;
        }

        public string key { get; }

        public Type type { get; }

        public IDictionary<string, object> defaultValues { get; }

        /// <summary>
        /// A colour taken from the hash of the type's full name, so each type keeps its own.
        /// </summary>
        public Color typeColor
        {
            get
            {
                uint hash = 0;
                foreach (var c in type.FullName) hash = hash * 31 + c;
                return new Color((hash & 0xFF) / 255f, ((hash >> 8) & 0xFF) / 255f, ((hash >> 16) & 0xFF) / 255f);
            }
        }
    }

    public class ValueInput : ValuePort
    {
        public ValueInput(string key, Type type, IDictionary<string, object> defaultValues) : base(key, type, defaultValues) { }
    }

    public class ValueOutput : ValuePort
    {
        public ValueOutput(string key, Type type, IDictionary<string, object> defaultValues) : base(key, type, defaultValues) { }
    }

    /// <summary>
    /// What the host sets on a port widget before drawing it (the port, whether it is shown and
    /// connected) and what it reads back.
    /// </summary>
    public abstract class UnitPortWidget<TPort> where TPort : ValuePort
    {
        Metadata m_Metadata;

        public TPort unit { get; set; }

        public bool show { get; set; } = true;

        public bool connected { get; set; }

        protected Metadata metadata => m_Metadata ??= FetchInspectorMetadata();

        protected virtual bool showInspector => false;

        protected virtual bool colorIfActive => false;

        public virtual Color color => Color.white;

        protected virtual Texture handleTextureConnected => null;

        protected virtual Texture handleTextureUnconnected => null;

        public bool inspectorShown => showInspector;

        public Texture handleTexture => connected ? handleTextureConnected : handleTextureUnconnected;

        public virtual Metadata FetchInspectorMetadata() => null;
    }

    public abstract class UnitInputPortWidget<TPort> : UnitPortWidget<TPort> where TPort : ValuePort { }

    public abstract class UnitOutputPortWidget<TPort> : UnitPortWidget<TPort> where TPort : ValuePort { }

    public class MetadataOptions
    {
        public bool enabled;
    }

    /// <summary>
    /// Points at a value: a field or property of an owner, or an entry of the dictionary its
    /// parent points at.
    /// </summary>
    public class Metadata
    {
        readonly Func<object> m_Get;
        readonly Action<object> m_Set;
        readonly Func<bool> m_HasValue;

        Metadata(Func<object> get, Action<object> set, Func<bool> hasValue, bool enabled)
        {
            m_Get = get;
            m_Set = set;
            m_HasValue = hasValue;
            this.enabled = enabled;
        }

        public bool enabled { get; }

        public bool hasAssignedValues => m_HasValue();

        public object value
        {
            get => m_Get();
            set => m_Set(value);
        }

        public static Metadata Get(object owner, string member, MetadataOptions options)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var property = owner.GetType().GetProperty(member, flags);
            var field = owner.GetType().GetField(member, flags);
            if (property == null && field == null)
                throw new MissingMemberException(owner.GetType().Name, member);
            Func<object> get = () => property != null ? property.GetValue(owner) : field.GetValue(owner);
            return new Metadata(get, v => { if (property != null) property.SetValue(owner, v); else field.SetValue(owner, v); }, () => get() != null, options.enabled);
        }

        /// <summary>
        /// The entry under key of the dictionary this metadata points at. With dictionary set, the
        /// child is a dictionary entry as well; the stand-in keeps no other kind of child.
        /// </summary>
        public Metadata Child(string key, bool dictionary)
        {
            return new Metadata(() => ((IDictionary)value)[key], v => ((IDictionary)value)[key] = v, () => ((IDictionary)value).Contains(key), enabled);
        }
    }

    public static class FlowStyles
    {
        /// <summary>
        /// A default value can be edited inline for value types and strings.
        /// </summary>
        public static MetadataOptions DefaultValuesOptions(ValuePort port)
        {
            return new MetadataOptions { enabled = port.type.IsValueType || port.type == typeof(string) };
        }
    }

    public class EditorTexture
    {
        public Texture node { get; set; }
    }

    /// <summary>
    /// One icon set: a texture per type, named after the set and the type.
    /// </summary>
    public class IconSet
    {
        readonly string m_Name;
        readonly Dictionary<Type, EditorTexture> m_Textures = new Dictionary<Type, EditorTexture>();

        public IconSet(string name)
        {
            m_Name = name;
        }

        public EditorTexture this[Type type]
        {
            get
            {
                if (!m_Textures.TryGetValue(type, out var texture))
                    m_Textures[type] = texture = new EditorTexture { node = new Texture(m_Name + ":" + type.Name) };
                return texture;
            }
        }
    }

    public static class BoltFlow
    {
        public static class Icons
        {
            public static IconSet valueInConnected = new IconSet("valueInConnected");
            public static IconSet valueInConnectedSolid = new IconSet("valueInConnectedSolid");
            public static IconSet valueInUnconnected = new IconSet("valueInUnconnected");
            public static IconSet valueInUnconnectedSolid = new IconSet("valueInUnconnectedSolid");
            public static IconSet valueOutConnected = new IconSet("valueOutConnected");
            public static IconSet valueOutConnectedSolid = new IconSet("valueOutConnectedSolid");
            public static IconSet valueOutUnconnected = new IconSet("valueOutUnconnected");
            public static IconSet valueOutUnconnectedSolid = new IconSet("valueOutUnconnectedSolid");
        }
    }

    public static class TypeExtensions
    {
        /// <summary>
        /// Reference types and Nullable&lt;T&gt; allow null.
        /// </summary>
        public static bool AllowsNull(this Type type)
        {
            return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
        }
    }
}

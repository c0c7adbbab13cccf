// Stand-in for the Crestron Home (RAD) extension device framework, which no package registry
// serves. It is not the host: it holds the properties a driver creates and, on Commit, reports
// the changed values through Committed, which the example prints.
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;

namespace Crestron.RAD.Common.Enums
{
    public enum DevicePropertyType
    {
        String,
        StateDefinedList
    }

    public enum OperationResultCode
    {
        Success
    }
}

namespace Crestron.RAD.Common.Attributes.Programming
{
    /// <summary>
    /// The values a property may take.
    /// </summary>
    public class AvailableValuesAttribute : Attribute
    {
        public AvailableValuesAttribute(string[] values)
        {
            Values = values;
        }

        public string[] Values { get; private set; }
    }
}

namespace Crestron.RAD.Common.Interfaces
{
    public interface IOperationResult
    {
        OperationResultCode Code { get; }
    }
}

namespace Crestron.RAD.Common.Interfaces.ExtensionDevice
{
    /// <summary>
    /// A value the stand-in reports on Commit once it has changed.
    /// </summary>
    internal interface ICommitted
    {
        string Key { get; }
        bool Changed { get; set; }
        string Text { get; }
    }

    public interface IPropertyValue
    {
    }

    public class OperationResult : IOperationResult
    {
        public OperationResult(OperationResultCode code)
        {
            Code = code;
        }

        public OperationResultCode Code { get; private set; }
    }

    public class PropertyDefinition
    {
        public PropertyDefinition(string key, string name, DevicePropertyType type)
            : this(key, name, type, null)
        {
        }

        public PropertyDefinition(string key, string name, DevicePropertyType type, ClassDefinition classDefinition)
        {
            Key = key;
        }

        public string Key { get; private set; }
    }

    /// <summary>
    /// The properties of a list's items; the stand-in makes an item's values on first use.
    /// </summary>
    public class ClassDefinition
    {
        public void AddProperty(PropertyDefinition property)
        {
        }
    }

    public class PropertyValue<T> : IPropertyValue, ICommitted
    {
        private T _value;

        internal PropertyValue(string key)
        {
            Key = key;
        }

        public string Key { get; private set; }
        public bool Changed { get; set; }
        public string Text { get { return Convert.ToString(_value); } }

        public T Value
        {
            get { return _value; }
            set { _value = value; Changed = true; }
        }
    }

    /// <summary>
    /// An item of a list, holding one value per property of its class.
    /// </summary>
    public class ObjectValue
    {
        private readonly Dictionary<string, IPropertyValue> _values = new Dictionary<string, IPropertyValue>();

        internal ObjectValue()
        {
        }

        public PropertyValue<T> GetValue<T>(string key)
        {
            if (!_values.ContainsKey(key))
            {
                _values[key] = new PropertyValue<T>(key);
            }
            return (PropertyValue<T>)_values[key];
        }

        internal string Text
        {
            get { return string.Join(" ", _values.Values.Cast<ICommitted>().Select(v => v.Text)); }
        }
    }

    public class ObjectList : ICommitted
    {
        private readonly List<ObjectValue> _objects = new List<ObjectValue>();

        internal ObjectList(string key)
        {
            Key = key;
        }

        public string Key { get; private set; }
        public bool Changed { get; set; }
        public string Text { get { return "[" + string.Join(", ", _objects.Select(o => o.Text)) + "]"; } }

        public void Clear()
        {
            _objects.Clear();
            Changed = true;
        }

        public void AddObject(ObjectValue obj)
        {
            _objects.Add(obj);
            Changed = true;
        }
    }
}

namespace Crestron.RAD.DeviceTypes.ExtensionDevice
{
    /// <summary>
    /// An extension device: a driver that shows its own properties and lists in Crestron Home and
    /// takes commands from that UI.
    /// </summary>
    public abstract class AExtensionDevice : IDisposable
    {
        private readonly List<ICommitted> _committed = new List<ICommitted>();
        private bool _connected;

        /// <summary>
        /// Raised by Commit with each changed value (key, text), and with ("Connected", …) and
        /// ("Log", …).
        /// </summary>
        public event Action<string, string> Committed;

        public int Port { get; protected set; }

        public bool Connected
        {
            get { return _connected; }
            protected set { _connected = value; Report("Connected", value.ToString()); }
        }

        private void Report(string key, string text)
        {
            Action<string, string> handler = Committed;
            if (handler != null)
            {
                handler(key, text);
            }
        }

        protected void Log(string message)
        {
            Report("Log", message);
        }

        protected PropertyValue<T> CreateProperty<T>(PropertyDefinition definition)
        {
            PropertyValue<T> value = new PropertyValue<T>(definition.Key);
            _committed.Add(value);
            return value;
        }

        protected ClassDefinition CreateClassDefinition(string name)
        {
            return new ClassDefinition();
        }

        protected ObjectList CreateList(PropertyDefinition definition)
        {
            ObjectList list = new ObjectList(definition.Key);
            _committed.Add(list);
            return list;
        }

        protected ObjectValue CreateObject(ClassDefinition classDefinition)
        {
            return new ObjectValue();
        }

        /// <summary>
        /// Sends the values changed since the last Commit to the host.
        /// </summary>
        protected void Commit()
        {
            foreach (ICommitted value in _committed.Where(v => v.Changed).ToList())
            {
                value.Changed = false;
                Report(value.Key, value.Text);
            }
        }

        /// <summary>
        /// The host hands the driver a command from its UI.
        /// </summary>
        public IOperationResult Command(string command, string[] parameters)
        {
            return DoCommand(command, parameters);
        }

        protected abstract IOperationResult DoCommand(string command, string[] parameters);
        protected abstract IOperationResult SetDriverPropertyValue<T>(string propertyKey, T value);
        protected abstract IOperationResult SetDriverPropertyValue<T>(string objectId, string propertyKey, T value);

        public virtual void Dispose()
        {
        }
    }
}

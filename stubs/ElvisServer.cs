// Stand-in for the Elvis server's API (Lorvinor.Elvis.Server), which is not to be had here: item
// implementations, the user configuration store and the process driver base, holding only the
// members that the plug-ins call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Lorvinor.Elvis.Core;

namespace Lorvinor.Elvis.Server
{
    /// <summary>The server side of an item; the binder hands it each incoming change.</summary>
    public abstract class ItemImpl
    {
        /// <summary>The default accepts every change.</summary>
        public virtual bool Execute(Property prop, int index, bool byChange, ChangeRecord change, object client, bool itemIsEnabled)
        {
            return true;
        }
    }

    /// <summary>The server side of an item of type T.</summary>
    public abstract class ItemImpl<T> : ItemImpl where T : Item
    {
        protected ItemImpl(T item)
        {
            Item = item;
        }

        public T Item { get; }
    }

    /// <summary>The project handler of the server, with its user configuration store.</summary>
    public class ServerProjectHandler
    {
        public ServerProjectHandler(string userConfigFolder)
        {
            UserConfigStore = new UserConfigStore(userConfigFolder);
        }

        public UserConfigStore UserConfigStore { get; }
    }

    /// <summary>Keeps one object per item and name as an XML file in a folder.</summary>
    public class UserConfigStore
    {
        private readonly string _folder;

        public UserConfigStore(string folder)
        {
            _folder = folder;
        }

        private string GetPath(Item item, string name)
        {
            return Path.Combine(_folder, $"{item.Name}.{name}.xml");
        }

        public void Save(Item item, string name, object value)
        {
            Directory.CreateDirectory(_folder);
            using var stream = File.Create(GetPath(item, name));
            new XmlSerializer(value.GetType()).Serialize(stream, value);
        }

        /// <summary>A missing entry loads as null.</summary>
        public object Load(Item item, string name, Type type)
        {
            var path = GetPath(item, name);
            if (!File.Exists(path))
                return null;
            using var stream = File.OpenRead(path);
            return new XmlSerializer(type).Deserialize(stream);
        }
    }

    /// <summary>The server side of a datapoint.</summary>
    public class DatapointImpl : ItemImpl<Datapoint>
    {
        public DatapointImpl(Datapoint item) : base(item)
        {
        }
    }

    /// <summary>The port of a process driver: the datapoints connected to it.</summary>
    public class ProcessPort
    {
        public List<DatapointImpl> ConnectedDatapoints { get; } = new List<DatapointImpl>();

        public List<DatapointImpl> GetConnectedDatapoints()
        {
            return ConnectedDatapoints;
        }
    }

    public enum DebugProcessPortEventType
    {
        Unknown,
        ReadRequestReceived,
        WriteRequestFromServer,
    }

    /// <summary>Whether a driver is open, and why not.</summary>
    public class StatusChangedEventArgs : EventArgs
    {
        public StatusChangedEventArgs(bool isOpen, string message = null)
        {
            IsOpen = isOpen;
            Message = message;
        }

        public bool IsOpen { get; }

        public string Message { get; }
    }

    /// <summary>A value that a driver received for an address.</summary>
    public class ProcessValueReceiveInfo
    {
        public ProcessValueReceiveInfo(string address, object value, object quality, DebugProcessPortEventType eventType)
        {
            Address = address;
            Value = value;
            EventType = eventType;
        }

        public string Address { get; }

        public object Value { get; }

        public DebugProcessPortEventType EventType { get; }
    }

    public class ProcessValueReceivedEventArgs : EventArgs
    {
        public ProcessValueReceivedEventArgs(ProcessValueReceiveInfo info)
        {
            Info = info;
        }

        public ProcessValueReceiveInfo Info { get; }
    }

    /// <summary>
    /// Base of a process driver; the host sets ConfigObject and Port, opens it and reads and writes
    /// values through it.
    /// </summary>
    public abstract class AsyncProcessDriver
    {
        public ProcessDriverConfiguration ConfigObject { get; set; }

        public ProcessPort Port { get; set; }

        /// <summary>The users the host knows, by name with their passwords.</summary>
        public Dictionary<string, string> Users { get; } = new Dictionary<string, string>();

        public event EventHandler<StatusChangedEventArgs> StatusChanged;

        public event EventHandler<ProcessValueReceivedEventArgs> ProcessValueReceived;

        public abstract void Open();

        public virtual void Close()
        {
        }

        public abstract void AsyncReadValue(string address, DatapointType datapointType);

        public abstract void AsyncWriteValue(string address, object value, DatapointType datapointType);

        /// <summary>True only for a user the host knows, with that user's password.</summary>
        protected bool ValidateUser(string userName, string password)
        {
            return userName != null && Users.TryGetValue(userName, out var known) && known == password;
        }

        protected void OnStatusChanged(StatusChangedEventArgs e)
        {
            StatusChanged?.Invoke(this, e);
        }

        protected void OnProcessValueReceived(ProcessValueReceivedEventArgs e)
        {
            ProcessValueReceived?.Invoke(this, e);
        }
    }
}

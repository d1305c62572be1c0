/*
 * Publishes connected datapoints as OPC UA variable nodes and passes values between those nodes
 * and the process driver. CreateNodes builds one folder under the Objects folder and, for every
 * process address of every connected datapoint, a typed variable node keyed by
 * "namespaceIndex;address". GetValue and SetValue find a node through that key, and
 * GetDatapointType finds a datapoint through its plain process address. When a node reports a
 * value change, the handler passes the node's address and new value to the process driver. All
 * three lookups depend on dictionaries that CreateNodes fills, so it must run before any of them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Lorvinor.Elvis.Core;
using Lorvinor.Elvis.CustomBehaviour;
using Lorvinor.Elvis.Server;
using Opc.UaFx;
using Opc.UaFx.Server;
using Opc.UaFx.Server.Configuration;

namespace Lorvinor.Elvis.OpcUa
{
  internal class ElvisNodeManager : OpcNodeManager
  {
    private static readonly IElvisLog Log = ElvisLogManager.GetLogger(typeof(ElvisNodeManager));

    /// <summary>
    /// Keyed by the string from NodeIdFromIdentifier, not by the bare process address; stays null
    /// until CreateNodes has run.
    /// </summary>
    private Dictionary<string, OpcDataVariableNode> _nodes;

    private Dictionary<string, DatapointImpl> _datapoints;

    private OpcUaServerProcessDriver ProcessDriver { get; }

    /// <summary>
    /// The driver's configured namespace becomes this manager's default namespace, so every node id
    /// below uses DefaultNamespaceIndex.
    /// </summary>
    public ElvisNodeManager(OpcUaServerProcessDriver processDriver) : base(processDriver.ConfigObject.Namespace)
    {
      ProcessDriver = processDriver;
    }

    /// <summary>
    /// Takes the bare process address and adds the namespace index itself; logs and returns null
    /// when no node was created for that address.
    /// </summary>
    public object GetValue(string address)
    {
      if (!_nodes.TryGetValue(NodeIdFromIdentifier(address), out var node))
      {
        Log.Error($"No data node assigned to the address {address}.");
        return null;
      }

      return node.Value;
    }

    /// <summary>
    /// An unknown address is logged and the value is dropped.
    /// </summary>
    public void SetValue(string address, object value)
    {
      if (!_nodes.TryGetValue(NodeIdFromIdentifier(address), out var node))
      {
        Log.Error($"No data node assigned to the address {address}.");
        return;
      }

      node.Value = value;
    }

    protected override IEnumerable<IOpcNode> CreateNodes(OpcNodeReferenceCollection references)
    {
      Log.Info("CreateNodes called.");

      // root folder node of Elvis that is configurable
      var folder = ProcessDriver.ConfigObject.NodesFolderName;
      // The folder name comes from configuration and is placed in this manager's default
      // namespace.
      var rootFolder = new OpcFolderNode(DefaultNamespace.GetName(folder));
      references.Add(rootFolder, OpcObjectTypes.ObjectsFolder);
      // The datapoint nodes become children of this folder, so returning only the folder hands the
      // whole tree to the base class.
      CreateNodesFromDatapoints(rootFolder);
      return new[] { rootFolder };
    }

    private void CreateNodesFromDatapoints(OpcFolderNode parent)
    {
      if (parent == null)
        throw new ArgumentNullException(nameof(parent));

      // Both maps are rebuilt on each call, which drops nodes from any earlier call.
      _nodes = new Dictionary<string, OpcDataVariableNode>();
      // Keyed by every process address, so GetDatapointType finds the datapoint by any of them.
      _datapoints = new Dictionary<string, DatapointImpl>();
      foreach (var datapoint in ProcessDriver.Port.GetConnectedDatapoints())
      {
        var item = datapoint.Item;
        if (item == null) throw new InvalidOperationException($"{nameof(DatapointImpl)}.{nameof(DatapointImpl.Item)} must not be null.");
        // These entries go in before the checks below, so a datapoint skipped later for an
        // unsupported type can still be found by GetDatapointType; if two datapoints share an
        // address, the later one wins.
        foreach (var pa in item.ProcessAddresses)
          _datapoints[pa.Address] = datapoint;

        var dataType = item.DatapointType.DataType;
        if (dataType == null) throw new InvalidOperationException($"{nameof(DatapointImpl)}.{nameof(DatapointImpl.Item)}.{nameof(Datapoint.DatapointType)}.{nameof(DatapointType.DataType)} must not be null.");

        if (string.IsNullOrEmpty(item.Path)) throw new InvalidOperationException($"{nameof(DatapointImpl)}.{nameof(DatapointImpl.Item)}.{nameof(Item.Path)} must not be null.");

        if (!item.ProcessAddresses.Any())
        {
          Log.Warn("No process address defined for dp " + item.Path);
          continue;
        }

        foreach (var processAddress in item.ProcessAddresses)
        {
          var newValue = item.Value;
          var name = item.Name;
          // The process address string becomes the node identifier as it stands, so the same text
          // is the key used by GetValue, SetValue and the change handler.
          var nodeId = new OpcNodeId(processAddress.Address, base.DefaultNamespaceIndex);
          OpcDataVariableNode node;
          if (dataType == typeof(bool)) node = new OpcDataVariableNode<bool>(parent, name, nodeId);
          else if (dataType == typeof(short)) node = new OpcDataVariableNode<short>(parent, name, nodeId);
          else if (dataType == typeof(ushort)) node = new OpcDataVariableNode<ushort>(parent, name, nodeId);
          else if (dataType == typeof(int)) node = new OpcDataVariableNode<int>(parent, name, nodeId);
          else if (dataType == typeof(uint)) node = new OpcDataVariableNode<uint>(parent, name, nodeId);
          else if (dataType == typeof(long)) node = new OpcDataVariableNode<long>(parent, name, nodeId);
          else if (dataType == typeof(ulong)) node = new OpcDataVariableNode<ulong>(parent, name, nodeId);
          else if (dataType == typeof(float)) node = new OpcDataVariableNode<float>(parent, name, nodeId);
          else if (dataType == typeof(double)) node = new OpcDataVariableNode<double>(parent, name, nodeId);
          else if (dataType == typeof(string)) node = new OpcDataVariableNode<string>(parent, name, nodeId);
          else if (dataType == typeof(byte))
          {
            // Enum datapoints of type byte become byte array nodes with one entry per enum value,
            // each set to 1.
            if (item.DatapointType.Attributes.HasFlag(DatapointAttributes.Enum))
            {
              // byte array with all supported reporting enum values
              var newArray = Enumerable.Repeat((byte)1, item.DatapointType.EnumValues.Count).ToArray();
              node = new OpcDataVariableNode<byte[]>(parent, name, nodeId, newArray);
              // A datapoint with no value of its own starts with that all-ones array.
              if (newValue == null)
                newValue = newArray;
            }
            else
            {
              node = new OpcDataVariableNode<byte>(parent, name, nodeId);
            }
          }
          else
          {
            // Skips only this address; other addresses of the same datapoint are still tried.
            Log.Error($"Unexpected data type {dataType.FullName}.");
            continue;
          }

          node.Value = newValue;

          // With namespace index 2 and address "Temp" the key is "2;Temp", and a later node with
          // the same key replaces the earlier one in the map.
          var identifier = NodeIdFromIdentifier(nodeId.ValueAsString);
          Log.Debug($"Node added with id {identifier}.");
          _nodes[identifier] = node;

          // Every created node reports its changes to the same handler, which passes value changes
          // on to the process driver.
          node.AfterApplyChanges += Node_AfterApplyChanges;
        }
      }
    }

    /// <summary>
    /// Takes the bare process address, without a namespace index, because _datapoints is keyed that
    /// way.
    /// </summary>
    public DatapointType GetDatapointType(string address)
    {
      if (!_datapoints.TryGetValue(address, out var datapoint))
      {
        Log.Error($"Could not get variable node from id {address}.");
        return null;
      }

      return datapoint.Item.DatapointType;
    }

    private void Node_AfterApplyChanges(object sender, OpcNodeChangesEventArgs e)
    {
      Debug.Assert(sender != null);

      // Only value changes on variable nodes are passed on; other change kinds and other senders
      // are ignored.
      if (sender is not OpcDataVariableNode node || !e.IsChangeOf(OpcNodeChanges.Value))
        return;

      // The node identifier is the process address, so the driver gets the same address the node
      // was created from.
      var address = Convert.ToString(node.Id.Value);
      ProcessDriver.ApplyValueChanges(address, node.Value);
    }

    /// <summary>
    /// Gives the key format shared by _nodes, GetValue and SetValue.
    /// </summary>
    public string NodeIdFromIdentifier(string address)
    {
      return string.Format("{0};{1}", DefaultNamespaceIndex, address);
    }
  }
}

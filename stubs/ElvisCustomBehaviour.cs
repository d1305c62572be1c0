// Stand-in for the Elvis host's custom behaviour API (Lorvinor.Elvis.CustomBehaviour), which is not
// to be had here: logging, which hands on to log4net, and the custom items ([ActiveItem] classes)
// that the host runs, holding only the members that the plug-ins call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using log4net.Core;
using Lorvinor.Elvis.Core;

namespace Lorvinor.Elvis.CustomBehaviour
{
    /// <summary>The log of a plug-in: log4net's ILog.</summary>
    public interface IElvisLog : ILog
    {
    }

    /// <summary>log4net's LogImpl as an IElvisLog.</summary>
    internal class ElvisLog : LogImpl, IElvisLog
    {
        public ElvisLog(ILogger logger) : base(logger)
        {
        }
    }

    /// <summary>Hands out loggers of log4net's default repository.</summary>
    public static class ElvisLogManager
    {
        public static IElvisLog GetLogger(Type type)
        {
            return GetLogger(type.FullName);
        }

        public static IElvisLog GetLogger(string name)
        {
            return new ElvisLog(LogManager.GetLogger(typeof(ElvisLogManager).Assembly, name).Logger);
        }
    }

    /// <summary>Marks a class as a custom item that the host runs.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ActiveItemAttribute : Attribute
    {
    }

    /// <summary>Marks a property that the host sets before Execute.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class InputAttribute : Attribute
    {
        /// <summary>True when each new value is a command that runs the item.</summary>
        public bool IsCommand { get; set; }
    }

    /// <summary>Marks a property that the host reads after Execute.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class OutputAttribute : Attribute
    {
    }

    /// <summary>What the host hands to a custom item's Execute.</summary>
    public interface ICustomItemCallContext
    {
        Project Project { get; }
    }

    /// <summary>
    /// The host's part for a custom item: sets its [Input] properties, calls Execute(context) and
    /// reads its [Output] properties.
    /// </summary>
    public class CustomItemCallContext : ICustomItemCallContext
    {
        public CustomItemCallContext(Project project)
        {
            Project = project;
        }

        public Project Project { get; }

        public IDictionary<string, object> Run(object item, IDictionary<string, object> inputs)
        {
            var type = item.GetType();
            if (!type.IsDefined(typeof(ActiveItemAttribute)))
                throw new InvalidOperationException($"{type.Name} is no [ActiveItem] class.");
            foreach (var input in inputs)
            {
                var prop = type.GetProperty(input.Key);
                if (prop == null || !prop.IsDefined(typeof(InputAttribute)))
                    throw new ArgumentException($"{type.Name} has no input {input.Key}.");
                prop.SetValue(item, input.Value);
            }
            type.GetMethod("Execute", new[] { typeof(ICustomItemCallContext) }).Invoke(item, new object[] { this });
            return type.GetProperties().Where(p => p.IsDefined(typeof(OutputAttribute))).ToDictionary(p => p.Name, p => p.GetValue(item));
        }
    }
}

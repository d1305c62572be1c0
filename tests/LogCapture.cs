using System;
using System.Linq;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Lorvinor.Elvis.CustomBehaviour;
using Xunit;

// Logging and the addresses of started OPC UA servers are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PluginTests
{
    /// <summary>Collects what the plug-ins log while it is open, as "LEVEL message" lines.</summary>
    internal sealed class LogCapture : IDisposable
    {
        private readonly MemoryAppender _appender = new MemoryAppender();
        private readonly Hierarchy _hierarchy = (Hierarchy)LogManager.GetRepository(typeof(ElvisLogManager).Assembly);

        public LogCapture()
        {
            _hierarchy.Root.AddAppender(_appender);
            _hierarchy.Root.Level = Level.All;
            _hierarchy.Configured = true;
        }

        public string[] Lines => _appender.GetEvents().Select(e => $"{e.Level} {e.RenderedMessage}").ToArray();

        public void Dispose()
        {
            _hierarchy.Root.RemoveAppender(_appender);
        }
    }
}

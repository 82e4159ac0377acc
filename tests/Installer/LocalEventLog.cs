/*
 * Gives each test its own event-log folder by setting MONO_EVENTLOG_TYPE, restoring the previous
 * value and deleting the folder on Dispose.
 */
using System;
using System.IO;
using Xunit;

namespace CRMTapiInterface.Tests.Installer
{
    // Points Mono's event log at a fresh folder (MONO_EVENTLOG_TYPE=local:<folder>) for one test.
    public sealed class LocalEventLog : IDisposable
    {
        private const string Variable = "MONO_EVENTLOG_TYPE";
        private readonly string _previous = Environment.GetEnvironmentVariable(Variable);
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "eventlog-" + Guid.NewGuid().ToString("N"));

        public LocalEventLog()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable(Variable, "local:" + Folder);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(Variable, _previous);
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// Test classes in this collection run one at a time, since they all change the same
    /// process-wide environment variable.
    /// </summary>
    [CollectionDefinition("EventLog", DisableParallelization = true)]
    public class EventLogCollection
    {
    }
}

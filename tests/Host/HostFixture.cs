using System;
using System.IO;
using System.Linq;
using PrisaDex.HostStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrisaDex.Tests.Host
{
    /// <summary>A started host stand-in over a fresh data folder, whose printed lines the test can read.</summary>
    public sealed class TestHost : IDisposable
    {
        private readonly StringWriter output = new StringWriter();

        public TestHost()
        {
            DataFolder = Path.Combine(Path.GetTempPath(), "fieldcontrol-tests", Guid.NewGuid().ToString("N"));
            App = new HostApp(DataFolder, output);
            App.Start();
        }

        public HostApp App { get; }

        public string DataFolder { get; }

        public string Output => output.ToString();

        /// <summary>Runs script lines as the host does and returns how many failed.</summary>
        public int Run(params string[] lines) => App.Run(new StringReader(string.Join(Environment.NewLine, lines)));

        /// <summary>Runs one command and returns what it printed.</summary>
        public string Do(string line) => App.Commands.Execute(line);

        public T Device<T>(string name) => (T)App.Device(name);

        /// <summary>Waits, checking every 20 ms, until the condition holds or the time is up, then asserts it.</summary>
        public static void WaitFor(Func<bool> condition, double seconds = 5)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!condition() && clock.Elapsed.TotalSeconds < seconds)
            {
                System.Threading.Thread.Sleep(20);
            }

            Xunit.Assert.True(condition());
        }

        public void Dispose()
        {
            App.Dispose();
            try
            {
                Directory.Delete(DataFolder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}

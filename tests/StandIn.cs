using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The stand-in server on its port, serving a definitions folder that each test lays anew.
    /// </summary>
    public class StandIn : IDisposable
    {
        /// <summary>
        /// The set of definition names that Serve publishes. Tests compare progress events and
        /// version strings against this exact order.
        /// </summary>
        public static readonly string[] Files = { "1.adb", "2.adb", "3.adb", "4.adb", "5.adb", "6.adb", "8.adb" };

        /// <summary>
        /// Each initializer calls NewFolder separately, so definitions, settings and record live in
        /// three different unique temp folders.
        /// </summary>
        public readonly string Definitions = NewFolder();
        public readonly string Settings = Path.Combine(NewFolder(), "backoffice.json");
        public readonly string Record = Path.Combine(NewFolder(), "stats.txt");
        private readonly StandInServer.Server _server;

        public StandIn()
        {
            _server = new StandInServer.Server(Definitions, Settings, Record);
            _server.Start();
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "avtests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Every definition file at the given version.
        /// </summary>
        public void Serve(int version)
        {
            // Clears any extra files a previous test added, such as patches, so the served set is
            // exactly Files at one version.
            foreach (string file in Directory.GetFiles(Definitions))
            {
                File.Delete(file);
            }
            foreach (string name in Files)
            {
                Publish(name, version);
            }
        }

        public void Publish(string name, int version)
        {
            // The body is 20000 + version zero bytes, so a downloaded file's length shows its
            // version; version 3 gives 20003 bytes. The sibling .ver file holds the version as
            // text.
            File.WriteAllBytes(Path.Combine(Definitions, name), new byte[20000 + version]);
            File.WriteAllText(Path.Combine(Definitions, name + ".ver"), version.ToString());
        }

        public void Dispose()
        {
            _server.Stop();
        }
    }

    /// <summary>
    /// xUnit creates one StandIn for every test class marked with this collection, and does not run
    /// those classes in parallel.
    /// </summary>
    [CollectionDefinition("StandIn")]
    public class StandInCollection : ICollectionFixture<StandIn>
    {
    }
}

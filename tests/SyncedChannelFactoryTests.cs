/*
 * Runs the example service once per test class and checks the synced proxy against it: the results
 * of ordinary calls, calls by operation name, and the errors the factory and proxy are expected to
 * throw.
 */
namespace solbeBex.Client.Communication.Tests
{
    using System;
    using System.ServiceModel;
    using solbeBex.Client.Communication.Example;
    using Xunit;

    // One host for the whole class, on a port of its own.
    public class HostFixture : IDisposable
    {
        public const string Address = "http://127.0.0.1:8734/text";

        /// <summary>
        /// The host opens when xUnit builds the fixture, before the class's first test, and closes
        /// when the fixture is disposed.
        /// </summary>
        private readonly ServiceHost host = Program.StartHost(Address);

        public void Dispose()
        {
            host.Close();
        }
    }

    public class SyncedChannelFactoryTests : IClassFixture<HostFixture>
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own client.
        /// </summary>
        private readonly TextClient client = new TextClient(HostFixture.Address);

        [Fact]
        public void SyncedProxyCallsTheServiceThroughTheAsyncChannel()
        {
            var factory = new SyncedChannelFactory<IText>(client.InnerChannel);
            var proxy = factory.CreateSyncedChannel();

            Assert.Equal("ABC", proxy.Upper("abc"));
            Assert.Equal(5, proxy.Add(2, 3));
            proxy.Store("kept");
            Assert.Equal("kept", proxy.Fetch());
            // The proxy type is emitted once, not again on each call.
            Assert.Same(proxy.GetType(), factory.CreateSyncedChannel().GetType());
        }

        [Fact]
        public void SyncCallAsyncProxyReturnsWhatEndReturns()
        {
            var proxy = (SyncProxyBase)new SyncedChannelFactory<IText>(client.InnerChannel).CreateSyncedChannel();

            // Store is void, so the by-name call returns null. Two tests store into the same
            // static field, which relies on xUnit running one class's tests one at a time.
            Assert.Null(proxy.SyncCallAsyncProxy("Store", new object[] { "by name" }));
            // null args stand for no arguments.
            Assert.Equal("by name", proxy.SyncCallAsyncProxy("Fetch", null));
        }

        [Fact]
        public void ErrorPaths()
        {
            Assert.Throws<ArgumentNullException>("asyncProxy", () => new SyncedChannelFactory<IText>(null));
            // A class rather than an interface as the contract type is expected to be rejected.
            Assert.Throws<ArgumentException>(() => new SyncedChannelFactory<TextService>(client.InnerChannel));

            var proxy = (SyncProxyBase)new SyncedChannelFactory<IText>(client.InnerChannel).CreateSyncedChannel();
            Assert.Throws<NotImplementedException>(() => proxy.SyncCallAsyncProxy("Missing", null));
        }
    }
}

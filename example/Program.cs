/*
 * Hosts TextService on a local HTTP address under the synchronous IText contract, then reaches it
 * through a client whose channel offers only the Begin/End pairs of ITextAsync. Main wraps that
 * channel with SyncedChannelFactory to get an IText proxy, makes each call on it as a blocking
 * call, and finally calls Add by name through SyncProxyBase. Both contracts carry the name Text,
 * so what the async channel sends matches the operations the host exposes.
 */
namespace solbeBex.Client.Communication.Example
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    // The synchronous contract: what the caller wants to call.
    [ServiceContract(Name = "Text")]
    public interface IText
    {
        [OperationContract]
        string Upper(string text);

        [OperationContract]
        int Add(int a, int b);

        [OperationContract]
        void Store(string text);

        [OperationContract]
        string Fetch();
    }

    // The same contract in the async pattern, as a generated async proxy has it.
    [ServiceContract(Name = "Text")]
    public interface ITextAsync
    {
        /// <summary>
        /// With AsyncPattern set, WCF treats each Begin/End pair as one operation named after the
        /// Begin method without its prefix, so BeginUpper and EndUpper map to the host's Upper.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginUpper(string text, AsyncCallback callback, object state);
        string EndUpper(IAsyncResult result);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginAdd(int a, int b, AsyncCallback callback, object state);
        int EndAdd(IAsyncResult result);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginStore(string text, AsyncCallback callback, object state);
        void EndStore(IAsyncResult result);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginFetch(AsyncCallback callback, object state);
        string EndFetch(IAsyncResult result);
    }

    public class TextService : IText
    {
        // What the last Store call handed in; per-call instances share it.
        private static string stored;

        public string Upper(string text)
        {
            return text.ToUpperInvariant();
        }

        public int Add(int a, int b)
        {
            // Unchecked int addition wraps on overflow: Add(int.MaxValue, 1) returns int.MinValue.
            return a + b;
        }

        public void Store(string text)
        {
            stored = text;
        }

        public string Fetch()
        {
            return stored;
        }
    }

    // A client as generated async proxies make it: its channel has the Begin/End pairs.
    public class TextClient : ClientBase<ITextAsync>
    {
        public TextClient(string address) : base(new BasicHttpBinding(), new EndpointAddress(address))
        {
        }

        protected override ITextAsync CreateChannel()
        {
            // Replacing the default channel makes the client's channel a TextChannel, with the
            // Begin/End methods below.
            return new TextChannel(this);
        }

        private class TextChannel : ChannelBase<ITextAsync>, ITextAsync
        {
            public TextChannel(ClientBase<ITextAsync> client) : base(client)
            {
            }

            public IAsyncResult BeginUpper(string text, AsyncCallback callback, object state)
            {
                // The operation name and the argument order must match IText, since they build the
                // outgoing call.
                return BeginInvoke("Upper", new object[] { text }, callback, state);
            }

            public string EndUpper(IAsyncResult result)
            {
                // Upper has no out or ref parameters, so End gets an empty array; the returned
                // object is cast to the contract's return type.
                return (string)EndInvoke("Upper", new object[] { }, result);
            }

            public IAsyncResult BeginAdd(int a, int b, AsyncCallback callback, object state)
            {
                return BeginInvoke("Add", new object[] { a, b }, callback, state);
            }

            public int EndAdd(IAsyncResult result)
            {
                return (int)EndInvoke("Add", new object[] { }, result);
            }

            public IAsyncResult BeginStore(string text, AsyncCallback callback, object state)
            {
                return BeginInvoke("Store", new object[] { text }, callback, state);
            }

            public void EndStore(IAsyncResult result)
            {
                // Store returns nothing, but End must still run to finish the call and raise any
                // fault it ended in.
                EndInvoke("Store", new object[] { }, result);
            }

            public IAsyncResult BeginFetch(AsyncCallback callback, object state)
            {
                return BeginInvoke("Fetch", new object[] { }, callback, state);
            }

            public string EndFetch(IAsyncResult result)
            {
                return (string)EndInvoke("Fetch", new object[] { }, result);
            }
        }
    }

    public static class Program
    {
        public static ServiceHost StartHost(string address)
        {
            var host = new ServiceHost(typeof(TextService));
            host.AddServiceEndpoint(typeof(IText), new BasicHttpBinding(), address);
            host.Open();
            return host;
        }

        public static int Main(string[] args)
        {
            int a, b;
            // Three arguments are needed: text, then two integers; with "abc 2 3" the output shows
            // ABC and 5. The || order skips the parses when arguments are missing.
            if (args.Length < 3 || !int.TryParse(args[1], out a) || !int.TryParse(args[2], out b))
            {
                Console.WriteLine("usage: example TEXT NUMBER NUMBER");
                return 1;
            }

            // The tests host on port 8734, so they don't contend with this address.
            var address = "http://127.0.0.1:8733/text";
            var host = StartHost(address);
            var client = new TextClient(address);

            var proxy = new SyncedChannelFactory<IText>(client.InnerChannel).CreateSyncedChannel();
            Console.WriteLine("Upper(\"{0}\") = {1}", args[0], proxy.Upper(args[0]));
            Console.WriteLine("Add({0}, {1}) = {2}", a, b, proxy.Add(a, b));
            proxy.Store(args[0]);
            // Fetch sees the text Store just kept, through the static field shared by the service
            // instances.
            Console.WriteLine("Store(\"{0}\"), then Fetch() = {1}", args[0], proxy.Fetch());
            // The proxy is also a SyncProxyBase, whose by-name call takes the boxed arguments and
            // returns the result as an object.
            var sum = ((SyncProxyBase)proxy).SyncCallAsyncProxy("Add", new object[] { a, b });
            Console.WriteLine("SyncCallAsyncProxy(\"Add\", {0}, {1}) = {2}", a, b, sum);

            client.Close();
            host.Close();
            return 0;
        }
    }
}

// Stand-in for the Windows Runtime app-service channel (Windows.ApplicationModel.AppService,
// ValueSet, Package.Current). The channel's other end is the desktop app; here it is standard
// input and output: each input line, a JSON object whose values are strings, is one request's
// Message, and every message or response sent is one JSON line on standard output.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Foundation.Collections
{
    public class ValueSet : Dictionary<string, object>
    {
    }
}

namespace Windows.ApplicationModel
{
    public class Package
    {
        public static Package Current { get; } = new Package();

        public PackageId Id { get; } = new PackageId();
    }

    public class PackageId
    {
        public string FamilyName => Assembly.GetEntryAssembly()?.GetName().Name;
    }
}

namespace Windows.ApplicationModel.AppService
{
    public enum AppServiceConnectionStatus
    {
        Success
    }

    public enum AppServiceResponseStatus
    {
        Success
    }

    public class AppServiceClosedEventArgs
    {
    }

    public class AppServiceDeferral
    {
        private readonly AppServiceConnection _connection;

        internal AppServiceDeferral(AppServiceConnection connection) { _connection = connection; }

        public void Complete() { _connection.RequestDone(); }
    }

    public class AppServiceRequest
    {
        internal AppServiceRequest(ValueSet message) { Message = message; }

        public ValueSet Message { get; }

        public Task<AppServiceResponseStatus> SendResponseAsync(ValueSet message)
        {
            AppServiceConnection.Write(message);
            return Task.FromResult(AppServiceResponseStatus.Success);
        }
    }

    public class AppServiceRequestReceivedEventArgs
    {
        private readonly AppServiceConnection _connection;

        internal AppServiceRequestReceivedEventArgs(AppServiceConnection connection, AppServiceRequest request)
        {
            _connection = connection;
            Request = request;
        }

        public AppServiceRequest Request { get; }

        public AppServiceDeferral GetDeferral()
        {
            _connection.RequestTaken();
            return new AppServiceDeferral(_connection);
        }
    }

    public class AppServiceConnection
    {
        private static readonly object Output = new object();
        private readonly object _sync = new object();
        private Thread _reader;
        private int _openRequests;

        public string AppServiceName { get; set; }

        public string PackageFamilyName { get; set; }

        public event TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived;

        public event TypedEventHandler<AppServiceConnection, AppServiceClosedEventArgs> ServiceClosed;

        public Task<AppServiceConnectionStatus> OpenAsync()
        {
            return Task.FromResult(AppServiceConnectionStatus.Success);
        }

        /// <summary>
        /// The desktop app sends requests once the helper has told it its status, so the requests
        /// are read from the first message on.
        /// </summary>
        public Task<AppServiceResponseStatus> SendMessageAsync(ValueSet message)
        {
            Write(message);
            lock (_sync)
            {
                if (_reader == null)
                {
                    _reader = new Thread(ReadRequests) { IsBackground = true };
                    _reader.Start();
                }
            }
            return Task.FromResult(AppServiceResponseStatus.Success);
        }

        internal static void Write(ValueSet message)
        {
            var line = JsonConvert.SerializeObject(message);
            lock (Output)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }

        internal void RequestTaken() { lock (_sync) _openRequests++; }

        internal void RequestDone()
        {
            lock (_sync)
            {
                _openRequests--;
                Monitor.PulseAll(_sync);
            }
        }

        private void ReadRequests()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                ValueSet message;
                try
                {
                    message = JsonConvert.DeserializeObject<ValueSet>(line);
                }
                catch (JsonException e)
                {
                    Console.Error.WriteLine("Not a request: " + e.Message);
                    continue;
                }
                if (message != null && message.Count > 0)
                    RequestReceived?.Invoke(this, new AppServiceRequestReceivedEventArgs(this, new AppServiceRequest(message)));
            }

            // The channel closes once the requests already read are answered.
            lock (_sync)
            {
                while (_openRequests > 0)
                    Monitor.Wait(_sync);
            }
            ServiceClosed?.Invoke(this, new AppServiceClosedEventArgs());
        }
    }
}

// Stand-in for the Windows Runtime API that the program calls (app services, the package) and for the
// packaged app on the other end of its app services, which can't run under Mono. Standard input and output
// play the app: an input line "<AppServiceName> key=value ..." is a request to the open connection of that
// name, and each message or response the program sends is printed as "<AppServiceName>: key=value ...".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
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
        internal string Format()
        {
            return string.Concat(this.Select(pair => " " + pair.Key + "=" + pair.Value));
        }
    }
}

namespace Windows.UI.StartScreen
{
}

namespace Windows.ApplicationModel.Core
{
    public class AppListEntry
    {
        /// <summary>
        /// Starts nothing, unlike the real method, which launches the app. Here it prints the
        /// package family name and reports success.
        /// </summary>
        public Task<bool> LaunchAsync()
        {
            Console.WriteLine("launch " + Package.Current.Id.FamilyName);
            return Task.FromResult(true);
        }
    }
}

namespace Windows.ApplicationModel
{
    public class PackageId
    {
        /// <summary>
        /// A fixed name, where Windows gives the family name of the installed package.
        /// </summary>
        public string FamilyName { get { return "DORVETROSpatialAudio_standin"; } }
    }

    public class Package
    {
        public static Package Current { get; } = new Package();
        public PackageId Id { get; } = new PackageId();

        public Task<IReadOnlyList<AppListEntry>> GetAppListEntriesAsync()
        {
            return Task.FromResult<IReadOnlyList<AppListEntry>>(new[] { new AppListEntry() });
        }
    }
}

namespace Windows.ApplicationModel.AppService
{
    public enum AppServiceConnectionStatus { Success, AppUnavailable }
    public enum AppServiceResponseStatus { Success, Failure }

    public class AppServiceResponse
    {
        internal AppServiceResponse(AppServiceResponseStatus status)
        {
            Status = status;
        }

        public AppServiceResponseStatus Status { get; }
    }

    public class AppServiceClosedEventArgs
    {
    }

    public class AppServiceRequest
    {
        private readonly string appServiceName;
        internal AppServiceRequest(string appServiceName, ValueSet message)
        {
            this.appServiceName = appServiceName;
            Message = message;
        }

        public ValueSet Message { get; }

        public Task<AppServiceResponseStatus> SendResponseAsync(ValueSet message)
        {
            Console.WriteLine(appServiceName + ":" + message.Format());
            return Task.FromResult(AppServiceResponseStatus.Success);
        }
    }

    public class AppServiceRequestReceivedEventArgs
    {
        internal AppServiceRequestReceivedEventArgs(AppServiceRequest request)
        {
            Request = request;
        }

        public AppServiceRequest Request { get; }
    }

    public class AppServiceConnection
    {
        private static readonly Dictionary<string, AppServiceConnection> open = new Dictionary<string, AppServiceConnection>();
        private static Thread reader;

        // Whether the packaged app is there to open a connection to; only a test sets it to false.
        internal static bool AppAvailable = true;

        public string PackageFamilyName { get; set; }
        public string AppServiceName { get; set; }
        public event TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived;
        public event TypedEventHandler<AppServiceConnection, AppServiceClosedEventArgs> ServiceClosed;

        /// <summary>
        /// PackageFamilyName is ignored here, while Windows connects to the app of that family. A
        /// second connection with the same service name replaces the first, and the first one's
        /// later sends fail.
        /// </summary>
        public Task<AppServiceConnectionStatus> OpenAsync()
        {
            if (!AppAvailable)
                return Task.FromResult(AppServiceConnectionStatus.AppUnavailable);
            lock (open)
            {
                open[AppServiceName] = this;
                if (reader == null)
                {
                    reader = new Thread(ReadRequests) { IsBackground = true };
                    reader.Start();
                }
            }
            return Task.FromResult(AppServiceConnectionStatus.Success);
        }

        /// <summary>
        /// The response carries only a status, not the reply message that Windows returns from the
        /// app.
        /// </summary>
        public Task<AppServiceResponse> SendMessageAsync(ValueSet message)
        {
            AppServiceConnection connection;
            lock (open)
                open.TryGetValue(AppServiceName, out connection);
            if (connection != this)
                return Task.FromResult(new AppServiceResponse(AppServiceResponseStatus.Failure));
            Console.WriteLine(AppServiceName + ":" + message.Format());
            return Task.FromResult(new AppServiceResponse(AppServiceResponseStatus.Success));
        }

        private static void ReadRequests()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                var message = new ValueSet();
                foreach (var pair in words.Skip(1).Select(word => word.Split(new[] { '=' }, 2)))
                    message[pair[0]] = pair.Length > 1 ? pair[1] : "";
                AppServiceConnection connection;
                lock (open)
                    open.TryGetValue(words[0], out connection);
                if (connection == null)
                    Console.WriteLine(words[0] + ": not open");
                else
                    connection.RequestReceived?.Invoke(connection, new AppServiceRequestReceivedEventArgs(new AppServiceRequest(words[0], message)));
            }
            AppServiceConnection[] closed;
            lock (open)
            {
                closed = open.Values.ToArray();
                open.Clear();
            }
            foreach (var connection in closed)
                connection.ServiceClosed?.Invoke(connection, new AppServiceClosedEventArgs());
        }
    }
}

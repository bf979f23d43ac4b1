/*
 * Hosts the service in a console process. It registers a TCP remoting channel with binary
 * formatters on ConnectionMonitorService.TcpPort and publishes the service as a singleton under
 * "ConnectionMonitor" until Enter is pressed.
 */
#region Using Directives
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
#endregion

namespace ConnectionMonitor
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Connection Monitor started...");

            BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
            // The Full level lets the binary formatter deserialize the target objects and
            // delegates that clients pass to the service.
            serverProvider.TypeFilterLevel = TypeFilterLevel.Full;

            BinaryClientFormatterSinkProvider clientProvider = new BinaryClientFormatterSinkProvider();

            IDictionary properties = new Hashtable();
            properties["port"] = ConnectionMonitorService.TcpPort;
            // Clients run on this machine: take no calls from other hosts.
            properties["rejectRemoteRequests"] = true;

            TcpChannel channel = new TcpChannel(properties,
                                                clientProvider,
                                                serverProvider);

            ChannelServices.RegisterChannel(channel, false);

            // In Singleton mode one instance, created on first use, serves every client, so the
            // target list is shared.
            RemotingConfiguration.RegisterWellKnownServiceType(
                typeof(ConnectionMonitorService), "ConnectionMonitor",
                WellKnownObjectMode.Singleton);
            
            Console.WriteLine("Press ENTER to quit");
            // The service is reachable only while this call waits for input.
            Console.ReadLine();
        }
    }
}

/*
 * Runs the service as a console process until Ctrl+C. It connects to the ESB, declares the topic
 * exchange that replies go to, and creates one WorkspaceEventProcessor that every session of the
 * dispatcher shares. It then feeds each body from the request queue to
 * WorkspaceCommandDispatcher.dispatch. Once stopped, it closes the sessions, the processor and the
 * connection in that order.
 */
using System;
using System.Threading;
using Bravilio.ixreRio.ESBCommon;
using Bravilio.ixreRio.Service.ABE.Events;
using log4net;
using RabbitMQ.Client;

namespace Bravilio.ixreRio.Service.ABE
{
    /// <summary>
    /// The service's start: connects to the ESB, creates the one WorkspaceEventProcessor that all
    /// sessions share and dispatches each request from the request queue until stopped.
    /// </summary>
    public static class ServiceAdapter
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(ServiceAdapter));

        public static int Main(string[] args)
        {
            log4net.Config.XmlConfigurator.Configure();
            var stopped = new ManualResetEvent(false);
            // Setting e.Cancel keeps Ctrl+C from ending the process at once, so the shutdown steps
            // after WaitOne still run.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.Set(); };

            // A port setting that is not a number makes int.Parse throw, and the service does not
            // start.
            ESBConnectionHandler handler = new ESBConnectionHandler(
                ABEEnvironment.Setting("ESBHost", "localhost"), int.Parse(ABEEnvironment.Setting("ESBPort", "5672")),
                ABEEnvironment.Setting("ESBUser", "guest"), ABEEnvironment.Setting("ESBPassword", "guest"), ABEEnvironment.Setting("ESBVirtualHost", "/"));
            handler.declareExchange(ABEEnvironment.Setting("WebsocketExchange", "abe.websocket"), ExchangeType.Topic);

            WorkspaceEventProcessor processor = new WorkspaceEventProcessor();
            processor.initialize();
            WorkspaceCommandDispatcher dispatcher = new WorkspaceCommandDispatcher(handler, processor);

            handler.consume(ABEEnvironment.Setting("RequestExchange", "abe.service"), ABEEnvironment.Setting("RequestQueue", "abe.requests"),
                ABEEnvironment.Setting("RequestRoute", "abe.requests"), dispatcher.dispatch);
            logger.Info("ServiceAdapter consuming " + ABEEnvironment.Setting("RequestQueue", "abe.requests"));
            Console.WriteLine("ServiceAdapter started");

            stopped.WaitOne();
            // Sessions are closed first because they are subscribed to the processor and publish
            // through the handler.
            dispatcher.closeAll();
            processor.terminate();
            handler.close();
            return 0;
        }
    }
}

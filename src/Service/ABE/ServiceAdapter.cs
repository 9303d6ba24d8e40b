using System;
using System.Configuration;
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

        public static string Setting(string name, string fallback)
        {
            string value = ConfigurationManager.AppSettings[name];
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        public static int Main(string[] args)
        {
            log4net.Config.XmlConfigurator.Configure();
            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.Set(); };

            ESBConnectionHandler handler = new ESBConnectionHandler(
                Setting("ESBHost", "localhost"), int.Parse(Setting("ESBPort", "5672")),
                Setting("ESBUser", "guest"), Setting("ESBPassword", "guest"), Setting("ESBVirtualHost", "/"));
            handler.declareExchange(Setting("WebsocketExchange", "abe.websocket"), ExchangeType.Topic);

            WorkspaceEventProcessor processor = new WorkspaceEventProcessor();
            processor.initialize();
            WorkspaceCommandDispatcher dispatcher = new WorkspaceCommandDispatcher(handler, processor);

            handler.consume(Setting("RequestExchange", "abe.service"), Setting("RequestQueue", "abe.requests"),
                Setting("RequestRoute", "abe.requests"), dispatcher.dispatch);
            logger.Info("ServiceAdapter consuming " + Setting("RequestQueue", "abe.requests"));
            Console.WriteLine("ServiceAdapter started");

            stopped.WaitOne();
            dispatcher.closeAll();
            processor.terminate();
            handler.close();
            return 0;
        }
    }
}

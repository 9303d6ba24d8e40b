using System;
using System.Collections.Generic;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace Bravilio.ixreRio.ESBCommon
{
    /// <summary>
    /// The service's connection to the ESB (an AMQP broker).
    /// </summary>
    public class ESBConnectionHandler
    {
        private readonly IConnection connection;
        private readonly IModel publishChannel;
        private readonly object publishLock = new object();
        private IModel consumeChannel;

        public ESBConnectionHandler(string host, int port, string user, string password, string virtualHost)
        {
            var factory = new ConnectionFactory
            {
                HostName = host,
                Port = port,
                UserName = user,
                Password = password,
                VirtualHost = virtualHost
            };
            connection = factory.CreateConnection();
            publishChannel = connection.CreateModel();
        }

        /// <summary>
        /// Publishes body to the exchange with the routing key; replyTo and correlationId go into
        /// the message properties, headers (may be null) into its headers.
        /// </summary>
        public void publish(string exchange, string routingKey, string replyTo, string correlationId, IDictionary<string, object> headers, byte[] body)
        {
            lock (publishLock)
            {
                IBasicProperties properties = publishChannel.CreateBasicProperties();
                properties.ContentType = "application/json";
                properties.ReplyTo = replyTo;
                properties.CorrelationId = correlationId;
                properties.Headers = headers;
                publishChannel.BasicPublish(exchange ?? "", routingKey ?? "", properties, body);
            }
        }
    

        /// <summary>
        /// Declares the queue, binds it to the exchange with the routing key (when an exchange is
        /// named) and hands each message's body to onMessage, one at a time, acknowledging it
        /// afterwards.
        /// </summary>
        public void consume(string exchange, string queue, string routingKey, Action<byte[]> onMessage)
        {
            consumeChannel = connection.CreateModel();
            consumeChannel.QueueDeclare(queue, true, false, false, null);
            if (!string.IsNullOrEmpty(exchange))
            {
                consumeChannel.ExchangeDeclare(exchange, ExchangeType.Direct, true);
                consumeChannel.QueueBind(queue, exchange, routingKey);
            }
            consumeChannel.BasicQos(0, 1, false);
            var consumer = new EventingBasicConsumer(consumeChannel);
            consumer.Received += (sender, delivery) =>
            {
                onMessage(delivery.Body.ToArray());
                consumeChannel.BasicAck(delivery.DeliveryTag, false);
            };
            consumeChannel.BasicConsume(queue, false, consumer);
        }

        /// <summary>
        /// Declares an exchange that replies are published to.
        /// </summary>
        public void declareExchange(string exchange, string type)
        {
            lock (publishLock)
            {
                publishChannel.ExchangeDeclare(exchange, type, true);
            }
        }

        public void close()
        {
            connection.Close();
        }
    }
}

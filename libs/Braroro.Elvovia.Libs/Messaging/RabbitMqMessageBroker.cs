/*
 * Publishes objects as JSON to RabbitMQ queues and raises received ones as events. One connection
 * is shared, with one channel for sending and another for receiving. Subscribe declares a queue
 * and adds it to pendingQueues. Consumers start only once a MessageReceived handler exists, and
 * then all pending queues start together. Incoming bodies are turned back into objects by finding
 * the sent type name among the loaded assemblies. Every delivery is acked after handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Microsoft.Extensions.Configuration;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace Braroro.Elvovia.TC.Libs.Messaging
{
    /// <summary>
    /// Message broker over RabbitMQ (connection string "MessageBroker", an amqp URI). Messages are
    /// JSON bodies on durable queues; the AMQP type property carries the CLR type's full name, and
    /// the receiver deserializes into that type.
    /// </summary>
    public sealed class RabbitMqMessageBroker : IMessageBroker, IDisposable
    {
        private readonly IJsonSerializer serializer;
        private readonly IConnection connection;
        private readonly IModel sendChannel;
        private readonly IModel receiveChannel;
        /// <summary>
        /// Queues awaiting a consumer. This list is also the lock for the handler and subscription
        /// state.
        /// </summary>
        private readonly List<string> pendingQueues = new List<string>();
        /// <summary>
        /// Queue names already declared for sending. It is used only under the sendChannel lock,
        /// which also keeps publishes on that channel one at a time.
        /// </summary>
        private readonly HashSet<string> declaredQueues = new HashSet<string>();
        private EventHandler<MessageEventArgs> messageReceived;

        public RabbitMqMessageBroker(IConfiguration configuration, IJsonSerializer serializer)
        {
            this.serializer = serializer;
            var factory = new ConnectionFactory
            {
                Uri = new Uri(configuration.GetConnectionString("MessageBroker")),
                AutomaticRecoveryEnabled = true,
            };
            // Because it connects here, an invalid URI or an unreachable broker throws from the
            // constructor.
            this.connection = factory.CreateConnection();
            this.sendChannel = this.connection.CreateModel();
            this.receiveChannel = this.connection.CreateModel();
        }

        /// <summary>
        /// Consuming starts once a handler is attached, so no message is taken before it can be
        /// handled.
        /// </summary>
        public event EventHandler<MessageEventArgs> MessageReceived
        {
            add
            {
                lock (this.pendingQueues)
                {
                    this.messageReceived += value;
                    this.ConsumePending();
                }
            }
            remove
            {
                lock (this.pendingQueues)
                {
                    // Consumers keep running after the last handler is removed, and their messages
                    // are then acked without being seen.
                    this.messageReceived -= value;
                }
            }
        }

        public void Subscribe(string queue)
        {
            lock (this.pendingQueues)
            {
                // Declared durable, non-exclusive and not auto-deleted, as in Send. RabbitMQ
                // refuses a declare that differs from an existing queue.
                this.receiveChannel.QueueDeclare(queue, true, false, false, null);
                this.pendingQueues.Add(queue);
                if (this.messageReceived != null)
                {
                    this.ConsumePending();
                }
            }

            Logger.Debug($"Subscribed to queue {queue}");
        }

        public bool Send(string queue, object message)
        {
            try
            {
                lock (this.sendChannel)
                {
                    if (!this.declaredQueues.Contains(queue))
                    {
                        this.sendChannel.QueueDeclare(queue, true, false, false, null);
                        this.declaredQueues.Add(queue);
                    }

                    var properties = this.sendChannel.CreateBasicProperties();
                    // The receiver looks this name up in its own loaded assemblies, so both sides
                    // need the type under the same namespace and name.
                    properties.Type = message.GetType().FullName;
                    properties.ContentType = "application/json";
                    // Persistent messages on durable queues survive a broker restart.
                    properties.Persistent = true;
                    this.sendChannel.BasicPublish(string.Empty, queue, properties, Encoding.UTF8.GetBytes(this.serializer.Serialize(message)));
                }

                // True means the message was handed to the channel, not that anyone consumed it.
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e, $"Error sending to queue {queue}");
                return false;
            }
        }

        public void Dispose()
        {
            this.connection.Dispose();
        }

        private void ConsumePending()
        {
            foreach (var queue in this.pendingQueues)
            {
                var consumer = new EventingBasicConsumer(this.receiveChannel);
                consumer.Received += (sender, e) => this.Receive(e);
                // Manual ack: Receive acks each message itself after handling it.
                this.receiveChannel.BasicConsume(queue, false, consumer);
            }

            // Cleared so a later handler or subscription does not start a second consumer on the
            // same queue.
            this.pendingQueues.Clear();
        }

        /// <summary>
        /// A message that cannot be read or handled is logged and dropped.
        /// </summary>
        private void Receive(BasicDeliverEventArgs e)
        {
            try
            {
                var typeName = e.BasicProperties.Type;
                // The first loaded assembly that knows the name wins. A type in an assembly that
                // is not yet loaded is not found, and a missing type name also ends in the catch.
                var type = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(assembly => assembly.GetType(typeName))
                    .FirstOrDefault(t => t != null)
                    ?? throw new InvalidOperationException($"Unknown message type '{typeName}'");
                var message = this.serializer.Deserialize(Encoding.UTF8.GetString(e.Body.Span), type);
                this.messageReceived?.Invoke(this, new MessageEventArgs(message));
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error handling a received message");
            }

            // Messages are acked after failures too, so a bad message leaves the queue instead of
            // being redelivered.
            this.receiveChannel.BasicAck(e.DeliveryTag, false);
        }
    }
}

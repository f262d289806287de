using FastMember;
using Belnonia.Agent.Logging;
using static Belnonia.Agent.Tracing.Props;
using Belnonia.Agent.Wrappers;
using System;

namespace Belnonia.Agent.Wrappers.Microsoft.Azure
{
    public class ServiceBusWrapper : WrapperBase
    {
        /// <summary>
        /// Common method for sending or receiving a message
        /// NOTE: We don't cover Microsoft.Azure.ServiceBus.Core.MessageReceiver.Receive and Receive(TimeSpan)
        ///       because both call Receive(IList&lt;Guid&gt;) and we don't want to duplicate spans
        ///       We can't cover Microsoft.Azure.ServiceBus.QueueClient.SendAsync(IList&lt;Message&gt; messageList) and SendAsync(Message message)
        ///       because both call SendAsync(IList&lt;Message&gt; messageList) and we don't want to duplicate spans
        ///       We can't cover Microsoft.Azure.ServiceBus.SubscriptionClient.SendAsync(Message message) and RemoveRuleAsync(string ruleName)
        /// Microsoft.Azure.ServiceBus.SubscriptionClient.SendAsync
        /// Microsoft.Azure.ServiceBus.SubscriptionClient.RemoveRuleAsync
        /// Microsoft.Azure.ServiceBus.Core.MessageReceiver.Receive()
        /// Microsoft.Azure.ServiceBus.QueueClient.ScheduleMessageAsync
        /// Microsoft.Azure.ServiceBus.QueueClient.CancelScheduledMessageAsync
        /// Microsoft.Azure.ServiceBus.Core.MessageSender.ScheduleMessageAsync
        /// Microsoft.Azure.ServiceBus.Core.MessageSender.CancelScheduledMessageAsync
        /// Microsoft.Azure.ServiceBus.Core.MessageSender.SendAsync
        /// </summary>
        /// <param name="className"></param>
        /// <param name="methodName"></param>
        /// <param name="arg"></param>
        public static void MessageGeneric(string className, string methodName, object arg)
        {
            // Reads arg.Path as the queue name, then ServiceBusConnection.Endpoint.Host as the
            // host. Any failure along the chain is logged and swallowed.
            try
            {
                if (EnableDebugging)
                {
                    AgentLog.Debug("MessageGeneric - " + className + "." + methodName);
                }

                // The span and its category are set before any reflection, so they survive a
                // failed read.
                var span = GenericSpanAdapter.BeginSpan(className, methodName);
                Category.Set(span, "AzureServiceBus");

                if (arg != null)
                {
                    var accessor = ObjectAccessor.Create(arg);

                    // Path is queue name - reference via MessageSender (and QueueClient)
                    var queueName = (string)accessor["Path"];

                    // ServiceBusConnection - reference via MessageSender (and QueueClient) - (Microsoft.Azure.ServiceBus.ServiceBusConnection)
                    object connection = accessor["ServiceBusConnection"];
                    var connectionAccessor = ObjectAccessor.Create(connection);

                    // Endpoint - reference via ServiceBusConnection (Microsoft.Azure.ServiceBus.TransportClientEndpoint) Host
                    var endpoint = connectionAccessor["Endpoint"];
                    var endpointAccessor = ObjectAccessor.Create(endpoint);
                    var host = (string)endpointAccessor["Host"];

                    // Both values are set only after the whole chain is read, so a failure at any
                    // step leaves neither set.
                    Info.Set(span, queueName);
                    HostName.Set(span, host);
                }
            }
            catch (Exception ex)
            {
                AgentLog.Error("#ServiceBusWrapper #MessageGeneric Error getting property", ex);
            }
        }

        /// <summary>
        /// .NET Framework (net462)
        /// NOTE: We don't cover Microsoft.Azure.ServiceBus.QueueClient.SendAsync(IList&lt;Message&gt; messageList) and SendAsync(Message message)
        ///       because both call SendAsync(IList&lt;Message&gt; messageList) and we don't want to duplicate spans
        /// </summary>
        /// <param name="className"></param>
        /// <param name="methodName"></param>
        /// <param name="arg"></param>
        public static void QueueClient_FullFramework(string className, string methodName, object arg)
        {
            // Full-framework variant: the host comes from MessagingFactory.Address instead of a
            // connection endpoint. Its log messages reuse the MessageGeneric labels.
            try
            {
                if (EnableDebugging)
                {
                    AgentLog.Debug("MessageGeneric - " + className + "." + methodName);
                }

                var span = GenericSpanAdapter.BeginSpan(className, methodName);
                Category.Set(span, "AzureServiceBus");

                if (arg != null)
                {
                    var accessor = ObjectAccessor.Create(arg);

                    // Path is queue name - reference via MessageSender (and QueueClient)
                    var queueName = (string)accessor["Path"];

                    // Microsoft.Azure.ServiceBus.MessagingFactory - reference via MessageSender (and QueueClient)
                    object messageFactory = accessor["MessagingFactory"];
                    var messageFactoryAccessor = ObjectAccessor.Create(messageFactory);
                    // A null Address gives a null host instead of throwing. The whole Address text
                    // is stored, not only a host name.
                    var host = messageFactoryAccessor["Address"]?.ToString();

                    Info.Set(span, queueName);
                    // As in MessageGeneric, both values are set only after every read succeeds.
                    HostName.Set(span, host);
                }
            }
            catch (Exception ex)
            {
                AgentLog.Error("#ServiceBusWrapper #MessageGeneric Error getting property", ex);
            }
        }

    }
}

using System;
using Belnonia.Agent.Wrappers;
using Belnonia.Agent.Wrappers.Microsoft.Azure;
using Xunit;

namespace Belnonia.Agent.Tests
{
    public class CloudWrapperTests
    {
        [Fact]
        public void FullFrameworkQueueClientGivesTheQueueAndTheAddress()
        {
            var client = new FullFrameworkQueueClient
            {
                Path = "orders",
                MessagingFactory = new FullFrameworkMessagingFactory { Address = new Uri("sb://shop.servicebus.windows.net/") }
            };

            string requestId = TraceFolder.BeginRequest();
            ServiceBusWrapper.QueueClient_FullFramework("Microsoft.ServiceBus.Messaging.QueueClient", "SendAsync", client);
            GenericWrapper.InstrumentMethodEnd("Microsoft.ServiceBus.Messaging.QueueClient", "SendAsync");
            TraceFolder.EndRequest();

            var frame = Assert.Single(TraceFolder.FindTrace(requestId)["stacks"]);
            Assert.Equal("orders", (string)frame["props"]["INFO"]);
            Assert.Equal("sb://shop.servicebus.windows.net/", (string)frame["props"]["HOST_NAME"]);
        }

        /// <summary>The shape of the full-framework Service Bus QueueClient, whose package is not served here.</summary>
        public class FullFrameworkQueueClient
        {
            public string Path { get; set; }
            public FullFrameworkMessagingFactory MessagingFactory { get; set; }
        }

        public class FullFrameworkMessagingFactory
        {
            public Uri Address { get; set; }
        }
    }
}

/*
 * Checks what the Azure Service Bus, Table Storage and DocumentDB wrappers record: the queue,
 * table, query filter or database link as INFO, and the service host as HOST_NAME. Real client
 * objects are built from local URIs and connection strings, while two small classes copy the shape
 * of the full-framework QueueClient. The first test wraps the call between BeginRequest and
 * EndRequest by hand. The others go through TraceFolder.TraceWrapperCalls, which returns each
 * frame's props in call order.
 */
using System;
using Belnonia.Agent.Wrappers;
using Belnonia.Agent.Wrappers.Microsoft;
using Belnonia.Agent.Wrappers.Microsoft.Azure;
using Microsoft.Azure.Documents.Client;
using Microsoft.Azure.ServiceBus;
using Microsoft.WindowsAzure.Storage.Table;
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

        [Fact]
        public void ServiceBusQueueClientRecordsTheQueueAndTheHost()
        {
            // The queue name comes from the constructor's second argument. Unlike the
            // full-framework case, HOST_NAME here is the bare host shop.servicebus.windows.net,
            // without the scheme or trailing slash.
            var client = new QueueClient("Endpoint=sb://shop.servicebus.windows.net/;SharedAccessKeyName=send;SharedAccessKey=c2mpoL81GQM3sx2kDJc=", "orders");
            string queueClient = typeof(QueueClient).FullName;

            var frame = TraceFolder.TraceWrapperCalls((queueClient, "SendAsync", () => ServiceBusWrapper.MessageGeneric(queueClient, "SendAsync", client)))[0];

            Assert.Equal(("AzureServiceBus", "orders", "shop.servicebus.windows.net"), ((string)frame["CATEGORY"], (string)frame["INFO"], (string)frame["HOST_NAME"]));
        }

        [Fact]
        public void TableStorageCommandsRecordTheTableAndTheQueryKey()
        {
            // The table name orders is the last segment of the table URI, and the batch frame
            // reports it as INFO.
            var table = new CloudTable(new Uri("https://shop.table.core.windows.net/orders"));
            const string batch = "Microsoft.WindowsAzure.Storage.Table.TableBatchOperation";
            // `1 is the CLR name for the generic TableQuery<T> class.
            const string query = "Microsoft.WindowsAzure.Storage.Table.TableQuery`1";

            var frames = TraceFolder.TraceWrapperCalls(
                (batch, "ExecuteAsync", () => TableStorageWrapper.ExecuteCommand_Begin(batch, "ExecuteAsync", table)),
                (query, "ExecuteQuerySegmentedAsync", () => TableStorageWrapper.ExecuteQuery_Begin(query, "ExecuteQuerySegmentedAsync", new TableQuery(), null, table.ServiceClient, "PartitionKey eq 'eu'")));

            Assert.Equal(("AzureTableStorage", "orders"), ((string)frames[0]["CATEGORY"], (string)frames[0]["INFO"]));
            Assert.Equal(("AzureTableStorage", "PartitionKey eq 'eu'"), ((string)frames[1]["CATEGORY"], (string)frames[1]["INFO"]));
        }

        [Fact]
        public void DocumentClientCommandRecordsTheDatabaseLinkAndTheHost()
        {
            using var client = new DocumentClient(new Uri("https://shop.documents.azure.com:443/"), "c2mpoL81GQM3sx2kDJc=");
            string documentClient = typeof(DocumentClient).FullName;

            // The database link dbs/shop is passed as an extra argument and becomes INFO, while
            // HOST_NAME drops the scheme and the port 443 of the endpoint.
            var frame = TraceFolder.TraceWrapperCalls((documentClient, "ReadDatabaseAsync", () => DocumentDBWrapper.DocumentClientCommand(documentClient, "ReadDatabaseAsync", client, "dbs/shop")))[0];

            Assert.Equal(("dbs/shop", "shop.documents.azure.com"), ((string)frame["INFO"], (string)frame["HOST_NAME"]));
        }

        /// <summary>The shape of the full-framework Service Bus QueueClient, whose package is not served here.</summary>
        public class FullFrameworkQueueClient
        {
            public string Path { get; set; }
            public FullFrameworkMessagingFactory MessagingFactory { get; set; }
        }

        /// <summary>
        /// Holds only the namespace address that the full-framework wrapper reports as HOST_NAME.
        /// </summary>
        public class FullFrameworkMessagingFactory
        {
            public Uri Address { get; set; }
        }
    }
}

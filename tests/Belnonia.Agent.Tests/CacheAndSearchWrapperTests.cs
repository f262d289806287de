/*
 * Checks the props that the Elasticsearch wrapper and the two Redis client wrappers put on a
 * frame. Each test runs its wrapper calls through TraceFolder.TraceWrapperCalls. That method takes
 * (class, method, action) tuples and returns one props object per tuple, in order, so frames[i]
 * belongs to the i-th tuple. Small classes with the same members take the place of client types
 * that are internal or not loaded.
 */
using System;
using System.Net;
using Belnonia.Agent.Wrappers;
using Belnonia.Agent.Wrappers.ServiceStack;
using Nest;
using StackExchange.Redis;
using Xunit;

namespace Belnonia.Agent.Tests
{
    public class CacheAndSearchWrapperTests
    {
        [Fact]
        public void ElasticClientCommandRecordsTheFirstNodeAndTheDefaultIndex()
        {
            // The default index set on the connection settings is expected as HOST_NAME. The first
            // node's URI, with a trailing slash added, is expected as URI.
            var client = new ElasticClient(new ConnectionSettings(new Uri("http://search.shop.example:9200")).DefaultIndex("products"));

            var frame = TraceFolder.TraceWrapperCalls(("Nest.ElasticClient", "Search", () => ElasticSearchWrapper.ElasticClientCommand("Nest.ElasticClient", "Search", client)))[0];

            Assert.Equal("ElasticSearch", (string)frame["CATEGORY"]);
            Assert.Equal("http://search.shop.example:9200/", (string)frame["URI"]);
            Assert.Equal("products", (string)frame["HOST_NAME"]);
        }

        [Fact]
        public void StackExchangeRedisCommandRecordsTheKeyAndItsWriteTheServer()
        {
            const string database = "StackExchange.Redis.RedisDatabase";
            var server = new ServerEndPointShape { EndPoint = new DnsEndPoint("cache.shop.example", 6379) };

            // The StringGet span takes the key as INFO. TryWrite, run inside that span, supplies
            // the server, whose DNS host becomes the command frame's HOST_NAME without the port
            // 6379. Single shows that TryWrite leaves no frame of its own.
            var frames = TraceFolder.TraceWrapperCalls((database, "StringGet", () =>
            {
                StackExchangeRedisWrapper.ExecuteCommand(database, "StringGet", null, (RedisKey)"cart:7");
                StackExchangeRedisWrapper.TryWrite("StackExchange.Redis.PhysicalConnection", "TryWrite", server);
                GenericWrapper.InstrumentMethodEnd("StackExchange.Redis.PhysicalConnection", "TryWrite");
            }));

            Assert.Equal(("cart:7", "cache.shop.example"), ((string)Assert.Single(frames)["INFO"], (string)frames[0]["HOST_NAME"]));
        }

        [Fact]
        public void ServiceStackRedisCommandsRecordTheHostAndTheArgument()
        {
            const string client = "ServiceStack.Redis.RedisNativeClient";
            var nativeClient = new RedisNativeClientShape { Host = "cache.shop.example" };

            // FlushDb takes no argument, so only HOST_NAME is checked for it. For Get, the key
            // cart:7 goes to INFO.
            var frames = TraceFolder.TraceWrapperCalls(
                (client, "FlushDb", () => RedisWrapper.ExecuteCommand(client, "FlushDb", nativeClient)),
                (client, "Get", () => RedisWrapper.ExecuteCommand(client, "Get", nativeClient, "cart:7")));

            Assert.Equal("cache.shop.example", (string)frames[0]["HOST_NAME"]);
            Assert.Equal(("cart:7", "cache.shop.example"), ((string)frames[1]["INFO"], (string)frames[1]["HOST_NAME"]));
        }

        /// <summary>The member the wrapper reads of StackExchange.Redis's server endpoint, which is internal.</summary>
        public class ServerEndPointShape
        {
            public EndPoint EndPoint { get; set; }
        }

        /// <summary>The member the wrapper reads of ServiceStack's RedisNativeClient; ServiceStack.Redis is not served here.</summary>
        public class RedisNativeClientShape
        {
            public string Host { get; set; }
        }
    }
}

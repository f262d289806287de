/*
 * Checks the props the database wrappers record for SQL Server, MySQL, PostgreSQL, Oracle and
 * MongoDB, and how the method table sets categories and marks calls as ignored. The SQL Server
 * test wraps its calls by hand so it can also inspect the live spans in the call context before
 * the request ends. The other tests use TraceFolder.TraceWrapperCalls, which returns each frame's
 * props in call order. Private state that the wrappers read is either set by reflection or
 * supplied by small classes of the same shape.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using Belnonia.Agent.Configuration;
using Belnonia.Agent.Tracing.Contexts;
using Belnonia.Agent.Wrappers;
using Belnonia.Agent.Wrappers.Database;
using Belnonia.Agent.Wrappers.Microsoft.SqlClient;
using MongoDB.Bson;
using MongoDB.Driver;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using Xunit;

namespace Belnonia.Agent.Tests
{
    public class DatabaseWrapperTests
    {
        [Fact]
        public void SqlServerCommandsAndConnectionsRecordTheirQueryRowsAndDatabase()
        {
            const string sqlCommand = "System.Data.SqlClient.SqlCommand";
            // The query is longer than MaximumSqlCharLength by the SQL text around the x's. It
            // must therefore be cut, coming back exactly MaximumSqlCharLength long with
            // SQL_TRUNCATED set to true.
            var longQuery = new SqlCommand("SELECT * FROM orders WHERE note = '" + new string('x', AgentConfig.Settings.MaximumSqlCharLength) + "'");
            var procedure = new SqlCommand("EXEC archive_orders");
            // _rowsAffected is private in SqlCommand. Setting it to 12 is the only source of the
            // NUM_ROWS 12 that OnDoneProc leaves on the procedure's frame.
            typeof(SqlCommand).GetField("_rowsAffected", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(procedure, 12);
            var connection = new SqlConnection("Data Source=db.shop.example;Initial Catalog=orders");

            string requestId = TraceFolder.BeginRequest();
            SqlCommandWrapper.ExecuteCommand_Begin(sqlCommand, "RunExecuteReader", longQuery);
            // OnStatementCompleted receives the row count 3 directly. It records the count as
            // NUM_ROWS on the enclosing RunExecuteReader frame instead of making a frame of its
            // own.
            SqlCommandWrapper.OnStatementCompleted_Begin(sqlCommand, "OnStatementCompleted", longQuery, 3);
            GenericWrapper.InstrumentMethodEnd(sqlCommand, "RunExecuteReader");
            SqlCommandWrapper.ExecuteCommand_Begin(sqlCommand, "RunExecuteNonQuery", procedure);
            SqlCommandWrapper.OnDoneProc_Begin(sqlCommand, "OnDoneProc", procedure);
            GenericWrapper.InstrumentMethodEnd(sqlCommand, "RunExecuteNonQuery");
            SqlConnectionWrapper.Open_Begin("System.Data.SqlClient.SqlConnection", "Open", connection);
            GenericWrapper.InstrumentMethodEnd("System.Data.SqlClient.SqlConnection", "Open");
            // The completion spans are collected before EndRequest, while the context still holds
            // them. They are later checked to be closed, ignored, and children of the RunExecute
            // spans.
            var completions = CallContextManager.GetContext().GetSpans().Where(s => s.Call.StartsWith(sqlCommand + ".On")).ToArray();
            TraceFolder.EndRequest();

            var frames = TraceFolder.FindTrace(requestId)["stacks"];
            Assert.Equal(AgentConfig.Settings.MaximumSqlCharLength, ((string)frames[0]["props"]["SQL"]).Length);
            Assert.Equal("true", (string)frames[0]["props"]["SQL_TRUNCATED"]);
            Assert.Equal("3", (string)frames[0]["props"]["NUM_ROWS"]);
            Assert.Equal("EXEC archive_orders", (string)frames[1]["props"]["SQL"]);
            Assert.Equal("12", (string)frames[1]["props"]["NUM_ROWS"]);
            // Both command frames have empty stacks, because the ignored completion spans are left
            // out of the written trace.
            Assert.All(new[] { frames[0], frames[1] }, f => Assert.Empty(f["stacks"]));
            Assert.Equal(2, completions.Length);
            Assert.All(completions, s => Assert.True(s.IsClosed && s.IsIgnored && s.Parent.Call.StartsWith(sqlCommand + ".RunExecute")));
            // Data Source and Initial Catalog from the connection string become SQL_DATASOURCE and
            // SQL_DATABASE on the third frame, which comes from Open.
            Assert.Equal(("db.shop.example", "orders"), ((string)frames[2]["props"]["SQL_DATASOURCE"], (string)frames[2]["props"]["SQL_DATABASE"]));
        }

        [Fact]
        public void MySqlConnectionAndCommandRecordTheDatabaseAndQuery()
        {
            var connection = new MySqlConnection("Server=db.shop.example;Database=orders");
            var command = new MySqlCommand("SELECT * FROM orders");

            // The Open frame takes the database from Database=orders, and the command frame takes
            // the command text as SQL. Both have the category MySQL.
            var frames = TraceFolder.TraceWrapperCalls(
                (typeof(MySqlConnection).FullName, "Open", () => MySQLWrapper.Connection_Begin(typeof(MySqlConnection).FullName, "Open", connection)),
                (typeof(MySqlCommand).FullName, "ExecuteDbDataReader", () => MySQLWrapper.Execute_Begin(typeof(MySqlCommand).FullName, "ExecuteDbDataReader", command)));

            Assert.Equal(("MySQL", "orders"), ((string)frames[0]["CATEGORY"], (string)frames[0]["SQL_DATABASE"]));
            Assert.Equal(("MySQL", "SELECT * FROM orders"), ((string)frames[1]["CATEGORY"], (string)frames[1]["SQL"]));
        }

        [Fact]
        public void PostgreSqlCommandRecordsItsQuery()
        {
            string npgsqlCommand = typeof(NpgsqlCommand).FullName;
            // The command has query text but no connection, which is enough for the CATEGORY and
            // SQL checked here.
            var frame = TraceFolder.TraceWrapperCalls((npgsqlCommand, "ExecuteDbDataReader", () => PostgreSQLWrapper.Execute_Begin(npgsqlCommand, "ExecuteDbDataReader", new NpgsqlCommand("SELECT * FROM stock"))))[0];

            Assert.Equal(("PostgreSQL", "SELECT * FROM stock"), ((string)frame["CATEGORY"], (string)frame["SQL"]));
        }

        [Fact]
        public void OracleCommandRecordsItsQuery()
        {
            string oracleCommand = typeof(OracleCommand).FullName;
            var frame = TraceFolder.TraceWrapperCalls((oracleCommand, "ExecuteReader", () => OracleDBWrapper.Execute_Begin(oracleCommand, "ExecuteReader", new OracleCommand("SELECT * FROM stock"))))[0];

            Assert.Equal(("OracleDB", "SELECT * FROM stock"), ((string)frame["CATEGORY"], (string)frame["SQL"]));
        }

        [Fact]
        public void MongoCollectionCallsRecordTheCollectionAndTheServerTheCommandRanOn()
        {
            // `1 marks the generic collection class, and the same string goes to the wrapper and
            // to the tuple.
            const string collectionClass = "MongoDB.Driver.MongoCollectionImpl`1";
            var orders = new MongoClient("mongodb://db.shop.example:27018").GetDatabase("shop").GetCollection<BsonDocument>("orders");
            // The channel source names a different server (db2 on port 27019) from the client's
            // (db on port 27018), so the test can tell which one HOST_NAME came from.
            var channelSource = new ChannelSourceShape { Server = new ServerShape { EndPoint = new DnsEndPoint("db2.shop.example", 27019) } };

            var frames = TraceFolder.TraceWrapperCalls(
                (collectionClass, "FindAsync", () => MongoDBWrapper.CollectionMethod(collectionClass, "FindAsync", orders)),
                (collectionClass, "CountDocumentsAsync", () =>
                {
                    MongoDBWrapper.CollectionMethod(collectionClass, "CountDocumentsAsync", orders);
                    // ExecuteCommand runs inside the CountDocumentsAsync span and passes up the
                    // server the command actually ran on. The frame's HOST_NAME changes from
                    // db.shop.example:27018 to db2.shop.example:27019.
                    MongoDBWrapper.ExecuteCommand("MongoDB.Driver.Core.Operations.CountOperation", "ExecuteAsync", null, channelSource);
                    GenericWrapper.InstrumentMethodEnd("MongoDB.Driver.Core.Operations.CountOperation", "ExecuteAsync");
                }));

            // FindAsync runs no command inside, so it keeps the client's configured server. INFO
            // is the database name and collection name joined by a dot, and HOST_NAME keeps the
            // port, unlike Redis.
            Assert.Equal(("shop.orders", "db.shop.example:27018"), ((string)frames[0]["INFO"], (string)frames[0]["HOST_NAME"]));
            Assert.Equal(("shop.orders", "db2.shop.example:27019"), ((string)frames[1]["INFO"], (string)frames[1]["HOST_NAME"]));
        }

        [Fact]
        public void MethodTableSetsCategoriesAndIgnoresListedCallsWhateverTheirCase()
        {
            string requestId = TraceFolder.BeginRequest();
            // The class and method are given in odd case, yet the method table still matches them.
            // It sets the four category props on the span and marks it ignored.
            GenericWrapper.InstrumentMethodBegin("npgsql.NPGSQLCOMMAND", "executereader");
            // The span is taken as the last one in the context right after Begin, so its props can
            // still be read even though it is left out of the written trace.
            var span = CallContextManager.GetContext().GetSpans().Last();
            GenericWrapper.InstrumentMethodEnd("npgsql.NPGSQLCOMMAND", "executereader");
            // The same method name on a class that is not in the table gets no categories and is
            // not ignored. It is the only frame written, and its props are null.
            GenericWrapper.InstrumentMethodBegin("Shop.Data.OrderRepository", "ExecuteReader");
            GenericWrapper.InstrumentMethodEnd("Shop.Data.OrderRepository", "ExecuteReader");
            TraceFolder.EndRequest();

            Assert.True(span.IsIgnored);
            Assert.Equal(
                new[] { "Database", "SQL", "PostgreSql", "PostgreSql Query" },
                new[] { "CATEGORY", "SUBCATEGORY", "COMPONENT_CATEGORY", "COMPONENT_DETAIL" }.Select(k => span.props[k]));
            var frame = Assert.Single(TraceFolder.FindTrace(requestId)["stacks"]);
            Assert.Equal("Shop.Data.OrderRepository.ExecuteReader", (string)frame["call"]);
            Assert.Null(frame["props"]);
        }

        /// <summary>The members the wrapper reads of MongoDB's channel source, which is internal to the driver.</summary>
        public class ChannelSourceShape
        {
            public ServerShape Server { get; set; }
        }

        public class ServerShape
        {
            public EndPoint EndPoint { get; set; }
        }
    }
}

/*
 * Holds the shared, typed descriptors for the props of spans and traces. Each one binds a fixed
 * dictionary key to a StringProp, IntProp, LongProp or BoolProp. Code goes through these static
 * instances, as in Props.Ignored.Set(span, true), so each key's text and parsing live in one
 * place. The key strings are exactly what is stored in props, so renaming one changes the written
 * data and stops older values under the old key from being found.
 */
using Belnonia.Agent.Tracing.Properties;

namespace Belnonia.Agent.Tracing
{
    public class Props
    {
        public static StringProp Category = new StringProp("CATEGORY");
        public static StringProp SubCategory = new StringProp("SUBCATEGORY");
        public static StringProp Info = new StringProp("INFO");
        public static StringProp ComponentCategory = new StringProp("COMPONENT_CATEGORY");
        public static StringProp ComponentDetail = new StringProp("COMPONENT_DETAIL");
        public static StringProp ComponentMethod = new StringProp("COMPONENT_METHOD");
        /// <summary>
        /// Numeric and flag entries are also stored as text. SqlNumberOfRows set to 25 stores "25"
        /// under NUM_ROWS, and TryGet parses it back.
        /// </summary>
        public static IntProp SqlNumberOfRows = new IntProp("NUM_ROWS");
        public static StringProp SqlProvider = new StringProp("PROVIDER");
        public static StringProp SqlCommand = new StringProp("SQL");
        public static StringProp SqlDataSource = new StringProp("SQL_DATASOURCE");
        public static StringProp SqlDatabase = new StringProp("SQL_DATABASE");
        public static BoolProp SqlCommandIsTruncated = new BoolProp("SQL_TRUNCATED");
        public static StringProp MongoDbCollection = new StringProp("MONGODB_COLLECTION");
        public static StringProp MongoDbQuery = new StringProp("MONGODB_QUERY");
        public static BoolProp ExcludeFromSummary = new BoolProp("EXCLUDE_FROM_SUMMARY");
        public static BoolProp Ignored = new BoolProp("IGNORED");
        public static StringProp TrackedFunction = new StringProp("TRACKED_FUNC");

        public static StringProp ApplicationPath = new StringProp("APPLICATION_PATH");
        public static StringProp ApplicationFileSystemPath = new StringProp("APPLICATION_FILESYSTEM_PATH");
        public static StringProp ApplicationName = new StringProp("APPLICATION_NAME");
        public static StringProp ApplicationEnvironment = new StringProp("APPLICATION_ENV");

        public static StringProp ReportingUrl = new StringProp("REPORTING_URL");
        public static StringProp Method = new StringProp("METHOD");
        /// <summary>
        /// Not every key is upper case. X-BelnoniaID, ParentTaskId and TaskId are written with
        /// exactly the spelling shown here.
        /// </summary>
        public static StringProp X_Belnonia_ID = new StringProp("X-BelnoniaID");
        public static StringProp Status = new StringProp("STATUS");
        public static StringProp Url = new StringProp("URL");
        public static StringProp Uri = new StringProp("URI");

        /// <summary>
        /// Holds enum names as text; the tracer stores "ASYNC" through
        /// Enums.TraceType.ASYNC.ToString().
        /// </summary>
        public static StringProp TraceType = new StringProp("TRACETYPE");
        public static StringProp TraceId = new StringProp("TRACE_ID");
        public static StringProp ThreadId = new StringProp("THREADID");
        /// <summary>
        /// ParentTaskId is kept as raw text, whereas TaskId goes through int parsing, so an
        /// unparsable TaskId reads as 0 with TryGet returning false.
        /// </summary>
        public static StringProp ParentTaskId = new StringProp("ParentTaskId");
        public static IntProp TaskId = new IntProp("TaskId");
        public static StringProp TraceSource = new StringProp("TRACE_SOURCE");
        public static StringProp TraceTarget = new StringProp("TRACE_TARGET");
        public static BoolProp Truncated = new BoolProp("TRUNCATED");
        public static StringProp HostName = new StringProp("HOST_NAME");
        public static StringProp OsType = new StringProp("OS_TYPE");
        public static IntProp ProcessId = new IntProp("PROCESS_ID");
        public static StringProp TraceVersion = new StringProp("TRACE_VERSION");

        /// <summary>
        /// Debug entries. Not every debug key is listed here: the tracer writes DEBUG_STACKTRACE
        /// straight into props.
        /// </summary>
        public static IntProp DebugOpenSpansCount = new IntProp("DEBUG_OPEN_SPANS");
        public static StringProp DebugSpanSource = new StringProp("DEBUG_SPAN_SOURCE");
        public static LongProp DebugSpanTicks = new LongProp("DEBUG_SPAN_TICKS");
    }
}

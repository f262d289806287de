/*
 * Static hooks for WebRequest-style calls that only write debug log lines and create no spans.
 * Each method formats the current Environment.TickCount, a fixed stage label and
 * className.methodName into one message, ignoring its arg parameter. The tick count lets the log
 * show the relative order and spacing of the stages.
 */
using System;
using Belnonia.Agent.Configuration;
using Belnonia.Agent.Logging;
using Belnonia.Agent.Tracing;

namespace Belnonia.Agent.Wrappers.Microsoft.WebClient
{
	public class WebRequestWrapper
	{
		public static void GetRequestStream_Begin(
			string className,
			string methodName,
			object arg
			)
		{
			// Environment.TickCount is milliseconds since system start and wraps after about 24.9
			// days, so it suits comparing nearby entries, not absolute times; class WebRequest and
			// method GetRequestStream at tick 1200 log "(1200) GetRequestStream_Begin -
			// WebRequest.GetRequestStream".
			AgentLog.Debug(String.Format("({0}) GetRequestStream_Begin - {1}.{2}", Environment.TickCount, className, methodName));
		}

		public static void BeginGetRequestStream_Begin(
			string className,
			string methodName,
			object arg
			)
		{
			AgentLog.Debug(String.Format("({0}) BeginGetRequestStream_Begin - {1}.{2}", Environment.TickCount, className, methodName));
		}

		public static void GetResponse_Begin(
			string className,
			string methodName,
			object arg
			)
		{
			AgentLog.Debug(String.Format("({0}) GetResponse_Begin - {1}.{2}", Environment.TickCount, className, methodName));
		}

		public static void BeginGetResponse_Begin(
			string className,
			string methodName,
			object arg
			)
		{
			AgentLog.Debug(String.Format("({0}) BeginGetResponse_Begin - {1}.{2}", Environment.TickCount, className, methodName));
		}

		public static void ProcessResponse_Begin(
			string className,
			string methodName,
			object arg
			)
		{
			AgentLog.Debug(String.Format("({0}) ProcessResponse_Begin - {1}.{2}", Environment.TickCount, className, methodName));
		}

		public static void ReadStartNextRequest_Begin(
			string className,
			string methodName,
			object arg
			)
		{
			AgentLog.Debug(String.Format("({0}) ReadStartNextRequest_Begin - {1}.{2}", Environment.TickCount, className, methodName));
		}

		public static void ParseResponseData_Begin(
			string className,
			string methodName,
			object arg
			)
		{
			AgentLog.Debug(String.Format("({0}) ParseResponseData_Begin - {1}.{2}", Environment.TickCount, className, methodName));
		}


	}
}

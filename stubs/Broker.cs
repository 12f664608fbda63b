// Stand-in for the host's RPC broker (FENLEVEL.VC.Common.VCInit) and its RPC server, and for the
// host library's FileMan date functions (MSC.VC.Common.DateFunctions). The server answers the
// RPCs that the host (the start program, or a test) puts in Rpcs by name; an RPC it does not
// hold fails as the broker does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using CIA_CSS;

namespace FENLEVEL.VC.Common
{
    public static class VCInit
    {
        /// <summary>The RPC server: each RPC by name, answering its arguments with result lines.</summary>
        public static readonly Dictionary<string, Func<object[], string[]>> Rpcs = new Dictionary<string, Func<object[], string[]>>();
        private static int lastHandle = 0;

        private static string[] Run(string RPCName, object[] args)
        {
            Func<object[], string[]> rpc;
            lock (Rpcs) {
                if (!Rpcs.TryGetValue(RPCName, out rpc))
                    throw new ApplicationException("Remote procedure '" + RPCName + "' doesn't exist on the server.");
            }
            return rpc(args);
        }

        public static void CallRPCList(string RPCName, ArrayList retList, params object[] args)
        {
            retList.AddRange(Run(RPCName, args));
        }

        public static string CallRPCStr(string RPCName, params object[] args)
        {
            string[] lines = Run(RPCName, args);
            return lines.Length > 0 ? lines[0] : string.Empty;
        }

        public static int CallRPCInt(string RPCName, params object[] args)
        {
            return int.Parse(CallRPCStr(RPCName, args), CultureInfo.InvariantCulture);
        }

        public static bool CallRPCBool(string RPCName, params object[] args)
        {
            return CallRPCStr(RPCName, args) == "1";
        }

        /// <summary>
        /// Runs the RPC on another thread and answers through the callback; returns the call's handle.
        /// </summary>
        public static int CallRPCAsync(string RPCName, ICSS_SessionEvents callback, params object[] args)
        {
            int handle = Interlocked.Increment(ref lastHandle);
            new Thread(() => {
                string[] lines;
                try {
                    lines = Run(RPCName, args);
                } catch (Exception e) {
                    callback.RPCCallbackError(handle, 1, e.Message);
                    return;
                }
                callback.RPCCallback(handle, string.Join("\r\n", lines));
            }) { IsBackground = true }.Start();
            return handle;
        }

        public static void CallRPC(string RPCName, params object[] args)
        {
            Run(RPCName, args);
        }
    }
}

namespace MSC.VC.Common
{
    public static class DateFunctions
    {
        /// <summary>FileMan date/time: YYYMMDD[.HHMMSS], where YYY is the year less 1700.</summary>
        public static bool IsFMDateTime(string value)
        {
            try {
                FMDateStrToDate(value);
                return true;
            } catch (FormatException) {
                return false;
            } catch (ArgumentOutOfRangeException) {
                return false;
            }
        }

        public static DateTime FMDateStrToDate(string value)
        {
            Match m = Regex.Match(value ?? string.Empty, @"^(\d{3})(\d{2})(\d{2})(?:\.(\d{1,6}))?$");
            if (!m.Success)
                throw new FormatException("'" + value + "' is not a FileMan date.");
            string time = m.Groups[4].Value.PadRight(6, '0');
            return new DateTime(1700 + int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value),
                int.Parse(time.Substring(0, 2)), int.Parse(time.Substring(2, 2)), int.Parse(time.Substring(4, 2)));
        }
    }
}

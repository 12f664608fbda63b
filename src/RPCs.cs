/*
 * Static pass-throughs to VCInit's RPC calls, one for each result kind: list, int, string, bool,
 * asynchronous and none. Each forwards the RPC name and arguments unchanged and returns VCInit's
 * result.
 */
using System;
using System.Collections;
using FENLEVEL.VC.Common;
using CIA_CSS;

namespace BEHCCDC32
{
	public class RPCs
	{
		public static void CallRPCList(string RPCName, out ArrayList retList, params Object[] args)
		{
            // VCInit fills a new ArrayList, which goes back through retList, so each call gives
            // the caller its own list instance.
            ArrayList sList = new ArrayList();
            VCInit.CallRPCList(RPCName, sList, args);
            retList = sList;
        }

        public static int CallRPCInt(string RPCName, params Object[] args)
        {
			int retVal = VCInit.CallRPCInt(RPCName, args);
			return retVal;
		}

        public static string CallRPCStr(string RPCName, params Object[] args)
		{
			string retVal = VCInit.CallRPCStr(RPCName, args);
			return retVal;
		}
        public static bool CallRPCBool(string RPCName, params Object[] args)
		{
			bool retVal = VCInit.CallRPCBool(RPCName, args);
			return retVal;
		}

        public static int CallRPCAsync(string RPCName, ICSS_SessionEvents callback, params Object[] args)
		{
			int retVal = VCInit.CallRPCAsync(RPCName, callback, args);
			return retVal;
		}

        public static void CallRPC(string RPCName, params Object[] args)
		{
            VCInit.CallRPC(RPCName, args);
		}
	}
}

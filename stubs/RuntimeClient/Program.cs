// Stand-in for the runtime client (the HMI runtime that hosts UAWrapper): it loads the simulation server, creates one
// RuntimeServer and calls it through INSInfo2 and IVar2, one command a line from standard input, printing each call's
// HRESULT and out-values, and each OnDataChanged callback as it arrives.
using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Opc.Ua.Server;
using Siemens.MELBOURNE_Lib;

namespace RuntimeClient
{
    internal class Program : IReadVarAsyncCallback2
    {
        private static object s_runtimeServer;
        private static int s_lastClientHandle;
        private static object s_outputLock = new object();

        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: RuntimeClient <simulation.xml> [--trace]");
                return 2;
            }
            if (args.Contains("--trace"))
            {
                Trace.Listeners.Add(new TextWriterTraceListener(Console.Error));
                Trace.AutoFlush = true;
            }
            SimulationServer server = SimulationServer.Load(args[0]);
            CreateRuntimeServer();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0 && !words[0].StartsWith("#"))
                {
                    Print("> " + line);
                    try
                    {
                        Execute(server, words[0], words.Skip(1).ToArray());
                    }
                    catch (Exception exception)
                    {
                        Print("error: " + exception.Message);
                    }
                }
            }
            return 0;
        }

        // In a method of its own, so that Main holds no hidden reference to it (a Debug build keeps those to the method's end).
        private static void CreateRuntimeServer()
        {
            s_runtimeServer = new UAWrapper.RuntimeServer.RuntimeServer();
        }

        private static void Execute(SimulationServer server, string command, string[] args)
        {
            INSInfo2 info = (INSInfo2)s_runtimeServer;
            IVar2 var = (IVar2)s_runtimeServer;
            object a, b, c, d, e;
            string s;
            switch (command)
            {
                case "connect":
                    Print(info.ChangePosition(File.ReadAllText(args[0]), null, tagNS2_MoveDirection.NS2_DOWN));
                    break;
                case "down":
                    Print(info.ChangePosition(args[0], null, tagNS2_MoveDirection.NS2_DOWN));
                    break;
                case "up":
                    Print(info.ChangePosition(null, null, tagNS2_MoveDirection.NS2_UP));
                    break;
                case "to":
                    Print(info.ChangePosition(args[0], null, tagNS2_MoveDirection.NS2_TO_ELEMENT));
                    break;
                case "position":
                    Print(info.GetPosition(args.Length > 0 ? args[0] : null, null, out s), "path", s);
                    break;
                case "browse":
                    Browse(info, args);
                    break;
                case "attributes":
                    Print(info.QueryAttributeIDs(args.Length > 0 ? args[0] : "", null, (int)NS2_FullNameConstants.NS2_AUTOMATION_NAME, out a, out b, out c),
                        "ids", a, "types", b, "descriptions", c);
                    break;
                case "describe":
                    Print(info.GetDescription(args[0], null, (int)NS2_FullNameConstants.NS2_AUTOMATION_NAME, Numbers(args[1].Split(',')), out a, out b),
                        "attributes", a, "errors", b);
                    break;
                case "runtimename":
                    Print(info.GetRuntimeName(args, null, (int)NS2_FullNameConstants.NS2_SYMBOLIC_NAME, out a, out b), "names", a, "errors", b);
                    break;
                case "lookupvar":
                    Print(info.LookupVar(args, null, (int)NS2_FullNameConstants.NS2_SYMBOLIC_NAME, out a, out b, out c), "addresses", b, "errors", c);
                    break;
                case "elementname":
                    Print(info.GetElementName(args, out a, out b, out c), "names", a, "errors", c);
                    break;
                case "lookup":
                    a = null;
                    b = args;
                    Print(var.LookupVariables(ref a, ref b, out c, out d, out e), "handles", a, "types", c, "rights", d, "errors", e);
                    break;
                case "read":
                case "readhandles":
                    object names = command == "read" ? args : null;
                    object handles = command == "read" ? (object)Missing.Value : Numbers(args);
                    Print(var.ReadVar(names, handles, 0, out a, out b, out c, out d, out e), "values", a, "qualities", c, "timestamps", e, "errors", b);
                    break;
                case "remove":
                    Print(var.Remove(Numbers(args), out a), "errors", a);
                    break;
                case "write":
                    Print(var.WriteVar(new[] { args[0] }, Missing.Value, new[] { ToCanonicalType(var, args[0], args[1]) }, out a), "errors", a);
                    break;
                case "rates":
                    Print(var.CalculateRequestRates(Numbers(args), out a), "rates", a);
                    break;
                case "subscribe":
                    Subscribe(var, args);
                    break;
                case "unsubscribe":
                    Print(var.RemoveCyclicVariables(int.Parse(args[0]), null, null, Numbers(args.Skip(1)), out a), "errors", a);
                    break;
                case "cancel":
                    Print(var.Cancel(int.Parse(args[0])));
                    break;
                case "server":
                    server.Online = args[0] == "online";
                    Print("server " + (server.Online ? "online" : "offline"));
                    break;
                case "wait":
                    Thread.Sleep(int.Parse(args[0]));
                    break;
                case "close":
                    // The locals too: a Debug build keeps them reachable to the method's end.
                    s_runtimeServer = null;
                    info = null;
                    var = null;
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    Print("closed, sessions open at the server: " + server.Sessions.Count);
                    break;
                default:
                    Print("unknown command: " + command);
                    break;
            }
        }

        private static void Browse(INSInfo2 info, string[] args)
        {
            NS2_BrowseModeConstants mode = NS2_BrowseModeConstants.NS2_NOT_SET;
            foreach (string option in args.Skip(1))
            {
                switch (option)
                {
                    case "node": mode |= NS2_BrowseModeConstants.NS2_BROWSEMODE_NODE; break;
                    case "leaf": mode |= NS2_BrowseModeConstants.NS2_BROWSEMODE_LEAF; break;
                    case "sort": mode |= NS2_BrowseModeConstants.NS2_BROWSEMODE_SORTCRITERIA; break;
                    case "desc": mode |= NS2_BrowseModeConstants.NS2_BROWSEMODE_SORTORDERDESC; break;
                    case "relative": mode |= NS2_BrowseModeConstants.NS2_BROWSEMODE_NAMERELATIVE; break;
                }
            }
            INSEntries2 entries = info.GetNSEntries(args.Length > 0 ? args[0] : "*", mode, null, 0);
            if (entries == null)
            {
                Print(unchecked((int)0x80004005));
                return;
            }
            string attributes = args.FirstOrDefault(option => option.StartsWith("attrs="));
            if (attributes != null)
            {
                entries.AttributeIDs = Numbers(attributes.Substring(6).Split(','));
            }
            Print(0, "count", entries.Count);
            foreach (object[] entry in entries)
            {
                Print("  " + Format(entry[0]) + " leaves=" + Format(entry[1])
                    + ((NS2_BrowseModeConstants)entry[2] == NS2_BrowseModeConstants.NS2_BROWSEMODE_NODE ? " node" : " leaf")
                    + (entry[5] != null ? " attributes=" + Format(entry[5]) : ""));
            }
        }

        private static void Subscribe(IVar2 var, string[] args)
        {
            int reqId = int.Parse(args[0]);
            string[] names = args.Skip(3).ToArray();
            int[] clientHandles = names.Select(name => ++s_lastClientHandle).ToArray();
            object revised, errors;
            int hr = var.ReadVarCyclic(names, Missing.Value, clientHandles, new Program(), null,
                Enumerable.Repeat(float.Parse(args[2], CultureInfo.InvariantCulture), names.Length).ToArray(),
                Enumerable.Repeat(int.Parse(args[1]), names.Length).ToArray(), out revised, ref reqId, out errors, null);
            Print(hr, "reqId", reqId, "clientHandles", clientHandles, "rates", revised, "errors", errors);
        }

        // As a runtime client does: the text converted to the item's canonical type, from LookupVariables' VARIANT type;
        // a text that does not convert is passed on as it is.
        private static object ToCanonicalType(IVar2 var, string name, string text)
        {
            object handles = null, names = new[] { name }, types, rights, errors;
            var.LookupVariables(ref handles, ref names, out types, out rights, out errors);
            try
            {
                return ConvertText((VarEnum)((short[])types)[0], text);
            }
            catch (Exception exception) when (exception is FormatException || exception is OverflowException)
            {
                return text;
            }
        }

        private static object ConvertText(VarEnum type, string text)
        {
            switch (type)
            {
                case VarEnum.VT_BOOL: return bool.Parse(text);
                case VarEnum.VT_I1: return sbyte.Parse(text, CultureInfo.InvariantCulture);
                case VarEnum.VT_UI1: return byte.Parse(text, CultureInfo.InvariantCulture);
                case VarEnum.VT_I2: return short.Parse(text, CultureInfo.InvariantCulture);
                case VarEnum.VT_UI2: return ushort.Parse(text, CultureInfo.InvariantCulture);
                case VarEnum.VT_I4: return int.Parse(text, CultureInfo.InvariantCulture);
                case VarEnum.VT_UI4: return uint.Parse(text, CultureInfo.InvariantCulture);
                case VarEnum.VT_I8: return long.Parse(text, CultureInfo.InvariantCulture);
                case VarEnum.VT_UI8: return ulong.Parse(text, CultureInfo.InvariantCulture);
                case VarEnum.VT_R4: return float.Parse(text, CultureInfo.InvariantCulture);
                case VarEnum.VT_R8: return double.Parse(text, CultureInfo.InvariantCulture);
                case VarEnum.VT_DATE: return DateTime.Parse(text, CultureInfo.InvariantCulture);
                default: return text;
            }
        }

        public void OnDataChanged(object Values, object TimeStamps, object ClientHandles, object Qualities, object ServerInfos, object Errors)
        {
            Print("OnDataChanged clientHandles=" + Format(ClientHandles) + " values=" + Format(Values) + " qualities=" + Format(Qualities)
                + " timestamps=" + Format(TimeStamps) + " errors=" + Format(Errors, true));
        }

        private static int[] Numbers(System.Collections.Generic.IEnumerable<string> texts)
        {
            return texts.Select(text => int.Parse(text, CultureInfo.InvariantCulture)).ToArray();
        }

        private static void Print(int hr, params object[] outValues)
        {
            string line = String.Format("0x{0:X8}", hr);
            for (int index = 0; index + 1 < outValues.Length; index += 2)
            {
                line += " " + outValues[index] + "=" + Format(outValues[index + 1], (string)outValues[index] == "errors");
            }
            Print(line);
        }

        private static void Print(string line)
        {
            lock (s_outputLock)
            {
                Console.WriteLine(line);
            }
        }

        private static string Format(object value, bool hex = false)
        {
            if (value is string || !(value is IEnumerable))
            {
                return value == null ? "null"
                    : value is DateTime ? ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture)
                    : hex ? String.Format("0x{0:X8}", value)
                    : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            return "[" + String.Join(", ", ((IEnumerable)value).Cast<object>().Select(element => Format(element, hex))) + "]";
        }
    }
}

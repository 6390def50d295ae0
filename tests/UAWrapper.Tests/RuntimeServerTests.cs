using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Opc.Ua.Server;
using Siemens.MELBOURNE_Lib;
using Xunit;

namespace UAWrapper.Tests
{
    /// <summary>The jobs, through RuntimeServer as the runtime client uses it, against the simulation server.</summary>
    public class RuntimeServerTests
    {
        private const string Temperature = "ns=2;s=Line1.Temperature";
        private const string Running = "ns=2;s=Line1.Running";
        private const int S_OK = 0;
        private const int E_FAIL = unchecked((int)0x80004005);

        private readonly SimulationServer m_server = SimulationServer.Load("Simulation.xml");

        internal class Callback : IReadVarAsyncCallback2
        {
            internal readonly BlockingCollection<Tuple<object[], int[], short[]>> Changes = new BlockingCollection<Tuple<object[], int[], short[]>>();

            public void OnDataChanged(object Values, object TimeStamps, object ClientHandles, object Qualities, object ServerInfos, object Errors)
            {
                Changes.Add(Tuple.Create((object[])Values, (int[])ClientHandles, (short[])Qualities));
            }

            /// <summary>The next change of the client handle that satisfies the condition, within the time.</summary>
            internal Tuple<object, short> Next(int clientHandle, Func<object, short, bool> condition, int milliseconds = 8000)
            {
                DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
                Tuple<object[], int[], short[]> change;
                while (Changes.TryTake(out change, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
                {
                    int index = Array.IndexOf(change.Item2, clientHandle);
                    if (index >= 0 && condition(change.Item1[index], change.Item3[index]))
                    {
                        return Tuple.Create(change.Item1[index], change.Item3[index]);
                    }
                }
                return null;
            }
        }

        internal static string Configuration(string endpoint = "<MessageSecurityMode>None</MessageSecurityMode>", string identity = "",
            string url = "opc.tcp://localhost:4840/Simulation")
        {
            return String.Format("<ConnectionConfiguration><Endpoint><Url>{0}</Url>{1}</Endpoint>{2}</ConnectionConfiguration>", url, endpoint, identity);
        }

        internal static RuntimeServer.RuntimeServer Connect(string configuration = null)
        {
            RuntimeServer.RuntimeServer server = new RuntimeServer.RuntimeServer();
            Assert.Equal(S_OK, ((INSInfo2)server).ChangePosition(configuration ?? File.ReadAllText("Connection.xml"), null, tagNS2_MoveDirection.NS2_DOWN));
            return server;
        }

        internal static object[] Read(IVar2 var, params string[] names)
        {
            object values, errors, qualities, infos, timestamps;
            var.ReadVar(names, Missing.Value, 0, out values, out errors, out qualities, out infos, out timestamps);
            return new[] { values, errors, qualities, timestamps };
        }

        internal static int[] Write(IVar2 var, string name, object value)
        {
            object errors;
            var.WriteVar(new[] { name }, Missing.Value, new[] { value }, out errors);
            return (int[])errors;
        }

        internal static string[] Browse(INSInfo2 info, NS2_BrowseModeConstants mode)
        {
            System.Collections.Generic.List<string> entries = new System.Collections.Generic.List<string>();
            foreach (object[] entry in info.GetNSEntries("*", mode, null, 0))
            {
                entries.Add((string)entry[0] + ":" + entry[2]);
            }
            return entries.ToArray();
        }

        internal static int Subscribe(IVar2 var, Callback callback, int reqId, int rate, string[] names, int[] clientHandles)
        {
            object revised, errors;
            Assert.Equal(S_OK, var.ReadVarCyclic(names, Missing.Value, clientHandles, callback, null, new float[names.Length],
                Enumerable.Repeat(rate, names.Length).ToArray(), out revised, ref reqId, out errors, null));
            return reqId;
        }

        [Fact]
        public void ConnectAcceptsTheSampleAndFailsForAnUnknownServerOrAnInvalidConfiguration()
        {
            Connect();

            INSInfo2 info = new RuntimeServer.RuntimeServer();
            Assert.Equal(E_FAIL, info.ChangePosition(Configuration(url: "opc.tcp://localhost:4841/Nothing"), null, tagNS2_MoveDirection.NS2_DOWN));
            Assert.Equal(E_FAIL, info.ChangePosition(Configuration("<MessageSecurityMode>Encrypt</MessageSecurityMode>"), null, tagNS2_MoveDirection.NS2_DOWN));
        }

        [Fact]
        public void BrowseListsTheRootFoldersAndTheVariablesOfLine1()
        {
            INSInfo2 info = Connect();

            Assert.Equal(new[] { "i=2253:1", "ns=2;s=Line1:1" }, Browse(info, NS2_BrowseModeConstants.NS2_NOT_SET));
            Assert.Equal(S_OK, info.ChangePosition("Line1", null, tagNS2_MoveDirection.NS2_DOWN));
            Assert.Equal(new[] { "ns=2;s=Line1.Temperature:2", "ns=2;s=Line1.Running:2", "ns=2;s=Line1.Count:2", "ns=2;s=Line1.Product:2" },
                Browse(info, NS2_BrowseModeConstants.NS2_BROWSEMODE_LEAF));
        }

        [Fact]
        public void ReadGivesValueQualityAndTimestamp()
        {
            object[] result = Read(Connect(), Temperature);

            Assert.Equal(new object[] { 21.5 }, (object[])result[0]);
            Assert.Equal(new short[] { 192 }, (short[])result[2]);
            Assert.True(((DateTime[])result[3])[0] > DateTime.UtcNow.AddMinutes(-5));
        }

        [Fact]
        public void WriteChangesTheValueAndFailsForTheWrongTypeOrAReadOnlyVariable()
        {
            IVar2 var = Connect();

            Assert.Equal(new[] { S_OK }, Write(var, Temperature, 42.5));
            Assert.Equal(new object[] { 42.5 }, (object[])Read(var, Temperature)[0]);
            Assert.Equal(new[] { unchecked((int)0xC0048001) }, Write(var, Temperature, "warm"));
            Assert.True(Write(var, Running, false)[0] < 0);
        }

        [Fact]
        public void SubscribeDeliversCurrentAndChangedValues()
        {
            IVar2 var = Connect();
            Callback callback = new Callback();

            Subscribe(var, callback, 0, 500, new[] { Temperature }, new[] { 1 });
            Assert.NotNull(callback.Next(1, (value, quality) => 21.5.Equals(value) && quality == 192));
            Write(var, Temperature, 30.0);
            Assert.NotNull(callback.Next(1, (value, quality) => 30.0.Equals(value)));
        }

        [Fact]
        public void SubscribedItemsReportTheConnectionLossAndRecover()
        {
            IVar2 var = Connect();
            Callback callback = new Callback();
            Subscribe(var, callback, 0, 500, new[] { Temperature }, new[] { 7 });
            Assert.NotNull(callback.Next(7, (value, quality) => quality == 192));

            m_server.Online = false;
            Assert.NotNull(callback.Next(7, (value, quality) => quality == 28));

            m_server.Online = true;
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            while (Write(var, Temperature, 55.5).FirstOrDefault(-1) != S_OK && DateTime.UtcNow < end)
            {
                Thread.Sleep(200);
            }
            Assert.NotNull(callback.Next(7, (value, quality) => 55.5.Equals(value) && quality == 192));
        }
    }
}

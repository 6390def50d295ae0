/*
 * Drives RuntimeServer through the INSInfo2 and IVar2 interfaces, the way the runtime client does,
 * against a simulation server. Each test first connects by calling ChangePosition with a
 * connection configuration XML as the element name. It then browses, navigates, reads, writes,
 * looks up and subscribes, checking the int result codes and the arrays the calls return in object
 * out parameters. Tests set m_server.Online to false to cause communication failures, and they
 * read m_server.Sessions to follow the connection the runtime servers share. Subscription data
 * arrives through Callback, which queues each batch so the test thread can wait for the change it
 * expects.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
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
        private const string Count = "ns=2;s=Line1.Count";
        /// <summary>
        /// S_OK and E_FAIL are the standard COM HRESULTs for success and unspecified failure.
        /// </summary>
        private const int S_OK = 0;
        private const int E_FAIL = unchecked((int)0x80004005);

        /// <summary>
        /// xUnit creates a new instance of the test class for each test, so every test loads
        /// Simulation.xml again into its own simulation server.
        /// </summary>
        private readonly SimulationServer m_server = SimulationServer.Load("Simulation.xml");

        /// <summary>
        /// Collects the data changes of cyclic reads. OnDataChanged can run on another thread, so
        /// the changes go into a BlockingCollection.
        /// </summary>
        internal class Callback : IReadVarAsyncCallback2
        {
            internal readonly BlockingCollection<Tuple<object[], int[], short[], DateTime[]>> Changes = new BlockingCollection<Tuple<object[], int[], short[], DateTime[]>>();

            public void OnDataChanged(object Values, object TimeStamps, object ClientHandles, object Qualities, object ServerInfos, object Errors)
            {
                // Reorders the arguments into values, client handles, qualities and timestamps,
                // and drops ServerInfos and Errors. Each argument must be an array of the type
                // cast here.
                Changes.Add(Tuple.Create((object[])Values, (int[])ClientHandles, (short[])Qualities, (DateTime[])TimeStamps));
            }

            /// <summary>The next change of the client handle that satisfies the condition, within the time.</summary>
            internal Tuple<object, short, DateTime> Next(int clientHandle, Func<object, short, bool> condition, int milliseconds = 8000)
            {
                // The deadline is fixed once, so time spent on batches that don't match counts
                // against the wait.
                DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
                Tuple<object[], int[], short[], DateTime[]> change;
                // The remaining time is clamped at 0, so once the deadline has passed TryTake
                // makes one last check without blocking. Batches that don't match are taken off
                // the queue and lost, so a later call to Next never sees them.
                while (Changes.TryTake(out change, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
                {
                    // One batch can carry several client handles, so the item is found by position
                    // in the handle array.
                    int index = Array.IndexOf(change.Item2, clientHandle);
                    if (index >= 0 && condition(change.Item1[index], change.Item3[index]))
                    {
                        return Tuple.Create(change.Item1[index], change.Item3[index], change.Item4[index]);
                    }
                }
                // Null means no matching change arrived in time. Tests use it both for failures
                // and to check that nothing arrived.
                return null;
            }
        }

        /// <summary>
        /// The defaults give an unsecured endpoint on the local simulation URL with no identity
        /// element. Passing "" as the endpoint leaves out MessageSecurityMode altogether.
        /// </summary>
        internal static string Configuration(string endpoint = "<MessageSecurityMode>None</MessageSecurityMode>", string identity = "",
            string url = "opc.tcp://localhost:4840/Simulation")
        {
            return String.Format("<ConnectionConfiguration><Endpoint><Url>{0}</Url>{1}</Endpoint>{2}</ConnectionConfiguration>", url, endpoint, identity);
        }

        internal static RuntimeServer.RuntimeServer Connect(string configuration = null)
        {
            RuntimeServer.RuntimeServer server = new RuntimeServer.RuntimeServer();
            // Connecting is a move down with the configuration text as the element name. Without
            // an argument, Connection.xml is read from the working directory.
            Assert.Equal(S_OK, ((INSInfo2)server).ChangePosition(configuration ?? File.ReadAllText("Connection.xml"), null, tagNS2_MoveDirection.NS2_DOWN));
            return server;
        }

        internal static object[] Read(IVar2 var, params string[] names)
        {
            object values, errors, qualities, infos, timestamps;
            // Missing.Value stands for "no server handles", so the items are named. The call's own
            // result is ignored.
            var.ReadVar(names, Missing.Value, 0, out values, out errors, out qualities, out infos, out timestamps);
            // Result order is values, errors, qualities, timestamps, so tests use index 2 for
            // qualities and 3 for timestamps. ServerInfos is dropped.
            return new[] { values, errors, qualities, timestamps };
        }

        internal static int[] Write(IVar2 var, string name, object value)
        {
            object errors;
            var.WriteVar(new[] { name }, Missing.Value, new[] { value }, out errors);
            // Returns the per-item error array, not the call's result.
            return (int[])errors;
        }

        internal static string[] Browse(INSInfo2 info, NS2_BrowseModeConstants mode)
        {
            return Entries(info.GetNSEntries("*", mode, null, 0));
        }

        internal static string[] Entries(INSEntries2 entries)
        {
            System.Collections.Generic.List<string> texts = new System.Collections.Generic.List<string>();
            foreach (object[] entry in entries)
            {
                // Each entry is an object array: element 0 is the id text and element 2 is a
                // number. In the browse test, folders show 2 and variables show 2 as well only for
                // leaves, so folders come back as ":1" and variables as ":2".
                texts.Add((string)entry[0] + ":" + entry[2]);
            }
            return texts.ToArray();
        }

        internal static int Subscribe(IVar2 var, Callback callback, int reqId, int rate, string[] names, int[] clientHandles)
        {
            object revised, errors;
            // Deadband 0 and the same requested rate apply to every name. When reqId is 0 a new
            // request is created. Passing an existing id adds the items to that request, and the
            // call leaves that id in place.
            Assert.Equal(S_OK, var.ReadVarCyclic(names, Missing.Value, clientHandles, callback, null, new float[names.Length],
                Enumerable.Repeat(rate, names.Length).ToArray(), out revised, ref reqId, out errors, null));
            return reqId;
        }

        [Fact]
        public void ConnectAcceptsTheSampleAndFailsForAnUnknownServerOrAnInvalidConfiguration()
        {
            // Uses the sample Connection.xml. Each failing case below uses a new RuntimeServer.
            Connect();

            INSInfo2 info = new RuntimeServer.RuntimeServer();
            Assert.Equal(E_FAIL, info.ChangePosition(Configuration(url: "opc.tcp://localhost:4841/Nothing"), null, tagNS2_MoveDirection.NS2_DOWN));
            // "Encrypt" is not one of the OPC UA security mode names, so the configuration is
            // invalid.
            Assert.Equal(E_FAIL, info.ChangePosition(Configuration("<MessageSecurityMode>Encrypt</MessageSecurityMode>"), null, tagNS2_MoveDirection.NS2_DOWN));
        }

        [Fact]
        public void BrowseListsTheRootFoldersAndTheVariablesOfLine1()
        {
            INSInfo2 info = Connect();

            Assert.Equal(new[] { "i=2253:1", "ns=2;s=Line1:1" }, Browse(info, NS2_BrowseModeConstants.NS2_NOT_SET));
            // Navigation goes by display name relative to the current position.
            Assert.Equal(S_OK, info.ChangePosition("Line1", null, tagNS2_MoveDirection.NS2_DOWN));
            Assert.Equal(new[] { "ns=2;s=Line1.Temperature:2", "ns=2;s=Line1.Running:2", "ns=2;s=Line1.Count:2", "ns=2;s=Line1.Product:2" },
                Browse(info, NS2_BrowseModeConstants.NS2_BROWSEMODE_LEAF));

            // sorted entries can be walked twice, and sorting them leaves the server's order to the next browse
            INSEntries2 sorted = info.GetNSEntries("*", NS2_BrowseModeConstants.NS2_BROWSEMODE_LEAF
                | NS2_BrowseModeConstants.NS2_BROWSEMODE_SORTCRITERIA | NS2_BrowseModeConstants.NS2_BROWSEMODE_SORTORDERDESC, null, 0);
            // A descending sort by id puts Product ahead of Count.
            Assert.Equal(new[] { "ns=2;s=Line1.Temperature:2", "ns=2;s=Line1.Running:2", "ns=2;s=Line1.Product:2", "ns=2;s=Line1.Count:2" }, Entries(sorted));
            // The sorted entries are enumerated a second time and still give all four.
            Assert.Equal(4, Entries(sorted).Length);
            Assert.Equal(new[] { "ns=2;s=Line1.Temperature:2", "ns=2;s=Line1.Running:2", "ns=2;s=Line1.Count:2", "ns=2;s=Line1.Product:2" },
                Browse(info, NS2_BrowseModeConstants.NS2_BROWSEMODE_LEAF));
        }

        [Fact]
        public void ReadGivesValueQualityAndTimestamp()
        {
            IVar2 var = Connect();
            object[] result = Read(var, Temperature);

            // Quality 192 is what a healthy item reports throughout these tests.
            Assert.Equal(new object[] { 21.5 }, (object[])result[0]);
            Assert.Equal(new short[] { 192 }, (short[])result[2]);
            // Timestamps are UTC and come from the server, not from the client clock.
            Assert.True(((DateTime[])result[3])[0] > DateTime.UtcNow.AddMinutes(-5));

            m_server.Online = false;
            object values, errors, qualities, infos, timestamps;
            // When the server is offline, the whole call fails, not just its items.
            Assert.True(var.ReadVar(new[] { Temperature }, Missing.Value, 0, out values, out errors, out qualities, out infos, out timestamps) < 0);
        }

        [Fact]
        public void WriteChangesTheValueAndFailsForTheWrongTypeOrAReadOnlyVariable()
        {
            IVar2 var = Connect();

            Assert.Equal(new[] { S_OK }, Write(var, Temperature, 42.5));
            Assert.Equal(new object[] { 42.5 }, (object[])Read(var, Temperature)[0]);
            // The wrong value type fails per item with 0xC0048001, while the call itself goes on.
            Assert.Equal(new[] { unchecked((int)0xC0048001) }, Write(var, Temperature, "warm"));
            // Line1.Running only accepts reads.
            Assert.True(Write(var, Running, false)[0] < 0);

            m_server.Online = false;
            object errors;
            Assert.True(var.WriteVar(new[] { Temperature }, Missing.Value, new object[] { 43.5 }, out errors) < 0);
        }

        [Fact]
        public void SubscribeDeliversCurrentAndChangedValues()
        {
            IVar2 var = Connect();
            Callback callback = new Callback();

            // The first callback brings the current value without any write.
            Subscribe(var, callback, 0, 500, new[] { Temperature }, new[] { 1 });
            Assert.NotNull(callback.Next(1, (value, quality) => 21.5.Equals(value) && quality == 192));
            Write(var, Temperature, 30.0);
            Assert.NotNull(callback.Next(1, (value, quality) => 30.0.Equals(value)));

            // a subscription the server could not create is not kept for the next request of the same item
            m_server.Online = false;
            object revised, errors;
            int reqId = 0;
            // Only the per-item error is checked here; the call's result is ignored.
            var.ReadVarCyclic(new[] { Count }, Missing.Value, new[] { 2 }, callback, null, new float[1], new[] { 1000 }, out revised, ref reqId, out errors, null);
            Assert.True(((int[])errors)[0] < 0);
            m_server.Online = true;
            // The Count item failed before, but asking for it again succeeds once the server is
            // back.
            Subscribe(var, callback, 0, 1000, new[] { Count }, new[] { 3 });
            Assert.NotNull(callback.Next(3, (value, quality) => quality == 192));
        }

        [Fact]
        public void SubscribedItemsReportTheConnectionLossAndRecover()
        {
            IVar2 var = Connect();
            Callback callback = new Callback();
            Subscribe(var, callback, 0, 500, new[] { Temperature }, new[] { 7 });
            Assert.NotNull(callback.Next(7, (value, quality) => quality == 192));

            DateTime lost = DateTime.UtcNow;
            m_server.Online = false;
            // After the connection is lost, the item is reported with quality 28. Its timestamp
            // falls between the moment of the loss and now, so it is a client-side time of the
            // loss.
            Assert.InRange(callback.Next(7, (value, quality) => quality == 28).Item3, lost, DateTime.UtcNow);
            object values, errors, qualities, infos, timestamps;
            // The offline read fails as a whole call with 0xC0048006.
            Assert.Equal(unchecked((int)0xC0048006), var.ReadVar(new[] { Temperature }, Missing.Value, 0, out values, out errors, out qualities, out infos, out timestamps));

            m_server.Online = true;
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            // Reconnecting takes time, so the write is retried every 200 ms for up to 10 s.
            // FirstOrDefault(-1) treats a missing error array as a failure.
            while (Write(var, Temperature, 55.5).FirstOrDefault(-1) != S_OK && DateTime.UtcNow < end)
            {
                Thread.Sleep(200);
            }
            // The existing subscription delivers again after recovery, without subscribing anew.
            Assert.NotNull(callback.Next(7, (value, quality) => 55.5.Equals(value) && quality == 192));
        }

        [Fact]
        public void ReadOfAnUnknownNodeStillGivesTheOtherValues()
        {
            // An unknown node doesn't fail the read. Its slot gets a null value and quality 0, and
            // the other items keep their positions and values.
            object[] result = Read(Connect(), "ns=2;s=Line1.Nothing", Temperature);

            Assert.Equal(new object[] { null, 21.5 }, (object[])result[0]);
            Assert.Equal(new short[] { 0, 192 }, (short[])result[2]);
        }

        [Fact]
        public void NavigateDownUpAndToAnElement()
        {
            INSInfo2 info = Connect();
            string position;

            Assert.Equal(S_OK, info.ChangePosition("Line1", null, tagNS2_MoveDirection.NS2_DOWN));
            // Filler is a folder under Line1, reached by display name from the current position.
            Assert.Equal(S_OK, info.ChangePosition("Filler", null, tagNS2_MoveDirection.NS2_DOWN));
            Assert.Equal(new[] { "ns=2;s=Line1.Filler.Speed:2" }, Browse(info, NS2_BrowseModeConstants.NS2_NOT_SET));
            // Moving up returns to the parent. GetPosition gives the parent's node id text, and at
            // the root it gives "".
            Assert.Equal(S_OK, info.ChangePosition(null, null, tagNS2_MoveDirection.NS2_UP));
            info.GetPosition(null, null, out position);
            Assert.Equal("ns=2;s=Line1", position);
            Assert.Equal(S_OK, info.ChangePosition(null, null, tagNS2_MoveDirection.NS2_UP));
            info.GetPosition(null, null, out position);
            Assert.Equal("", position);
            // Moving up from the root fails with E_FAIL. An unknown child name gives 0xC0048101.
            Assert.Equal(E_FAIL, info.ChangePosition(null, null, tagNS2_MoveDirection.NS2_UP));
            Assert.Equal(unchecked((int)0xC0048101), info.ChangePosition("Nothing", null, tagNS2_MoveDirection.NS2_DOWN));

            // TO_ELEMENT takes an absolute node id and can jump straight to any element.
            Assert.Equal(S_OK, info.ChangePosition("ns=2;s=Line1.Filler", null, tagNS2_MoveDirection.NS2_TO_ELEMENT));
            Assert.Equal(S_OK, info.GetPosition(null, null, out position));
            Assert.Equal("ns=2;s=Line1.Filler", position);
        }

        [Fact]
        public void AttributesOfTheRootAndOfVariables()
        {
            INSInfo2 info = Connect();
            object ids, types, descriptions, values, errors;

            // The empty name stands for the root. Its IDs come in this order, while a variable's
            // may come in another, so the second check sorts them first.
            Assert.Equal(S_OK, info.QueryAttributeIDs("", null, 0, out ids, out types, out descriptions));
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 100, 101, 102, 103, 5100 }, (int[])ids);
            info.QueryAttributeIDs(Temperature, null, 0, out ids, out types, out descriptions);
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 100, 101, 102, 103, 5100 }, ((int[])ids).OrderBy(id => id));
            info.QueryAttributeIDs("ns=2;s=Line1.Count", null, 0, out ids, out types, out descriptions);
            // Count has ID 1 but lacks 100, 102 and 103, so which attributes are listed depends on
            // the variable.
            Assert.Empty(((int[])ids).Intersect(new[] { 100, 102, 103 }));
            Assert.Contains(1, (int[])ids);

            Assert.Equal(S_OK, info.GetDescription(Temperature, null, 0, new[] { 1, 2, 5, 100, 102, 103, 101 }, out values, out errors));
            // Values come back in the order the IDs were requested. The 5 for ID 1 and the 3 for
            // ID 5 equal the type and the rights that LookupVariables reports for Temperature
            // below.
            Assert.Equal(new object[] { (short)5, 21.5, 3, "degC", 100.0, 0.0, "Tank temperature" }, (object[])values);
        }

        [Fact]
        public void NamesMapDisplayNamesToNodeIdsAndBack()
        {
            INSInfo2 info = Connect();
            object names, addresses, serverNames, ids, errors;
            info.ChangePosition("Line1", null, tagNS2_MoveDirection.NS2_DOWN);

            // The result is 1, the standard S_FALSE, because one name failed. The unknown name
            // gives null and 0xC0048101, as ChangePosition does. Names resolve against the current
            // position, Line1.
            Assert.Equal(1, info.GetRuntimeName(new[] { "Temperature", "Nothing" }, null, 1, out names, out errors));
            Assert.Equal(new[] { Temperature, null }, (string[])names);
            Assert.Equal(new[] { S_OK, unchecked((int)0xC0048101) }, (int[])errors);
            info.LookupVar(new[] { "Temperature", "Running" }, null, 1, out serverNames, out addresses, out errors);
            // The absolute addresses are the node ids.
            Assert.Equal(new[] { Temperature, Running }, (string[])addresses);
            // The element name given for a node id is that same node id text.
            Assert.Equal(S_OK, info.GetElementName(new[] { Temperature }, out names, out ids, out errors));
            Assert.Equal(new[] { Temperature }, (string[])names);
        }

        [Fact]
        public void LookupGivesTypesRightsAndHandlesThatReadWriteAndRemoveUse()
        {
            IVar2 var = Connect();
            object handles = null, names = new[] { Temperature, Running, "ns=2;s=Line1" }, types, rights, errors, values, qualities, infos, timestamps;

            // The result is 1 because the folder fails with 0xC0048002. Handles goes in as null
            // and comes back filled. Types and rights are per item, and the folder gets type 0.
            Assert.Equal(1, var.LookupVariables(ref handles, ref names, out types, out rights, out errors));
            Assert.Equal(new short[] { 5, 11, 0 }, (short[])types);
            Assert.Equal(new[] { 3, 1, 4 }, (int[])rights);
            Assert.Equal(new[] { S_OK, S_OK, unchecked((int)0xC0048002) }, (int[])errors);
            // Only the handles of the two variables are kept, and they are used in place of names.
            int[] serverHandles = ((int[])handles).Take(2).ToArray();

            // Names is null, so the server handles alone pick the item.
            Assert.Equal(S_OK, var.WriteVar(null, new[] { serverHandles[0] }, new object[] { 12.5 }, out errors));
            Assert.Equal(S_OK, var.ReadVar(null, serverHandles, 0, out values, out errors, out qualities, out infos, out timestamps));
            Assert.Equal(new object[] { 12.5, true }, (object[])values);

            Assert.Equal(S_OK, var.Remove(new[] { serverHandles[0] }, out errors));
            // Remove frees the handle, so removing it again fails with E_FAIL.
            Assert.Equal(E_FAIL, var.Remove(new[] { serverHandles[0] }, out errors));
        }

        [Fact]
        public void RequestRatesFollowTheServersMinimumSampleRate()
        {
            IVar2 var = Connect();
            object rates;

            // Rates are raised to at least 200 (0 gives 200), rounded up (750 gives 1000) and
            // capped at 60000 (100000 gives 60000).
            Assert.Equal(S_OK, var.CalculateRequestRates(new[] { 0, 750, 100000 }, out rates));
            Assert.Equal(new[] { 200, 1000, 60000 }, (int[])rates);
            // A negative rate fails the call and is revised to 0, while the valid rate is still
            // revised.
            Assert.Equal(E_FAIL, var.CalculateRequestRates(new[] { 500, -1 }, out rates));
            Assert.Equal(new[] { 500, 0 }, (int[])rates);
        }

        [Fact]
        public void CyclicReadsExtendShrinkAndCancel()
        {
            IVar2 var = Connect();
            Callback callback = new Callback();
            object errors;

            int reqId = Subscribe(var, callback, 0, 500, new[] { Temperature }, new[] { 1 });
            Assert.NotNull(callback.Next(1, (value, quality) => true));
            // Passing the existing reqId extends the request rather than creating a new one. Count
            // starts at 0.
            Assert.Equal(reqId, Subscribe(var, callback, reqId, 500, new[] { "ns=2;s=Line1.Count" }, new[] { 2 }));
            Assert.NotNull(callback.Next(2, (value, quality) => 0.Equals(value)));

            // Items can be removed by client handle alone, with names and server handles null.
            Assert.Equal(S_OK, var.RemoveCyclicVariables(reqId, null, null, new[] { 1 }, out errors));
            Write(var, Temperature, 33.0);
            Write(var, "ns=2;s=Line1.Count", 5);
            Assert.NotNull(callback.Next(2, (value, quality) => 5.Equals(value)));
            // After removal, Temperature changes are no longer delivered within 1.2 s, while Count
            // still delivers.
            Assert.Null(callback.Next(1, (value, quality) => true, 1200));

            Assert.Equal(S_OK, var.Cancel(reqId));
            // Cancel ends the request, so cancelling the same id again fails with E_FAIL.
            Assert.Equal(E_FAIL, var.Cancel(reqId));
        }

        [Fact]
        public void IdentitiesAndEndpoints()
        {
            string user = "<UserIdentity><UsernamePasswordIdentifier><Username>operator</Username><Password>{0}</Password></UsernamePasswordIdentifier></UserIdentity>";
            INSInfo2 info = new RuntimeServer.RuntimeServer();

            Connect(Configuration(identity: String.Format(user, "secret")));
            // A wrong password fails with 0xC0048005. The earlier Connect with the right password
            // asserted S_OK.
            Assert.Equal(unchecked((int)0xC0048005), info.ChangePosition(Configuration(identity: String.Format(user, "wrong")), null, tagNS2_MoveDirection.NS2_DOWN));

            // A throwaway directory store holds a self-signed certificate valid from a day ago to
            // a day ahead. The certificate goes in certs, and its password-protected PFX goes in
            // private, named by subject and thumbprint. The store is deleted once the connection
            // has been made.
            string store = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(store, "certs"));
            Directory.CreateDirectory(Path.Combine(store, "private"));
            using (RSA key = RSA.Create(2048))
            using (X509Certificate2 certificate = new CertificateRequest("CN=Operator", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)))
            {
                File.WriteAllBytes(Path.Combine(store, "certs", "operator.der"), certificate.Export(X509ContentType.Cert));
                File.WriteAllBytes(Path.Combine(store, "private", "Operator [" + certificate.Thumbprint + "].pfx"), certificate.Export(X509ContentType.Pfx, "pfx password"));
            }
            Connect(Configuration(identity: "<UserIdentity><CertificateIdentifier><StoreType>Directory</StoreType><StorePath>" + store
                + "</StorePath><SubjectName>CN=Operator</SubjectName><Password>pfx password</Password></CertificateIdentifier></UserIdentity>"));
            Directory.Delete(store, true);

            // without a mode the SignAndEncrypt endpoint is chosen, which needs the application certificate that pki/own lacks
            Assert.True(info.ChangePosition(Configuration(""), null, tagNS2_MoveDirection.NS2_DOWN) < 0);
        }

        /// <summary>
        /// NoInlining keeps the references Connect returns out of the test method's frame. That
        /// way, clearing the array slot in Release leaves the garbage collector nothing else that
        /// holds them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ConnectTwiceAndSubscribeTheFirst(object[] runtimeServers)
        {
            runtimeServers[0] = Connect();
            runtimeServers[1] = Connect();
            Subscribe((IVar2)runtimeServers[0], new Callback(), 0, 500, new[] { Temperature }, new[] { 1 });
        }

        private static void Release(object[] runtimeServers, int index)
        {
            // Clearing the slot and then forcing a collection and waiting for finalizers lets any
            // finalizer of the released RuntimeServer run before the asserts.
            runtimeServers[index] = null;
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        [Fact]
        public void ReleasingTheLastRuntimeServerClosesTheSharedConnection()
        {
            // Two connected RuntimeServers share one session on the server. Releasing the one that
            // subscribed removes its subscription but keeps the session. Releasing the last one
            // closes the session.
            object[] runtimeServers = new object[2];
            ConnectTwiceAndSubscribeTheFirst(runtimeServers);
            Assert.Single(m_server.Sessions);
            Assert.Single(m_server.Sessions[0].Subscriptions);

            Release(runtimeServers, 0);
            Assert.Single(m_server.Sessions);
            Assert.Empty(m_server.Sessions[0].Subscriptions);

            Release(runtimeServers, 1);
            Assert.Empty(m_server.Sessions);
        }
    }
}

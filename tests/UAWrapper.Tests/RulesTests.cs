/*
 * Tests the UAWrapper rules that need no server: parsing node identifiers, issuing and freeing
 * integer handles, filtering and sorting browsed elements by the browse-mode flags, and converting
 * OPC UA status codes to the HRESULT-style results the runtime client gets. The assembly attribute
 * runs all test collections one after another. RuntimeServerTests switches its simulation server
 * offline and counts its sessions, and tests running beside it could disturb both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Siemens.MELBOURNE_Lib;
using UAWrapper;
using UAWrapper.RuntimeServer;
using UAWrapper.UAClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UAWrapper.Tests
{
    public class RulesTests
    {
        [Fact]
        public void NodeIdentifierFactoryParsesNodeIdsAndRejectsOtherText()
        {
            NodeIdentifierFactory factory = new NodeIdentifierFactory();

            IUniqueElementIdentifier id = factory.CreateElementIdentifier("ns=2;s=Line1.Temperature");
            Assert.Equal("ns=2;s=Line1.Temperature", id.ToString());
            // Two identifiers parsed from the same text compare equal, so equality goes by value
            // and not by instance.
            Assert.Equal(factory.CreateElementIdentifier("ns=2;s=Line1.Temperature"), id);
            // The root identifier is the OPC UA Objects folder, numeric id 85 in namespace 0.
            Assert.Equal("i=85", factory.CreateRootElementIdentifier().ToString());

            // Text without a node id prefix such as "ns=2;s=" is rejected. The exception carries
            // 0xC0048002, the code RuntimeServerTests also gets when LookupVariables is given a
            // folder.
            InvalidFormatException ex = Assert.Throws<InvalidFormatException>(() => factory.CreateElementIdentifier("Line1.Temperature"));
            Assert.Equal(unchecked((int)0xC0048002), ex.ServiceResult);
        }

        /// <summary>
        /// A provider built with 2 holds at most two handles at a time. Giving it a value it
        /// already holds throws, and a full provider throws too. A freed handle can't be freed or
        /// read again, and the next value acquired gets that freed number back: after "a" is
        /// released, "c" receives the number that "a" had.
        /// </summary>
        [Fact]
        public void HandleProviderAcquiresReleasesAndReusesHandles()
        {
            HandleProvider<string> provider = new HandleProvider<string>(2);

            int first = provider.AcquireHandle("a");
            int second = provider.AcquireHandle("b");
            Assert.NotEqual(first, second);
            Assert.Equal("b", provider.GetHandleValue(second));
            Assert.Equal(first, provider.GetAcquiredHandle("a"));
            Assert.Throws<InvalidOperationException>(() => provider.AcquireHandle("a"));
            Assert.Throws<InvalidOperationException>(() => provider.AcquireHandle("c"));

            provider.ReleaseHandle(first);
            Assert.False(provider.HasHandleValue("a"));
            Assert.Throws<InvalidOperationException>(() => provider.ReleaseHandle(first));
            Assert.Throws<InvalidOperationException>(() => provider.GetHandleValue(first));
            Assert.Equal(first, provider.AcquireHandle("c"));
        }

        /// <summary>
        /// Three elements whose id order (A.Tank, B.Pump, C.Flow) differs from both their list
        /// order and their display-name order (Flow, Pump, Tank). This lets each assertion show
        /// which of the three orders the enumeration used. Tank is the only Branch.
        /// </summary>
        private static List<Element> Elements()
        {
            NodeIdentifierFactory factory = new NodeIdentifierFactory();
            return new List<Element>
            {
                new Element(factory.CreateElementIdentifier("ns=2;s=B.Pump"), "Pump", ElementType.Item, false),
                new Element(factory.CreateElementIdentifier("ns=2;s=A.Tank"), "Tank", ElementType.Branch, true),
                new Element(factory.CreateElementIdentifier("ns=2;s=C.Flow"), "Flow", ElementType.Item, false),
            };
        }

        private static string[] Names(string filter, NS2_BrowseModeConstants mode)
        {
            return new FilteredElementEnumeration(Elements(), filter, mode).Select(element => element.DisplayName).ToArray();
        }

        [Fact]
        public void FilteredElementEnumerationFiltersByTypeAndNameAndSorts()
        {
            // With NS2_NOT_SET and filter "*", every element comes back in input order. NODE keeps
            // only branches and LEAF only items, and an empty filter also matches everything.
            Assert.Equal(new[] { "Pump", "Tank", "Flow" }, Names("*", NS2_BrowseModeConstants.NS2_NOT_SET));
            Assert.Equal(new[] { "Tank" }, Names("*", NS2_BrowseModeConstants.NS2_BROWSEMODE_NODE));
            Assert.Equal(new[] { "Pump", "Flow" }, Names("", NS2_BrowseModeConstants.NS2_BROWSEMODE_LEAF));

            // relative names filter and sort by display name, absolute names by element id
            Assert.Equal(new[] { "Pump", "Flow" }, Names("^[PF]", NS2_BrowseModeConstants.NS2_BROWSEMODE_NAMERELATIVE));
            // NAMEABSOLUTE has the value 0, so this is the default mode. The filter is a regular
            // expression matched against the id text, and "A\\." matches only "ns=2;s=A.Tank".
            Assert.Equal(new[] { "Tank" }, Names("A\\.", NS2_BrowseModeConstants.NS2_BROWSEMODE_NAMEABSOLUTE));
            // SORTCRITERIA with NAMERELATIVE sorts ascending by display name: Flow, Pump, Tank.
            Assert.Equal(new[] { "Flow", "Pump", "Tank" },
                Names("*", NS2_BrowseModeConstants.NS2_BROWSEMODE_SORTCRITERIA | NS2_BrowseModeConstants.NS2_BROWSEMODE_NAMERELATIVE));
            // Without NAMERELATIVE the descending sort goes by id: C.Flow, B.Pump, A.Tank. That
            // gives the same display-name sequence as the ascending sort by name above.
            Assert.Equal(new[] { "Flow", "Pump", "Tank" },
                Names("*", NS2_BrowseModeConstants.NS2_BROWSEMODE_SORTCRITERIA | NS2_BrowseModeConstants.NS2_BROWSEMODE_SORTORDERDESC));
            // A descending sort by display name gives Tank, Pump, Flow.
            Assert.Equal(new[] { "Tank", "Pump", "Flow" },
                Names("*", NS2_BrowseModeConstants.NS2_BROWSEMODE_SORTCRITERIA | NS2_BrowseModeConstants.NS2_BROWSEMODE_SORTORDERDESC | NS2_BrowseModeConstants.NS2_BROWSEMODE_NAMERELATIVE));
        }

        /// <summary>
        /// Good codes give 0 even when their low bits are set (0x00A00000). Listed bad codes map to
        /// codes in the 0xC00480xx range, and two bad codes may share one (0x80330000 and
        /// 0x80340000 both give 0xC0048002). An unlisted bad code gives E_FAIL (0x80004005), and so
        /// does an uncertain one (top bits 01, as in 0x40000000). RuntimeServerTests sees
        /// 0xC0048001 for a write of the wrong type, 0xC0048005 for a wrong password and 0xC0048006
        /// while the server is offline.
        /// </summary>
        [Fact]
        public void ServiceResultConverterMapsUaStatusCodesToHResults()
        {
            Assert.Equal(0, ServiceResultConverter.UAStatusToServiceResult(0));
            Assert.Equal(0, ServiceResultConverter.UAStatusToServiceResult(0x00A00000));
            Assert.Equal(unchecked((int)0xC0048001), ServiceResultConverter.UAStatusToServiceResult(0x80740000));
            Assert.Equal(unchecked((int)0xC0048005), ServiceResultConverter.UAStatusToServiceResult(0x801F0000));
            Assert.Equal(unchecked((int)0xC0048002), ServiceResultConverter.UAStatusToServiceResult(0x80330000));
            Assert.Equal(unchecked((int)0xC0048002), ServiceResultConverter.UAStatusToServiceResult(0x80340000));
            Assert.Equal(unchecked((int)0xC0048006), ServiceResultConverter.UAStatusToServiceResult(0x80050000));
            Assert.Equal(unchecked((int)0xC0048003), ServiceResultConverter.UAStatusToServiceResult(0x800A0000));
            Assert.Equal(unchecked((int)0x80004005), ServiceResultConverter.UAStatusToServiceResult(0x803B0000));
            Assert.Equal(unchecked((int)0x80004005), ServiceResultConverter.UAStatusToServiceResult(0x40000000));
        }
    }
}

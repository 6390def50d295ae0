using System;
using System.Collections;
using System.Collections.Generic;
using Siemens.MELBOURNE_Lib;
using UAWrapper.Utilities;

namespace UAWrapper.RuntimeServer
{
    /// <summary>
    /// Presents a filtered set of browsed elements as an INSEntries2 collection and its own
    /// enumerator. Each entry is an object[6] holding the name, the leaf count, the node or leaf
    /// flag, two null slots and the attribute values.
    /// </summary>
    internal abstract class AbstractNSEntryEnumerator : INSEntries2, IEnumerable, IEnumerator
    {
        /// <summary>
        /// Set once, in the constructor, by walking the filtered enumeration. Count therefore
        /// reflects the type and name filter, not the size of the raw list.
        /// </summary>
        private int m_elementCount = -1;
        private int m_currentIndex = -1;
        private int[] m_attributeIds;
        /// <summary>
        /// Set to NAMERELATIVE only when the browse mode carries that flag. Otherwise it keeps the
        /// enum's default value.
        /// </summary>
        private NS2_BrowseModeConstants m_elementNameType;
        private FilteredElementEnumeration m_elements;
        private IEnumerator<Element> m_elementsEnumerator;

        internal AbstractNSEntryEnumerator(List<Element> elements, string filter, NS2_BrowseModeConstants browseMode)
        {
            m_elements = new FilteredElementEnumeration(elements, filter, browseMode);
            // This single enumerator is the cursor for every enumeration of this instance. Reset
            // rewinds it rather than creating a new one.
            m_elementsEnumerator = m_elements.GetEnumerator();
            CountElements();
            if ((browseMode & NS2_BrowseModeConstants.NS2_BROWSEMODE_NAMERELATIVE)
                    == NS2_BrowseModeConstants.NS2_BROWSEMODE_NAMERELATIVE) {
                m_elementNameType = NS2_BrowseModeConstants.NS2_BROWSEMODE_NAMERELATIVE;
            }
        }

        /// <summary>
        /// Expects the child classes to override this method and perform
        /// a request to the server to fetch the values of the attributes
        /// with the identifiers provided.
        /// </summary>
        /// <param name="elementIdentifier">Identifier of element whose attributes are located</param>
        /// <param name="attributeIdentifiers">List of attribute identifiers to read.</param>
        /// <returns>List with attribute values. Throws ServiceException if non-existent element or invalid attributeId</returns>
        protected abstract AttributeValuesResult QueryAttributeValues(IUniqueElementIdentifier elementIdentifier, List<int> attributeIdentifiers);

        #region INSEntries2 Members

        object INSEntries2.AttributeIDs {
            get { return m_attributeIds; }
            set { m_attributeIds = (int[]) value; }
        }

        int INSEntries2.Count
        {
            get { return m_elementCount; }
        }

        object INSEntries2.GetEnum()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns this object after a reset, so all enumerations share one cursor. Two loops over
        /// the same instance at the same time will disturb each other.
        /// </summary>
        IEnumerator INSEntries2.GetEnumerator()
        {
            ((IEnumerator) this).Reset();
            return this;
        }

        /// <summary>
        /// The index is 1-based and each access walks the filtered elements from the start. An
        /// index outside 1..Count throws InvalidOperationException.
        /// </summary>
        object INSEntries2.this[int Index]
        {
            get
            {
                object[] element = null;
                // NOTE: Enumerator index starts at 1.
                int currentIndex = 1;
                foreach (Element current in m_elements) {
                    if (currentIndex == Index) {
                        element = ConvertElementToNSEntry(current);
                        Tracer.TraceInfo(string.Format("Current(): Iterated over {0} \"{1}\", leaf count: {2}.",
                                ((NS2_BrowseModeConstants) element[2] == NS2_BrowseModeConstants.NS2_BROWSEMODE_LEAF ? "leaf" : "node"), element[0], element[1]));
                        break;
                    }
                    currentIndex++;
                }
                if (element == null) {
                    Tracer.TraceError(string.Format("Could not iterate over element at position {0}", Index));
                    throw new InvalidOperationException();
                }

                return element;
            }
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            ((IEnumerator) this).Reset();
            return this;
        }

        #endregion

        #region IEnumerator Members

        object IEnumerator.Current
        {
            get
            {
                // m_currentIndex counts MoveNext calls, so it equals the count once the cursor has
                // stepped past the last match.
                if (m_currentIndex == m_elementCount) {
                    throw new InvalidOperationException("Past the end of this enumerator.");
                }

                object[] element = ConvertElementToNSEntry(m_elementsEnumerator.Current);
                Tracer.TraceInfo(string.Format("Current(): Iterated over {0} \"{1}\", leaf count: {2}.",
                        ((NS2_BrowseModeConstants) element[2]==NS2_BrowseModeConstants.NS2_BROWSEMODE_LEAF ? "leaf" : "node"), element[0], element[1]));
                return element;
            }
        }

        bool IEnumerator.MoveNext()
        {
            if (m_currentIndex > m_elementCount) {
                throw new InvalidOperationException("Past the end of this enumerator.");
            }

            m_currentIndex++;
            return m_elementsEnumerator.MoveNext();
        }

        void IEnumerator.Reset()
        {
            m_currentIndex = -1;
            m_elementsEnumerator.Reset();
        }

        #endregion
        
        private void CountElements()
        {
            int elementCount = 0;
            foreach (Element element in m_elements) {
                elementCount++;
            }
            m_elementCount = elementCount;
        }

        /// <summary>
        /// Builds one entry: [0] name (Id text or DisplayName), [1] leaf count, [2] node or leaf
        /// flag, [3] and [4] null, [5] attribute values or null.
        /// </summary>
        private object[] ConvertElementToNSEntry(Element element)
        {
            object[] nsEntry = new object[6];

            if (m_elementNameType == NS2_BrowseModeConstants.NS2_BROWSEMODE_NAMEABSOLUTE) {
                nsEntry[0] = element.Id.ToString();
            } else {
                nsEntry[0] = element.DisplayName;
            }

            // No way we can determine the leaf count here so just pretend there are 
            // children by setting nsEntry[1] to -2
            if (element.Type == ElementType.Branch && element.HasChildren) {
                nsEntry[1] = -2;
            } else {
                nsEntry[1] = 0;
            }

            if (element.Type == ElementType.Branch) {
                nsEntry[2] = (int) NS2_BrowseModeConstants.NS2_BROWSEMODE_NODE;
            } else {
                nsEntry[2] = (int) NS2_BrowseModeConstants.NS2_BROWSEMODE_LEAF;
            }

            // Browse path and rights are no longer supported so we just make them some value that should work
            // with any client that cares
            nsEntry[3] = null;
            nsEntry[4] = null;

            // If attributeIds are set, we set the attribute values of the NSEntry
            // using the values fetched.
            if (m_attributeIds != null) {
                // With attribute IDs set, every converted entry costs one server query.
                // Enumerating n entries issues n requests.
                try {
                    AttributeValuesResult response = QueryAttributeValues(element.Id,
                        new List<int>(m_attributeIds));
                    nsEntry[5] = response.Values.ToArray();
                } catch (ServiceException) {
                    // This means the element did not exist or the attributeId was wrong
                    // based on the type of element it is.
                    nsEntry[5] = null;
                }
            } else {
                nsEntry[5] = null;
            }

            return nsEntry;
        }
    }
}

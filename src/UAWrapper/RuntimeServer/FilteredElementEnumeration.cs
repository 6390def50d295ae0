/*
 * Presents a copied element list as a filtered, optionally sorted sequence driven by NS2
 * browse-mode flags and a regular-expression filter. The constructor decodes the flags once into
 * element type, sort criterion, sort order and name type. Each GetEnumerator call creates a nested
 * enumerator that sorts the shared copy in place, builds the regex, and then yields only elements
 * passing both the type test and the name test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Siemens.MELBOURNE_Lib;
using UAWrapper.Utilities;

namespace UAWrapper.RuntimeServer
{
    internal class FilteredElementEnumeration : IEnumerable<Element>
    {
        /// <summary>
        /// Nested enumerators sort this copy in place, so all enumerators of one instance share its
        /// order.
        /// </summary>
        private List<Element> m_elements;
        private string m_filter;
        private NS2_BrowseModeConstants m_elementType = NS2_BrowseModeConstants.NS2_BROWSEMODE_NODE | NS2_BrowseModeConstants.NS2_BROWSEMODE_LEAF;
        private NS2_BrowseModeConstants m_sortingCriterion;
        private NS2_BrowseModeConstants m_sortingOrder;
        private NS2_BrowseModeConstants m_elementNameType;

        internal FilteredElementEnumeration(List<Element> elements, string filter, NS2_BrowseModeConstants browseMode)
        {
            // A copy, since sorting must not reorder the caller's list.
            m_elements = new List<Element>(elements);
            m_filter = filter;
            Tracer.TraceInfo("Browse filter: " + filter);
            // The NODE test comes first, so a mode with both NODE and LEAF bits yields nodes only;
            // all elements are returned only when neither bit is set.
            if ((browseMode & NS2_BrowseModeConstants.NS2_BROWSEMODE_NODE) == NS2_BrowseModeConstants.NS2_BROWSEMODE_NODE) {
                m_elementType = NS2_BrowseModeConstants.NS2_BROWSEMODE_NODE;
                Tracer.TraceInfo("Element type: nodes only");
            } else if ((browseMode & NS2_BrowseModeConstants.NS2_BROWSEMODE_LEAF)
                  == NS2_BrowseModeConstants.NS2_BROWSEMODE_LEAF) {
                    m_elementType = NS2_BrowseModeConstants.NS2_BROWSEMODE_LEAF;
                    Tracer.TraceInfo("Element type: leaves only");
            } else {
                m_elementType = NS2_BrowseModeConstants.NS2_BROWSEMODE_NODE | NS2_BrowseModeConstants.NS2_BROWSEMODE_LEAF;
                Tracer.TraceInfo("Element type: all elements");
            }

            if ((browseMode & NS2_BrowseModeConstants.NS2_BROWSEMODE_SORTCRITERIA)
                    == NS2_BrowseModeConstants.NS2_BROWSEMODE_SORTCRITERIA) {
                m_sortingCriterion = NS2_BrowseModeConstants.NS2_BROWSEMODE_SORTCRITERIA;
                Tracer.TraceInfo("Sorting criterion: alphabetical");
            } else {
                m_sortingCriterion = NS2_BrowseModeConstants.NS2_NOT_SET;
                Tracer.TraceInfo("Sorting criterion: unsorted");
            }

            // Descending matters only with the sort-criterion flag, because SortCollection checks
            // the criterion first.
            if ((browseMode & NS2_BrowseModeConstants.NS2_BROWSEMODE_SORTORDERDESC)
                    == NS2_BrowseModeConstants.NS2_BROWSEMODE_SORTORDERDESC) {
                m_sortingOrder = NS2_BrowseModeConstants.NS2_BROWSEMODE_SORTORDERDESC;
                Tracer.TraceInfo("Sorting order: descending");
            } else {
                m_sortingOrder = NS2_BrowseModeConstants.NS2_NOT_SET;
                Tracer.TraceInfo("Sorting order: ascending");
            }

            // The name type picks the string both the regex and the sort use: the identifier's
            // ToString() for absolute, DisplayName for relative.
            if ((browseMode & NS2_BrowseModeConstants.NS2_BROWSEMODE_NAMERELATIVE)
                    == NS2_BrowseModeConstants.NS2_BROWSEMODE_NAMERELATIVE) {
                m_elementNameType = NS2_BrowseModeConstants.NS2_BROWSEMODE_NAMERELATIVE;
                Tracer.TraceInfo("Element name type: relative");
            } else {
                m_elementNameType = NS2_BrowseModeConstants.NS2_BROWSEMODE_NAMEABSOLUTE;
                Tracer.TraceInfo("Element name type: absolute");
            }
        }

        #region Nested Type: FilteredElementEnumerator

        /// <summary>
        /// The index is a position in the sorted list, not a count of yielded elements; skipped
        /// elements advance it too.
        /// </summary>
        private class FilteredElementEnumerator : IEnumerator<Element>
        {
            private int m_currentElementIndex = -1;
            private FilteredElementEnumeration m_collection;
            private Regex m_elementFilterExpression;

            internal FilteredElementEnumerator(FilteredElementEnumeration collection)
            {
                m_collection = collection;
                // Sorting runs before any MoveNext, so every index below refers to the sorted
                // order.
                SortCollection();

                // An empty filter or a lone "*" means no name filtering; a pattern that fails to
                // compile is logged and also leaves the regex null, so every element of the right
                // type passes.
                if (m_collection.m_filter.Length > 0 && m_collection.m_filter != "*") {
                    try {
                        // IsMatch is unanchored: the pattern Temp accepts MotorTemp1 and
                        // Temperature; ^ and $ are needed for whole-name matches.
                        m_elementFilterExpression = new Regex(m_collection.m_filter);
                    } catch (ArgumentException ae) {
                        Tracer.TraceError("Could not build regular expression for browse filter: " + ae.Message);
                        m_elementFilterExpression = null;
                    }
                }
            }

            #region IEnumerator Members

            public bool MoveNext()
            {
                if (m_currentElementIndex > m_collection.m_elements.Count) {
                    throw new InvalidOperationException("Past the end of this enumerator.");
                }

                // Example with [A branch, B item, C item], leaves only, no filter: the index goes
                // from -1 to 0, A is skipped, B at 1 is accepted; the next call accepts C at 2;
                // the third reaches 3, equal to Count, and returns false.
                m_currentElementIndex++;
                bool foundValue = false;

                while (m_currentElementIndex < m_collection.m_elements.Count) {
                    Element element = m_collection.m_elements[m_currentElementIndex];

                    // Skips branches in leaves-only mode and items in nodes-only mode; with both
                    // types wanted the first clause short-circuits.
                    if (m_collection.m_elementType
                            != (NS2_BrowseModeConstants.NS2_BROWSEMODE_NODE | NS2_BrowseModeConstants.NS2_BROWSEMODE_LEAF)
                          && ((m_collection.m_elementType == NS2_BrowseModeConstants.NS2_BROWSEMODE_LEAF
                              && element.Type == ElementType.Branch)
                          || (m_collection.m_elementType == NS2_BrowseModeConstants.NS2_BROWSEMODE_NODE
                              && element.Type == ElementType.Item))) {
                        m_currentElementIndex++;
                        continue;
                    }

                    if (m_elementFilterExpression != null) {
                        if (m_collection.m_elementNameType
                            == NS2_BrowseModeConstants.NS2_BROWSEMODE_NAMEABSOLUTE) {
                            if (!m_elementFilterExpression.IsMatch(element.Id.ToString())) {
                                m_currentElementIndex++;
                                continue;
                            }
                        }
                        else if (m_collection.m_elementNameType
                                 == NS2_BrowseModeConstants.NS2_BROWSEMODE_NAMERELATIVE) {
                            if (!m_elementFilterExpression.IsMatch(element.DisplayName)) {
                                m_currentElementIndex++;
                                continue;
                            }
                        }
                    }

                    foundValue = true;
                    break;
                }

                return foundValue;
            }

            public Element Current
            {
                get
                {
                    // Catches only the index equal to Count, the state MoveNext leaves after
                    // returning false.
                    if (m_currentElementIndex == m_collection.m_elements.Count) {
                        throw new InvalidOperationException("Past the end of this enumerator.");
                    }

                    return m_collection.m_elements[m_currentElementIndex];
                }
            }

            object IEnumerator.Current
            {
                get
                {
                    if (m_currentElementIndex == m_collection.m_elements.Count) {
                        throw new InvalidOperationException("Past the end of this enumerator.");
                    }

                    return Current;
                }
            }

            public void Reset()
            {
                // Rewinds without re-sorting or rebuilding the regex, so the same order is walked
                // again.
                m_currentElementIndex = -1;
            }

            #endregion

            /// <summary>
            /// It just so happens we have to define this method on the IEnumerator interface although
            /// we really have no resources to clean up. 
            /// </summary>
            public void Dispose()
            {
            }

            #region Sorting methods

            /// <summary>
            /// Descending order swaps the CompareTo operands. string.CompareTo is
            /// culture-sensitive, and List.Sort is not stable, so equal keys keep no guaranteed
            /// relative order.
            /// </summary>
            private void SortCollection()
            {
                if (m_collection.m_sortingCriterion == NS2_BrowseModeConstants.NS2_BROWSEMODE_SORTCRITERIA) {
                    // We should sort according to criterion.
                    if (m_collection.m_elementNameType
                        == NS2_BrowseModeConstants.NS2_BROWSEMODE_NAMEABSOLUTE) {
                        if (m_collection.m_sortingOrder == NS2_BrowseModeConstants.NS2_NOT_SET) {
                            m_collection.m_elements.Sort((Element e1, Element e2) => e1.Id.ToString().CompareTo(e2.Id.ToString()));
                        }
                        else if (m_collection.m_sortingOrder == NS2_BrowseModeConstants.NS2_BROWSEMODE_SORTORDERDESC) {
                            m_collection.m_elements.Sort((Element e1, Element e2) => e2.Id.ToString().CompareTo(e1.Id.ToString()));
                        }
                    }
                    else {
                        if (m_collection.m_sortingOrder == NS2_BrowseModeConstants.NS2_NOT_SET) {
                            m_collection.m_elements.Sort((Element e1, Element e2) => e1.DisplayName.CompareTo(e2.DisplayName));
                        }
                        else if (m_collection.m_sortingOrder == NS2_BrowseModeConstants.NS2_BROWSEMODE_SORTORDERDESC) {
                            m_collection.m_elements.Sort((Element e1, Element e2) => e2.DisplayName.CompareTo(e1.DisplayName));
                        }
                    }
                }
            }

            #endregion
        }

        #endregion

        #region IEnumerable<Element> Members

        /// <summary>
        /// Each call re-sorts the list shared with any enumerator already in progress and
        /// recompiles the regex.
        /// </summary>
        public IEnumerator<Element> GetEnumerator()
        {
            return new FilteredElementEnumerator(this);
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new FilteredElementEnumerator(this);
        }

        #endregion
    }
}

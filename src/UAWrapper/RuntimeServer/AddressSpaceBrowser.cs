/*
 * Keeps a cursor into an address space: the current position, the child elements the browsing
 * service returned for it, and a child-to-parent map learned while moving down. Callers move the
 * cursor with BrowseDown, BrowseUp or BrowseTo, resolve names and identifiers against the loaded
 * children, and get an INSEntries2 enumerator over them. Every internal method locks the instance,
 * so position, child list and map change together.
 */
using System;
using System.Collections.Generic;
using Siemens.MELBOURNE_Lib;
using UAWrapper.Utilities;

namespace UAWrapper.RuntimeServer
{
    internal class AddressSpaceBrowser
    {
        /// <summary>
        /// Children of m_currentBrowsePosition from the last Browse call; replaced as a whole on
        /// every browse.
        /// </summary>
        private List<Element> m_browsedElements;
        private IAddressSpaceBrowsing m_addressSpaceBrowsingService;
        /// <summary>
        /// Filled only by BrowseDown, so the constructor's browse of the root and any BrowseTo
        /// record no parents.
        /// </summary>
        private Dictionary<IUniqueElementIdentifier, IUniqueElementIdentifier> m_parentChildRelations = new Dictionary<IUniqueElementIdentifier, IUniqueElementIdentifier>();
        private IUniqueElementIdentifier m_currentBrowsePosition;
        private IUniqueElementIdentifier m_rootElementIdentifier;
    
        internal AddressSpaceBrowser(IAddressSpaceBrowsing addressSpaceBrowsingService, IUniqueElementIdentifier rootElement)
        {
            m_addressSpaceBrowsingService = addressSpaceBrowsingService;
            m_rootElementIdentifier = rootElement;
            Browse(m_rootElementIdentifier);
        }

        internal void BrowseDown(string displayName) 
        {
            lock (this) {
                // The name must belong to a direct child of the current position; an unknown name
                // throws NoSuchElementException before any state changes. The nested lock is
                // re-entrant for the same thread.
                IUniqueElementIdentifier childElementIdentifier = GetElementIdentifier(displayName);
                Browse(childElementIdentifier);
                // Update the browsed elements to include the information about the parent element.
                SetParentElement(childElementIdentifier, m_browsedElements);
            }
        }

        internal void BrowseUp()
        {
            lock (this) {
                if (m_currentBrowsePosition.Equals(m_rootElementIdentifier)) {
                    // Cannot browse up from root. Throw COM exception that indicates so.
                    throw new ServiceException(ResultIds.E_FAIL, "Cannot browse up from root");
                }
                // Example: root, then BrowseDown("A"), then BrowseDown("B"). The first step
                // recorded B's parent as A, so BrowseUp from B browses A. From A there is no
                // entry, since A's own parent was never recorded, so the lookup throws and the
                // catch browses the root.
                try {
                    IUniqueElementIdentifier parentElementId = GetParentElement(m_currentBrowsePosition);
                    Browse(parentElementId);
                } catch (ServiceException) {
                    Browse(m_rootElementIdentifier);
                }
            } 
        }
        /// <summary>
        /// No parent is recorded here, so a later BrowseUp relies on an earlier map entry or falls
        /// back to the root.
        /// </summary>
        internal void BrowseTo(IUniqueElementIdentifier elementIdentifier)
        {
            lock (this) {
                Browse(elementIdentifier);
            } 
        }
        internal IUniqueElementIdentifier GetCurrentPosition()
        {
            IUniqueElementIdentifier position;
            lock (this) {
                position = m_currentBrowsePosition;
            }

            return position;
        }

        internal IUniqueElementIdentifier GetElementIdentifier(string displayName)
        {
            Element element = null;
            lock (this) {
                // Ordinal, case-sensitive comparison; with duplicate display names the first in
                // service order wins.
                foreach (Element e in m_browsedElements) {
                    if (e.DisplayName.Equals(displayName)) {
                        element = e;
                        break;
                    }
                }
            }
            if (element == null) {
                throw new NoSuchElementException(displayName);
            }
            return element.Id;
        }

        internal string GetDisplayName(IUniqueElementIdentifier elementIdentifier)
        {
            Element element = null;
            lock (this) {
                foreach (Element e in m_browsedElements) {
                    if (e.Id.Equals(elementIdentifier)) {
                        element = e;
                        break;
                    }
                }
            }
            if (element == null) {
                throw new NoSuchElementException(elementIdentifier);
            }
            return element.DisplayName;
        }

        internal INSEntries2 GetEnumerator(string filter, NS2_BrowseModeConstants browseMode)
        {
            INSEntries2 enumerator;
            lock (this) {
                // FilteredElementEnumeration copies this list, so later browses do not change what
                // the returned enumerator yields.
                enumerator = new ElementEnumerator(m_browsedElements, filter, browseMode, m_addressSpaceBrowsingService);
            }

            return enumerator;
        }

        #region Private methods

        /// <summary>
        /// Fetches children before moving the position, so if BrowseElements throws, both fields
        /// keep their old values.
        /// </summary>
        private void Browse(IUniqueElementIdentifier parentElement)
        {
            m_browsedElements = m_addressSpaceBrowsingService.BrowseElements(parentElement);
            m_currentBrowsePosition = parentElement;
        }

        private void SetParentElement(IUniqueElementIdentifier parentElementIdentifier,
                List<Element> childElements)
        {
            // In this case, we are browsing down, meaning the currently hosted browse elements
            // have the parentElementIdentifier as their source. We update our parent-child relation
            // table to inform of this fact.
            foreach (Element childElement in childElements) {
                // Indexer assignment overwrites an earlier parent, so the most recent BrowseDown
                // wins.
                m_parentChildRelations[childElement.Id] = parentElementIdentifier;
            }
        }

        private IUniqueElementIdentifier GetParentElement(IUniqueElementIdentifier childElementIdentifier)
        {
            // Find the parent for the element identified by childElementIdentifier.
            // Since we store a dictionary of [element identifier, parent element identifier]
            // as a global variable we just query that.
            IUniqueElementIdentifier parentElementIdentifier = null;
            if (!m_parentChildRelations.TryGetValue(childElementIdentifier, out parentElementIdentifier)) {
                // For some reason, we failed indeed. Maybe the childElementIdentifier was invalid.
                throw new ServiceException(ResultIds.E_FAIL);
            }
            return parentElementIdentifier;
        }
        #endregion

    }
}

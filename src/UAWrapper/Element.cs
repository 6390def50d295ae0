/*
 * Carries one browsed entry as four values fixed at construction: its identifier, display name,
 * element type and whether it has children. Nothing checks the arguments, so a null identifier or
 * name is stored as given, and no member changes any of them later.
 */
namespace UAWrapper
{
    /// <summary>
    /// An entry of the address space, as returned by browsing.
    /// </summary>
    internal class Element
    {
        private IUniqueElementIdentifier m_id;
        private string m_displayName;
        private ElementType m_type;
        private bool m_hasChildren;

        internal Element(IUniqueElementIdentifier id, string displayName, ElementType type, bool hasChildren)
        {
            m_id = id;
            m_displayName = displayName;
            m_type = type;
            m_hasChildren = hasChildren;
        }

        internal IUniqueElementIdentifier Id
        {
            get { return m_id; }
        }

        internal string DisplayName
        {
            get { return m_displayName; }
        }

        internal ElementType Type
        {
            get { return m_type; }
        }

        internal bool HasChildren
        {
            get { return m_hasChildren; }
        }
    }
}

using System;

namespace  UAWrapper
{
    /// <summary>
    /// The enumeration specifies the access rights of an element.
    /// </summary>
    enum AccessRights : uint
    {
        /// <summary>
        /// The Element has no specific access rights.
        /// </summary>
        Unknown             = 4,
        /// <summary>
        /// The Element is readable.
        /// </summary>
        Readable            = 1,
        /// <summary>
        /// The Element is readable and writeable.
        /// </summary>
        ReadableWriteable  = 3,
        /// <summary>
        /// The Element is writeable.
        /// </summary>
        Writeable           = 2
    }

    /// <summary>
    /// Kind of a Object that is returned as Element from Browse
    /// </summary>
    enum ElementType
    {
        /// <summary>
        /// The returned element is an item.
        /// </summary>
        Item,
        /// <summary>
        /// The returned element is a branch.
        /// </summary>
        Branch,
    }
}

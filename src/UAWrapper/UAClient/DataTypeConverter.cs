using System;
using Opc.Ua;
using Opc.Ua.Com;
using System.Runtime.InteropServices;

namespace UAWrapper.UAClient
{
    /// <summary>
    /// Static conversions between UA values and COM VARIANT-compatible values, built on the
    /// ComUtils helpers from Opc.Ua.Com.
    /// </summary>
    class DataTypeConverter
    {
        /// <summary>
        /// Converts a runtime value of UA data type int .NET type
        /// Since the native value has type TypeInfo.Null, the TypeInfo of the
        /// value is passed to the converter function.
        /// </summary>
        /// <param name="value">The runtime value.</param>
        /// <returns>the converted value (as native .NET type/UA.NET type if OPC types are unavailable)</returns>
        internal static object ConvertToRuntime(object value)
        {
            // The TypeInfo is inferred from the value itself. Use the overload taking a TypeInfo
            // when the declared UA type is known and may differ.
            TypeInfo valueTypeInfo = TypeInfo.Construct(value);
            return ConvertToRuntime(value, valueTypeInfo);
        }

        /// <summary>
        /// Converts a runtime value of a UA data type into a .NET value
        /// of the specific UA data type.
        /// </summary>
        /// <param name="value">The runtime value.</param>
        /// <param name="targetType">Type of the target.</param>
        /// <returns> the converted value (as native .NET type/UA.NET type if OPC types are unavailable)</returns>
        internal static object ConvertToRuntime(object value, VarEnum targetType)
        {
            object comValue = null;

            // The value is first converted to its default COM form and only then coerced to the
            // requested VARIANT type.
            object convertedValue = ConvertToRuntime(value);
            // When the first conversion yields null, ChangeTypeForCOM is skipped and null is
            // returned. NodeMapper reports such a null as E_FAIL.
            if (convertedValue != null)
            {
                // The coerced value comes back through the ref parameter, not as a return value.
                ComUtils.ChangeTypeForCOM(convertedValue, targetType, ref comValue);
            }
            return comValue;
        }

        /// <summary>
        /// Converts a runtime value of a UA data type into a .NET value
        /// of the specific UA data type.
        /// </summary>
        /// <param name="value">The runtime value.</param>
        /// <param name="typeInfo">The type information of the input value.</param>
        /// <returns>the converted value (as native .NET type/UA.NET type if OPC types are unavailable)</returns>
        internal static object ConvertToRuntime(object value, TypeInfo typeInfo)
        {
            return ComUtils.GetVARIANT(value, typeInfo);
        }

        /// <summary>
        /// Converts a runtime value of a UA data type into a .NET value
        /// of the specific UA data type.
        /// </summary>
        /// <param name="value">The runtime value.</param>
        /// <param name="typeInfo">The type information of the input value.</param>
        /// <param name="targetType">Type of the target.</param>
        /// <returns> the converted value (as native .NET type/UA.NET type if OPC types are unavailable)</returns>
        internal static object ConvertToRuntime(object value, TypeInfo typeInfo, VarEnum targetType)
        {
            object comValue = null;

            object convertedValue = ConvertToRuntime(value, typeInfo);
            // Same null rule as the single-argument path: no coercion is attempted and null is
            // returned.
            if (convertedValue != null)
            {
                ComUtils.ChangeTypeForCOM(convertedValue, targetType, ref comValue);
            }
            return comValue;
        }

        /// <summary>
        /// Converts a runtime value of .NET type into a .NET value that has a valid
        /// base type of a UA data type.
        /// The difference between the result of this method with the method <see cref="ConvertToRuntime(object)" />
        /// is that this method does not assign a UA data type but converts it into a native .NET type.
        /// </summary>
        /// <param name="value">The runtime value.</param>
        /// <returns>the converted value (as native .NET type/UA.NET type if OPC types are unavailable)</returns>
        internal static object ConvertToUa(object value)
        {
            // This is the reverse direction of the ConvertToRuntime overloads, used for values
            // arriving from the COM side.
            return ComUtils.ProcessComValue(value);
        }
    }
}

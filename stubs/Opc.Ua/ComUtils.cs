// Stand-in for the OPC UA .NET stack (Opc.Ua.Com): conversions between UA values and COM (OPC DA) values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Opc.Ua.Com
{
    public static class ComUtils
    {
        private static readonly Dictionary<BuiltInType, VarEnum> s_varTypes = new Dictionary<BuiltInType, VarEnum>
        {
            { BuiltInType.Boolean, VarEnum.VT_BOOL }, { BuiltInType.SByte, VarEnum.VT_I1 }, { BuiltInType.Byte, VarEnum.VT_UI1 },
            { BuiltInType.Int16, VarEnum.VT_I2 }, { BuiltInType.UInt16, VarEnum.VT_UI2 }, { BuiltInType.Int32, VarEnum.VT_I4 },
            { BuiltInType.UInt32, VarEnum.VT_UI4 }, { BuiltInType.Int64, VarEnum.VT_I8 }, { BuiltInType.UInt64, VarEnum.VT_UI8 },
            { BuiltInType.Float, VarEnum.VT_R4 }, { BuiltInType.Double, VarEnum.VT_R8 }, { BuiltInType.String, VarEnum.VT_BSTR },
            { BuiltInType.DateTime, VarEnum.VT_DATE }
        };

        private static readonly Dictionary<VarEnum, Type> s_comTypes = new Dictionary<VarEnum, Type>
        {
            { VarEnum.VT_BOOL, typeof(bool) }, { VarEnum.VT_I1, typeof(sbyte) }, { VarEnum.VT_UI1, typeof(byte) },
            { VarEnum.VT_I2, typeof(short) }, { VarEnum.VT_UI2, typeof(ushort) }, { VarEnum.VT_I4, typeof(int) },
            { VarEnum.VT_UI4, typeof(uint) }, { VarEnum.VT_I8, typeof(long) }, { VarEnum.VT_UI8, typeof(ulong) },
            { VarEnum.VT_R4, typeof(float) }, { VarEnum.VT_R8, typeof(double) }, { VarEnum.VT_BSTR, typeof(string) },
            { VarEnum.VT_DATE, typeof(DateTime) }
        };

        /// <summary>The OPC DA quality of a status code: good 192, uncertain 64, bad 0 or one of the bad sub-qualities.</summary>
        public static short GetQualityCode(StatusCode statusCode)
        {
            switch (statusCode.Code & 0xFFFF0000)
            {
                case StatusCodes.BadNotConnected: return 8;
                case StatusCodes.BadCommunicationError: return 24;
                case StatusCodes.BadOutOfService: return 28;
                case StatusCodes.BadWaitingForInitialData: return 32;
            }
            if (StatusCode.IsBad(statusCode))
            {
                return 0;
            }
            return StatusCode.IsGood(statusCode) ? (short)192 : (short)64;
        }

        /// <summary>The VARIANT type of a UA type; arrays add VT_ARRAY.</summary>
        public static VarEnum GetVarType(TypeInfo typeInfo)
        {
            VarEnum varType;
            if (!s_varTypes.TryGetValue(typeInfo.BuiltInType, out varType))
            {
                varType = VarEnum.VT_VARIANT;
            }
            return typeInfo.ValueRank >= 0 ? varType | VarEnum.VT_ARRAY : varType;
        }

        /// <summary>A UA value as a COM-ready value: texts of localized texts, qualified names and node ids, status codes as uint, enums as int.</summary>
        public static object GetVARIANT(object value, TypeInfo typeInfo)
        {
            Array array = value as Array;
            if (array != null && !(value is byte[]))
            {
                object[] elements = new object[array.Length];
                for (int index = 0; index < elements.Length; index++)
                {
                    object element = array.GetValue(index);
                    elements[index] = GetVARIANT(element, TypeInfo.Construct(element));
                }
                return elements;
            }
            if (value is LocalizedText)
            {
                return ((LocalizedText)value).Text;
            }
            if (value is QualifiedName || value is NodeId)
            {
                return value.ToString();
            }
            if (value is StatusCode)
            {
                return ((StatusCode)value).Code;
            }
            if (value is Enum)
            {
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            return value;
        }

        /// <summary>Converts a value to the .NET type of a VARIANT type; VT_VARIANT leaves it as it is. Null where it cannot be converted.</summary>
        public static void ChangeTypeForCOM(object source, VarEnum targetType, ref object target)
        {
            Type type;
            if (!s_comTypes.TryGetValue(targetType, out type))
            {
                target = source;
                return;
            }
            try
            {
                target = Convert.ChangeType(source, type, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException)
            {
                target = null;
            }
        }

        /// <summary>A COM value as a UA value: decimals become doubles.</summary>
        public static object ProcessComValue(object value)
        {
            return value is decimal ? (object)Convert.ToDouble(value, CultureInfo.InvariantCulture) : value;
        }
    }
}

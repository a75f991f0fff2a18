/*
 * Wraps single primitive values (double, string, short, ushort, bool, char, byte, sbyte, uint,
 * ulong and object) in Operand subclasses so callers can read any of them as another numeric kind
 * through the As* overrides. These overrides use C# unchecked casts, so narrowing keeps low bits
 * or truncates rather than throwing. SetValue converts incoming objects with System.Convert, and
 * Clone builds a new holder of the same kind from the stored value. GetMemberRef turns small
 * integer holders into an Int32Value and the ulong holder into an Int64Value. DoubleValue and
 * ObjectValue add static operations that build new operands, and their comparisons return an
 * Int32Value holding 4, 1 or 16.
 */
using System;

public partial class ValueAccessors
{
    private sealed partial class DoubleValue : ConvertibleAccessor
    {
        /// <summary>
        /// With resolve true, both operands are replaced by their Resolve() results before being
        /// read as doubles. Equal values give 4, a greater left gives 16, and anything else gives
        /// 1. If either side is NaN, both the equality and the greater-than tests are false, so the
        /// result is 1. Example: 2.5 vs 2.5 gives 4, 3.0 vs 2.0 gives 16, 1.0 vs 2.0 gives 1.
        /// </summary>
        public static Operand CompareTo(Operand left, Operand right, bool resolve)
        {
            Operand leftOperand = resolve ? left.Resolve() : left;
            double leftValue = leftOperand.AsDouble();
            Operand rightOperand = resolve ? right.Resolve() : right;
            double rightValue = rightOperand.AsDouble();
            int flags;
            if (leftValue == rightValue)
            {
                flags = 4;
            }
            else if (!(leftValue > rightValue))
            {
                flags = 1;
            }
            else
            {
                flags = 16;
            }
            return new Int32Value(flags);
        }

        public override int AsInt32()
        {
            // The unchecked cast truncates toward zero, so 3.9 becomes 3 and -3.9 becomes -3; C#
            // does not specify the result for NaN or for values outside the int range.
            return (int)doubleValue;
        }

        public override IntPtr AsNativeInt()
        {
            long value;
            // new IntPtr(long) throws OverflowException in a 32-bit process when the value does
            // not fit in 32 bits. Narrowing the double to int first on 4-byte pointers keeps the
            // constructor argument in range.
            if (IntPtr.Size != 4)
            {
                value = (long)doubleValue;
            }
            else
            {
                value = (int)doubleValue;
            }
            return new IntPtr(value);
        }

        public override uint AsUInt32()
        {
            return (uint)doubleValue;
        }

        public override Type GetTargetType()
        {
            return typeof(double);
        }

        /// <summary>
        /// Both sides are read as doubles, after Resolve when requested, and the product goes into
        /// a new DoubleValue. Double multiplication does not throw, so 1e308 * 10 yields positive
        /// infinity.
        /// </summary>
        public static Operand Multiply(Operand left, Operand right, bool overflowCheck, bool resolve)
        {
            Operand leftOperand = resolve ? left.Resolve() : left;
            double leftValue = leftOperand.AsDouble();
            Operand rightOperand = resolve ? right.Resolve() : right;
            double rightValue = rightOperand.AsDouble();
            return new DoubleValue(leftValue * rightValue);
        }

        public override object GetValue()
        {
            return doubleValue;
        }

        public override ulong AsUInt64()
        {
            return (ulong)doubleValue;
        }

        public override short AsInt16()
        {
            return (short)doubleValue;
        }

        /// <summary>
        /// Unlike the binary operations, this reads the operand directly with no Resolve step;
        /// negating 0.0 gives -0.0.
        /// </summary>
        public static Operand Negate(Operand operand)
        {
            double value = operand.AsDouble();
            return new DoubleValue(-value);
        }

        public static Operand Subtract(Operand left, Operand right, bool overflowCheck, bool resolve)
        {
            Operand leftOperand = resolve ? left.Resolve() : left;
            double leftValue = leftOperand.AsDouble();
            Operand rightOperand = resolve ? right.Resolve() : right;
            double rightValue = rightOperand.AsDouble();
            return new DoubleValue(leftValue - rightValue);
        }

        /// <summary>
        /// Double division by zero does not throw: 1.0 / 0.0 yields positive infinity and 0.0 / 0.0
        /// yields NaN, and either result is wrapped like any other.
        /// </summary>
        public static Operand Divide(Operand left, Operand right, bool resolve)
        {
            Operand leftOperand = resolve ? left.Resolve() : left;
            double leftValue = leftOperand.AsDouble();
            Operand rightOperand = resolve ? right.Resolve() : right;
            double rightValue = rightOperand.AsDouble();
            return new DoubleValue(leftValue / rightValue);
        }

        public override bool ToBoolean()
        {
            // Convert.ToBoolean(double) is false only for zero, including negative zero; any other
            // value, NaN included, is true.
            return Convert.ToBoolean(doubleValue);
        }

        public override long AsInt64()
        {
            return (long)doubleValue;
        }

        public override byte AsByte()
        {
            return (byte)doubleValue;
        }

        public override ushort AsUInt16()
        {
            return (ushort)doubleValue;
        }

        public static Operand Add(Operand left, Operand right, bool overflowCheck, bool resolve)
        {
            Operand leftOperand = resolve ? left.Resolve() : left;
            double leftValue = leftOperand.AsDouble();
            Operand rightOperand = resolve ? right.Resolve() : right;
            double rightValue = rightOperand.AsDouble();
            return new DoubleValue(leftValue + rightValue);
        }

        public override Operand Clone()
        {
            return new DoubleValue(doubleValue);
        }

        public override char ToChar()
        {
            // Going through ushort first truncates the same way AsUInt16 does, so 65.7 becomes 65,
            // which is 'A'.
            return (char)(ushort)doubleValue;
        }

        public override float AsSingle()
        {
            return (float)doubleValue;
        }

        /// <summary>
        /// new UIntPtr(ulong) throws OverflowException in a 32-bit process for values above the
        /// uint range, so on 4-byte pointers the double is narrowed to uint first.
        /// </summary>
        public override UIntPtr AsUIntPtr()
        {
            ulong value;
            if (IntPtr.Size != 4)
            {
                value = (ulong)doubleValue;
            }
            else
            {
                value = (uint)doubleValue;
            }
            return new UIntPtr(value);
        }

        public DoubleValue(double value)
        {
            doubleValue = value;
        }
    }

    private sealed partial class StringValue : ConvertibleAccessor
    {
        /// <summary>
        /// May be null; SetValue keeps null as null.
        /// </summary>
        private string stringValue;

        public override object GetValue()
        {
            return stringValue;
        }

        public override string ToString()
        {
            return stringValue;
        }

        /// <summary>
        /// Only null counts as false, so an empty string is true.
        /// </summary>
        public override bool ToBoolean()
        {
            return stringValue != null;
        }

        /// <summary>
        /// A null input stays null instead of becoming an empty string. Other values are formatted
        /// by Convert.ToString with the current culture, so 1.5 can become "1,5" under some
        /// locales.
        /// </summary>
        public override void SetValue(object value)
        {
            string text;
            if (value == null)
            {
                text = null;
            }
            else
            {
                text = Convert.ToString(value);
            }
            stringValue = text;
        }

        public override Operand Clone()
        {
            return new StringValue(stringValue);
        }

        /// <summary>
        /// Reports Object rather than String, so code that switches on the type code treats these
        /// holders as general objects.
        /// </summary>
        public override TypeCode GetTypeCode()
        {
            return TypeCode.Object;
        }
    }

    /// <summary>
    /// Holds a short; widening reads keep its sign, while unsigned reads reinterpret its bits.
    /// </summary>
    private sealed class Int16Value : Operand
    {
        private short int16Value;

        public override byte AsByte()
        {
            return (byte)int16Value;
        }

        public override ushort AsUInt16()
        {
            // Negative values wrap: -1 becomes 65535.
            return (ushort)int16Value;
        }

        public override int AsInt32()
        {
            return int16Value;
        }

        public override sbyte AsSByte()
        {
            return (sbyte)int16Value;
        }

        public override uint AsUInt32()
        {
            // Sign extension happens before the reinterpretation, so -1 becomes 4294967295.
            return (uint)int16Value;
        }

        public override short AsInt16()
        {
            return int16Value;
        }

        /// <summary>
        /// Widens through AsInt32, which sign-extends, so -5 stays -5 in the new Int32Value.
        /// </summary>
        public override ConvertibleAccessor GetMemberRef()
        {
            return new Int32Value(AsInt32());
        }

        public override object GetValue()
        {
            return int16Value;
        }

        public override void SetValue(object value)
        {
            // Convert.ToInt16 throws OverflowException for out-of-range input such as 40000 and
            // rounds doubles to the nearest even number, so 2.5 becomes 2; null gives 0.
            int16Value = Convert.ToInt16(value);
        }

        public override Operand Clone()
        {
            return new Int16Value(int16Value);
        }

        public Int16Value(short value)
        {
            int16Value = value;
        }
    }

    private sealed partial class UInt16Value : Operand
    {
        private ushort uint16Value;

        /// <summary>
        /// AsInt32 zero-extends, so 65535 stays 65535 in the Int32Value.
        /// </summary>
        public override ConvertibleAccessor GetMemberRef()
        {
            return new Int32Value(AsInt32());
        }

        public override uint AsUInt32()
        {
            return uint16Value;
        }

        public override void SetValue(object value)
        {
            uint16Value = Convert.ToUInt16(value);
        }

        public override byte AsByte()
        {
            return (byte)uint16Value;
        }

        public override ushort AsUInt16()
        {
            return uint16Value;
        }

        public override Operand Clone()
        {
            return new UInt16Value(uint16Value);
        }

        public override sbyte AsSByte()
        {
            // Keeps the low 8 bits as signed: 200 becomes -56.
            return (sbyte)uint16Value;
        }

        public override short AsInt16()
        {
            // Values above 32767 wrap negative: 65535 becomes -1.
            return (short)uint16Value;
        }

        public override int AsInt32()
        {
            return uint16Value;
        }

        public override object GetValue()
        {
            return uint16Value;
        }
    }

    private sealed partial class BoolValue : Operand
    {
        private bool boolValue;

        /// <summary>
        /// Maps true to 1 and false to 0; GetMemberRef relies on this mapping.
        /// </summary>
        public override int AsInt32()
        {
            if (!boolValue)
            {
                return 0;
            }
            return 1;
        }

        public override ConvertibleAccessor GetMemberRef()
        {
            return new Int32Value(AsInt32());
        }

        public override object GetValue()
        {
            return boolValue;
        }

        public override void SetValue(object value)
        {
            // Convert.ToBoolean gives true for nonzero numbers, parses "True" or "false"
            // regardless of case, and gives false for null.
            boolValue = Convert.ToBoolean(value);
        }

        public override Operand Clone()
        {
            return new BoolValue(boolValue);
        }
    }

    private sealed partial class CharValue : Operand
    {
        private char charValue;

        /// <summary>
        /// The UTF-16 code unit is widened, so 'A' becomes Int32Value(65).
        /// </summary>
        public override ConvertibleAccessor GetMemberRef()
        {
            return new Int32Value(AsInt32());
        }

        public override int AsInt32()
        {
            return charValue;
        }

        public override object GetValue()
        {
            return charValue;
        }

        public override uint AsUInt32()
        {
            return charValue;
        }

        public override short AsInt16()
        {
            return (short)charValue;
        }

        public override Operand Clone()
        {
            return new CharValue(charValue);
        }

        public override void SetValue(object value)
        {
            // A string input must hold exactly one character, and an integer input must lie within
            // 0 to 65535, or Convert.ToChar throws.
            charValue = Convert.ToChar(value);
        }

        public override byte AsByte()
        {
            return (byte)charValue;
        }

        public override ushort AsUInt16()
        {
            return charValue;
        }

        public override sbyte AsSByte()
        {
            return (sbyte)charValue;
        }
    }

    private sealed partial class ByteValue : Operand
    {
        private byte byteValue;

        public override Operand Clone()
        {
            return new ByteValue(byteValue);
        }

        public override int AsInt32()
        {
            return byteValue;
        }

        public override short AsInt16()
        {
            return byteValue;
        }

        public override sbyte AsSByte()
        {
            // Values above 127 wrap negative: 200 becomes -56.
            return (sbyte)byteValue;
        }

        public override byte AsByte()
        {
            return byteValue;
        }

        public override ushort AsUInt16()
        {
            return byteValue;
        }

        public override ConvertibleAccessor GetMemberRef()
        {
            return new Int32Value(AsInt32());
        }

        public override uint AsUInt32()
        {
            return byteValue;
        }

        public override void SetValue(object value)
        {
            // Convert.ToByte throws OverflowException for input outside 0 to 255, such as 256.
            byteValue = Convert.ToByte(value);
        }

        public override object GetValue()
        {
            return byteValue;
        }
    }

    private sealed partial class SByteValue : Operand
    {
        private sbyte sbyteValue;

        public override short AsInt16()
        {
            return sbyteValue;
        }

        public override ConvertibleAccessor GetMemberRef()
        {
            return new Int32Value(AsInt32());
        }

        public override sbyte AsSByte()
        {
            return sbyteValue;
        }

        public override ushort AsUInt16()
        {
            // Sign extension comes first, so -1 becomes 65535.
            return (ushort)sbyteValue;
        }

        public override Operand Clone()
        {
            return new SByteValue(sbyteValue);
        }

        public override object GetValue()
        {
            return sbyteValue;
        }

        public override int AsInt32()
        {
            return sbyteValue;
        }

        public override uint AsUInt32()
        {
            // -1 becomes 4294967295 for the same reason.
            return (uint)sbyteValue;
        }

        public override void SetValue(object value)
        {
            sbyteValue = Convert.ToSByte(value);
        }

        public override byte AsByte()
        {
            // -1 keeps its bit pattern and becomes 255.
            return (byte)sbyteValue;
        }
    }

    /// <summary>
    /// Holds a uint; it is one of the holders here that reports its CLR type through GetTargetType.
    /// </summary>
    private sealed class UInt32Value : Operand
    {
        private uint uint32Value;

        /// <summary>
        /// Goes through AsInt32, which reinterprets the bits, so 4294967295 produces
        /// Int32Value(-1).
        /// </summary>
        public override ConvertibleAccessor GetMemberRef()
        {
            return new Int32Value(AsInt32());
        }

        public override short AsInt16()
        {
            return (short)uint32Value;
        }

        public override Operand Clone()
        {
            return new UInt32Value(uint32Value);
        }

        public override int AsInt32()
        {
            // Values above int.MaxValue wrap negative: 2147483648 becomes -2147483648.
            return (int)uint32Value;
        }

        public override object GetValue()
        {
            return uint32Value;
        }

        public override ushort AsUInt16()
        {
            return (ushort)uint32Value;
        }

        public override byte AsByte()
        {
            return (byte)uint32Value;
        }

        public override uint AsUInt32()
        {
            return uint32Value;
        }

        public override void SetValue(object value)
        {
            uint32Value = Convert.ToUInt32(value);
        }

        public override sbyte AsSByte()
        {
            return (sbyte)uint32Value;
        }

        public override Type GetTargetType()
        {
            return typeof(uint);
        }

        public UInt32Value(uint value)
        {
            uint32Value = value;
        }
    }

    private sealed partial class UInt64Value : Operand
    {
        private ulong uint64Value;

        public override ushort AsUInt16()
        {
            return (ushort)uint64Value;
        }

        public override void SetValue(object value)
        {
            uint64Value = Convert.ToUInt64(value);
        }

        public override object GetValue()
        {
            return uint64Value;
        }

        public override uint AsUInt32()
        {
            return (uint)uint64Value;
        }

        public override short AsInt16()
        {
            return (short)uint64Value;
        }

        public override byte AsByte()
        {
            return (byte)uint64Value;
        }

        public override Operand Clone()
        {
            return new UInt64Value(uint64Value);
        }

        /// <summary>
        /// Widens to a 64-bit holder rather than an Int32Value so that all 64 bits survive; AsInt64
        /// reinterprets them, so ulong.MaxValue becomes -1.
        /// </summary>
        public override ConvertibleAccessor GetMemberRef()
        {
            return new Int64Value(AsInt64());
        }

        public override ulong AsUInt64()
        {
            return uint64Value;
        }

        public override int AsInt32()
        {
            // Only the low 32 bits survive: 4294967296 becomes 0.
            return (int)uint64Value;
        }

        public override long AsInt64()
        {
            return (long)uint64Value;
        }

        public override sbyte AsSByte()
        {
            return (sbyte)uint64Value;
        }
    }

    private sealed partial class ObjectValue : ConvertibleAccessor
    {
        /// <summary>
        /// Any reference or boxed value, including null.
        /// </summary>
        private object objectValue;

        public override Type GetTargetType()
        {
            return typeof(object);
        }

        public override Operand Clone()
        {
            return new ObjectValue(objectValue);
        }

        public override TypeCode GetTypeCode()
        {
            return TypeCode.Object;
        }

        public override object GetValue()
        {
            return objectValue;
        }

        /// <summary>
        /// True for any non-null content, even a boxed false or zero.
        /// </summary>
        public override bool ToBoolean()
        {
            return objectValue != null;
        }

        /// <summary>
        /// Stores the reference as given, with no Convert step, unlike the other holders' SetValue.
        /// </summary>
        public override void SetValue(object value)
        {
            objectValue = value;
        }

        /// <summary>
        /// Reads both raw values with no Resolve step. On object, == compares references, so two
        /// separately boxed 5s do not yield 4, while two nulls or the same reference do. Otherwise
        /// a non-null right gives 1, and a null right with a non-null left gives 16. Example: null
        /// vs "x" gives 1, and "x" vs null gives 16.
        /// </summary>
        public static Operand CompareValues(Operand left, Operand right)
        {
            object leftValue = left.GetValue();
            object rightValue = right.GetValue();
            int flags;
            if (leftValue == rightValue)
            {
                flags = 4;
            }
            else if (rightValue != null)
            {
                flags = 1;
            }
            else
            {
                flags = 16;
            }
            return new Int32Value(flags);
        }
    }

    private sealed partial class ComparisonOperation : ConvertibleAccessor
    {
        private Operand inner;

        private Type targetType;

        private object payload;
    }
}

/*
 * Holds one runtime value per holder (a double, a string, an object, a pointer, or one of the
 * integer, boolean and char types) and lets callers read it back as a boxed object, as other
 * numeric types, or as a Type and TypeCode. SetValue replaces the held value through a Convert
 * call, a cast or a plain assignment, and Unwrap returns a new holder with the same value so a
 * copy can be changed without touching the source. The narrow integer, boolean and char holders
 * widen to Int32Value when asked for an enum value, and the 64-bit unsigned one widens to
 * Int64Value. DoubleValue and ObjectValue also provide static compare helpers that return 4 for
 * equal and 32 or 64 otherwise, wrapped in an Int32Value, and DoubleValue has a static multiply
 * helper. The pointer holder keeps both the boxed pointer and an integer holder sized to the
 * process, and its integer reads delegate to that holder.
 */
using System;
using System.Reflection;

public partial class AccessorHelpers
{
    private sealed partial class DoubleValue : ValueBase
    {
        /// <summary>
        /// Every integer target uses a checked conversion, so NaN, infinities and values outside
        /// the target's range raise OverflowException instead of wrapping. The fraction is dropped
        /// toward zero first, so 3.9 becomes 3 and -3.9 becomes -3. Double is returned unchanged,
        /// and single, decimal, char, boolean and other targets fall through to ArgumentException.
        /// </summary>
        public override object ConvertTo(Type targetType, bool isUnsigned)
        {
            // Native-size targets are range-checked against 64 bits here, but the IntPtr
            // constructor taking a long can still throw in a 32-bit process when the value does
            // not fit in 32 bits.
            if (targetType == typeof(IntPtr))
            {
                return new IntPtr(checked((long)this.doubleValue));
            }
            if (targetType == typeof(UIntPtr))
            {
                return new UIntPtr(checked((ulong)this.doubleValue));
            }
            // Dispatches on the type code, so an enum target is handled as its underlying integer
            // type.
            switch (Type.GetTypeCode(targetType))
            {
                case TypeCode.SByte:
                {
                    sbyte result;
                    // When isUnsigned is set, the value must first fit a uint, so negative input
                    // throws, and it must then fit sbyte, so only 0 to 127 get through. For
                    // example, 200.0 passes the uint step but fails the sbyte step, and -1.0 fails
                    // the uint step.
                    if (!isUnsigned)
                    {
                        result = checked((sbyte)this.doubleValue);
                    }
                    else
                    {
                        uint unsignedValue = checked((uint)this.doubleValue);
                        result = checked((sbyte)unsignedValue);
                    }
                    return result;
                }
                case TypeCode.Byte:
                {
                    return checked((byte)this.doubleValue);
                }
                case TypeCode.Int16:
                {
                    short result;
                    // The same two-step check as the sbyte case: only 0 to 32767 get through when
                    // isUnsigned is set, so 40000.0 fits a uint but overflows short.
                    if (!isUnsigned)
                    {
                        result = checked((short)this.doubleValue);
                    }
                    else
                    {
                        uint unsignedValue = checked((uint)this.doubleValue);
                        result = checked((short)unsignedValue);
                    }
                    return result;
                }
                case TypeCode.UInt16:
                {
                    return checked((ushort)this.doubleValue);
                }
                case TypeCode.Int32:
                {
                    return checked((int)this.doubleValue);
                }
                case TypeCode.UInt32:
                {
                    return checked((uint)this.doubleValue);
                }
                case TypeCode.Int64:
                {
                    return checked((long)this.doubleValue);
                }
                case TypeCode.UInt64:
                {
                    return checked((ulong)this.doubleValue);
                }
                case TypeCode.Double:
                {
                    return this.doubleValue;
                }
                default:
                {
                    throw new ArgumentException();
                }
            }
        }

        /// <summary>
        /// Truncates toward zero without the checked keyword, so 2.7 gives 2 and -2.7 gives -2.
        /// </summary>
        public override int ToInt32()
        {
            return (int)this.doubleValue;
        }

        /// <summary>
        /// Returns a separate holder with the same number, so SetValue on the copy leaves this one
        /// unchanged.
        /// </summary>
        public override StackValue Unwrap()
        {
            return new DoubleValue(doubleValue);
        }

        public static StackValue Multiply(StackValue left, StackValue right, bool checkOverflow, bool isUnsigned)
        {
            double leftValue = (isUnsigned ? left.ToUnsigned() : left).ToDouble();
            double rightValue = (isUnsigned ? right.ToUnsigned() : right).ToDouble();
            return new DoubleValue(leftValue * rightValue);
        }

        /// <summary>
        /// Unboxes directly, so the argument must be a boxed double. A boxed int or float raises
        /// InvalidCastException instead of being converted, unlike the Convert calls used by the
        /// integer holders.
        /// </summary>
        public override void SetValue(object value)
        {
            this.doubleValue = (double)value;
        }

        public override float ToSingle()
        {
            return (float)this.doubleValue;
        }

        /// <summary>
        /// Returns 4 when the values are equal, 32 when left is greater and 64 otherwise; for
        /// example, 2.0 against 5.0 gives 64. Every comparison with NaN is false, so a NaN on
        /// either side also lands on 64.
        /// </summary>
        public static StackValue CompareTo(StackValue left, StackValue right, bool isUnsigned)
        {
            double leftValue = (isUnsigned ? left.ToUnsigned() : left).ToDouble();
            double rightValue = (isUnsigned ? right.ToUnsigned() : right).ToDouble();
            int result;
            if (leftValue == rightValue)
            {
                result = CompareEqual;
            }
            else if (leftValue > rightValue)
            {
                result = CompareGreater;
            }
            else
            {
                result = CompareLess;
            }
            return new Int32Value(result);
        }

        /// <summary>
        /// The process pointer size chooses the width. In a 32-bit process the double goes through
        /// uint so the result fits a 32-bit UIntPtr; for example, 7.9 becomes 7.
        /// </summary>
        public override UIntPtr ToNativeUInt()
        {
            ulong value;
            if (IntPtr.Size != 4)
            {
                value = (ulong)this.doubleValue;
            }
            else
            {
                value = (uint)this.doubleValue;
            }
            return new UIntPtr(value);
        }

        /// <summary>
        /// Goes through ushort, so the result is the UTF-16 code unit for the truncated number; for
        /// example, 65.0 gives 'A'.
        /// </summary>
        public override char ToChar()
        {
            return (char)(ushort)this.doubleValue;
        }

        public override Type GetValueType()
        {
            return typeof(double);
        }

        public override object GetValue()
        {
            return doubleValue;
        }

        public override TypeCode GetTypeCode()
        {
            return TypeCode.Double;
        }

        public DoubleValue(double value)
        {
            doubleValue = value;
        }
    }

    private sealed class StringValue : ValueBase
    {
        private string stringValue;

        public override StackValue Unwrap()
        {
            return new StringValue(stringValue);
        }

        public override object GetValue()
        {
            return this.stringValue;
        }

        public override Type GetValueType()
        {
            return typeof(string);
        }

        /// <summary>
        /// Reports Object rather than String, so code that branches on the type code treats text
        /// like any other reference.
        /// </summary>
        public override TypeCode GetTypeCode()
        {
            return TypeCode.Object;
        }

        /// <summary>
        /// True for any non-null string, including an empty one.
        /// </summary>
        public override bool ToBoolean()
        {
            return stringValue != null;
        }

        public override string ToString()
        {
            return stringValue;
        }

        /// <summary>
        /// Null is kept as null rather than turned into text. Other values go through
        /// Convert.ToString, which formats numbers with the current culture, so 1.5 may become
        /// "1,5" on some systems.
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
            this.stringValue = text;
        }

        public StringValue(string value)
        {
            stringValue = value;
        }
    }

    private sealed partial class Int16Value : StackValue
    {
        private short int16Value;

        public override Type GetValueType()
        {
            return typeof(short);
        }

        /// <summary>
        /// Keeps the low 8 bits, so -1 gives 255 and 300 gives 44.
        /// </summary>
        public override byte ToByte()
        {
            return (byte)this.int16Value;
        }

        public override int ToInt32()
        {
            return this.int16Value;
        }

        public override void SetValue(object value)
        {
            this.int16Value = Convert.ToInt16(value);
        }

        public override StackValue Unwrap()
        {
            return new Int16Value(int16Value);
        }

        /// <summary>
        /// Widens to a 32-bit holder, so a short -5 stays -5.
        /// </summary>
        public override ValueBase AsEnumValue()
        {
            return new Int32Value(ToInt32());
        }

        public override sbyte ToSByte()
        {
            return (sbyte)int16Value;
        }

        public override ushort ToUInt16()
        {
            return (ushort)int16Value;
        }

        public override short ToInt16()
        {
            return this.int16Value;
        }

        /// <summary>
        /// Sign-extends before reinterpreting as unsigned, so -1 becomes 4294967295.
        /// </summary>
        public override uint ToUInt32()
        {
            return (uint)this.int16Value;
        }

        public override object GetValue()
        {
            return this.int16Value;
        }

        public Int16Value(short value)
        {
            int16Value = value;
        }
    }

    private sealed partial class UInt16Value : StackValue
    {
        private ushort uint16Value;

        public override ValueBase AsEnumValue()
        {
            return new Int32Value(ToInt32());
        }

        public override void SetValue(object value)
        {
            this.uint16Value = Convert.ToUInt16(value);
        }

        public override byte ToByte()
        {
            return (byte)this.uint16Value;
        }

        public override StackValue Unwrap()
        {
            return new UInt16Value(this.uint16Value);
        }

        public override uint ToUInt32()
        {
            return this.uint16Value;
        }

        public override object GetValue()
        {
            return uint16Value;
        }

        public override sbyte ToSByte()
        {
            // Reinterprets the low 8 bits as signed, so 200 gives -56 and 65535 gives -1.
            return (sbyte)this.uint16Value;
        }

        public override ushort ToUInt16()
        {
            return uint16Value;
        }

        public override int ToInt32()
        {
            return this.uint16Value;
        }

        public override Type GetValueType()
        {
            return typeof(ushort);
        }

        /// <summary>
        /// Values above 32767 wrap to negative; for example, 65535 gives -1.
        /// </summary>
        public override short ToInt16()
        {
            return (short)this.uint16Value;
        }

        public UInt16Value(ushort value)
        {
            uint16Value = value;
        }
    }

    private sealed partial class BooleanValue : StackValue
    {
        private bool booleanValue;

        public override Type GetValueType()
        {
            return typeof(bool);
        }

        public override StackValue Unwrap()
        {
            return new BooleanValue(booleanValue);
        }

        public override object GetValue()
        {
            return booleanValue;
        }

        /// <summary>
        /// Maps true to 1 and false to 0, and AsEnumValue builds its result on this.
        /// </summary>
        public override int ToInt32()
        {
            if (this.booleanValue)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Convert.ToBoolean treats any nonzero number as true and accepts the strings "True" and
        /// "False" in any letter case. Other text throws FormatException.
        /// </summary>
        public override void SetValue(object value)
        {
            this.booleanValue = Convert.ToBoolean(value);
        }

        public override ValueBase AsEnumValue()
        {
            return new Int32Value(this.ToInt32());
        }

        public BooleanValue(bool value)
        {
            booleanValue = value;
        }
    }

    private sealed partial class CharValue : StackValue
    {
        private char charValue;

        public override int ToInt32()
        {
            return this.charValue;
        }

        /// <summary>
        /// Reinterprets the low 8 bits of the UTF-16 code unit, so U+00FF gives -1 and 'A' gives
        /// 65.
        /// </summary>
        public override sbyte ToSByte()
        {
            return (sbyte)this.charValue;
        }

        public override void SetValue(object value)
        {
            // Convert.ToChar accepts integers from 0 to 65535 and one-character strings. Longer
            // strings throw FormatException.
            this.charValue = Convert.ToChar(value);
        }

        public override ushort ToUInt16()
        {
            return this.charValue;
        }

        public override Type GetValueType()
        {
            return typeof(char);
        }

        public override byte ToByte()
        {
            return (byte)this.charValue;
        }

        public override object GetValue()
        {
            return charValue;
        }

        public override ValueBase AsEnumValue()
        {
            return new Int32Value(this.ToInt32());
        }

        public override StackValue Unwrap()
        {
            return new CharValue(charValue);
        }

        public override short ToInt16()
        {
            return (short)this.charValue;
        }

        public override uint ToUInt32()
        {
            return this.charValue;
        }

        public CharValue(char value)
        {
            charValue = value;
        }
    }

    private sealed class ByteValue : StackValue
    {
        private byte byteValue;

        public override object GetValue()
        {
            return this.byteValue;
        }

        public override ushort ToUInt16()
        {
            return this.byteValue;
        }

        public override short ToInt16()
        {
            return this.byteValue;
        }

        public override ValueBase AsEnumValue()
        {
            return new Int32Value(ToInt32());
        }

        public override int ToInt32()
        {
            return this.byteValue;
        }

        public override byte ToByte()
        {
            return this.byteValue;
        }

        public override void SetValue(object value)
        {
            this.byteValue = Convert.ToByte(value);
        }

        /// <summary>
        /// Bytes above 127 wrap to negative; for example, 255 gives -1.
        /// </summary>
        public override sbyte ToSByte()
        {
            return (sbyte)this.byteValue;
        }

        public override StackValue Unwrap()
        {
            return new ByteValue(byteValue);
        }

        public override uint ToUInt32()
        {
            return this.byteValue;
        }

        public ByteValue(byte value)
        {
            byteValue = value;
        }
    }

    private sealed partial class SByteValue : StackValue
    {
        private sbyte sbyteValue;

        /// <summary>
        /// Sign-extends, so -1 becomes 4294967295, and ToByte and ToUInt16 likewise give 255 and
        /// 65535 for -1.
        /// </summary>
        public override uint ToUInt32()
        {
            return (uint)this.sbyteValue;
        }

        public override StackValue Unwrap()
        {
            return new SByteValue(sbyteValue);
        }

        public override byte ToByte()
        {
            return (byte)this.sbyteValue;
        }

        public override void SetValue(object value)
        {
            this.sbyteValue = Convert.ToSByte(value);
        }

        public override int ToInt32()
        {
            return sbyteValue;
        }

        public override object GetValue()
        {
            return this.sbyteValue;
        }

        public override ValueBase AsEnumValue()
        {
            return new Int32Value(this.ToInt32());
        }

        public override short ToInt16()
        {
            return sbyteValue;
        }

        public override ushort ToUInt16()
        {
            return (ushort)this.sbyteValue;
        }

        public override sbyte ToSByte()
        {
            return this.sbyteValue;
        }

        public SByteValue(sbyte value)
        {
            sbyteValue = value;
        }
    }

    private sealed class UInt32Value : StackValue
    {
        private uint uint32Value;

        public override byte ToByte()
        {
            return (byte)this.uint32Value;
        }

        public override short ToInt16()
        {
            return (short)this.uint32Value;
        }

        public override object GetValue()
        {
            return uint32Value;
        }

        public override ValueBase AsEnumValue()
        {
            return new Int32Value(ToInt32());
        }

        public override ushort ToUInt16()
        {
            return (ushort)this.uint32Value;
        }

        public override Type GetValueType()
        {
            return typeof(uint);
        }

        public override uint ToUInt32()
        {
            return this.uint32Value;
        }

        public override void SetValue(object value)
        {
            this.uint32Value = Convert.ToUInt32(value);
        }

        public override sbyte ToSByte()
        {
            return (sbyte)this.uint32Value;
        }

        /// <summary>
        /// Values above int.MaxValue reinterpret as negative, so 4294967295 gives -1, and
        /// AsEnumValue inherits this.
        /// </summary>
        public override int ToInt32()
        {
            return (int)this.uint32Value;
        }

        public override StackValue Unwrap()
        {
            return new UInt32Value(uint32Value);
        }

        public UInt32Value(uint value)
        {
            uint32Value = value;
        }
    }

    private sealed partial class UInt64Value : StackValue
    {
        private ulong uint64Value;

        public override object GetValue()
        {
            return this.uint64Value;
        }

        /// <summary>
        /// Reinterprets as signed, so values above long.MaxValue become negative. The narrower
        /// reads keep only the low bits, so 4294967296 gives 0 from ToUInt32.
        /// </summary>
        public override long ToInt64()
        {
            return (long)this.uint64Value;
        }

        public override ulong ToUInt64()
        {
            return uint64Value;
        }

        public override int ToInt32()
        {
            return (int)this.uint64Value;
        }

        public override StackValue Unwrap()
        {
            return new UInt64Value(uint64Value);
        }

        public override sbyte ToSByte()
        {
            return (sbyte)uint64Value;
        }

        public override byte ToByte()
        {
            return (byte)this.uint64Value;
        }

        public override uint ToUInt32()
        {
            return (uint)this.uint64Value;
        }

        /// <summary>
        /// This is the only holder here that widens to Int64Value, so the upper 32 bits are kept
        /// instead of being cut off by an Int32Value.
        /// </summary>
        public override ValueBase AsEnumValue()
        {
            return new Int64Value(ToInt64());
        }

        public override ushort ToUInt16()
        {
            return (ushort)this.uint64Value;
        }

        public override short ToInt16()
        {
            return (short)this.uint64Value;
        }

        public override void SetValue(object value)
        {
            this.uint64Value = Convert.ToUInt64(value);
        }

        public UInt64Value(ulong value)
        {
            uint64Value = value;
        }
    }

    private sealed partial class ObjectValue : ValueBase
    {
        private object objectValue;

        public override object GetValue()
        {
            return objectValue;
        }

        public override bool ToBoolean()
        {
            return this.objectValue != null;
        }

        /// <summary>
        /// Stores the reference exactly as given, with no conversion, so any object or null is
        /// accepted.
        /// </summary>
        public override void SetValue(object value)
        {
            this.objectValue = value;
        }

        /// <summary>
        /// Uses reference equality on the results of GetValue: both null or the same instance gives
        /// 4, a non-null right side gives 64 and a null right side gives 32, so this tests
        /// identity, not order. The value holders here box on every GetValue call, so two
        /// DoubleValue holders with equal numbers still compare as 64.
        /// </summary>
        public static StackValue CompareObjects(StackValue left, StackValue right)
        {
            object leftObject = left.GetValue();
            object rightObject = right.GetValue();
            int result;
            if (leftObject == rightObject)
            {
                result = CompareEqual;
            }
            else if (rightObject != null)
            {
                result = CompareLess;
            }
            else
            {
                result = CompareGreater;
            }
            return new Int32Value(result);
        }

        public override TypeCode GetTypeCode()
        {
            return TypeCode.Object;
        }

        /// <summary>
        /// The copy shares the same object reference, so changes made inside a mutable object are
        /// seen through both holders. Only SetValue on one holder leaves the other unaffected.
        /// </summary>
        public override StackValue Unwrap()
        {
            return new ObjectValue(this.objectValue);
        }

        public ObjectValue(object value)
        {
            objectValue = value;
        }
    }

    private sealed partial class PointerAccessor : ValueBase
    {
        /// <summary>
        /// Holds the pointer as a process-sized integer holder built by SetValue, and ToInt32 and
        /// ToUInt32 read from it.
        /// </summary>
        private StackValue innerValue;
        private Type valueType;
        /// <summary>
        /// Keeps the System.Reflection.Pointer box exactly as passed to SetValue.
        /// </summary>
        private object boxedValue;

        /// <summary>
        /// Null is address zero, as in FromPointer. Pointer.Unbox requires a boxed Pointer, so any
        /// other object stored here raises ArgumentException.
        /// </summary>
        public override unsafe void* ToPointer()
        {
            return this.boxedValue == null ? null : Pointer.Unbox(this.boxedValue);
        }

        public override object GetValue()
        {
            return this.boxedValue;
        }

        public override int ToInt32()
        {
            return this.innerValue.ToInt32();
        }

        /// <summary>
        /// Reports an unsigned code sized to the process: UInt64 in a 64-bit process and UInt32 in
        /// a 32-bit one.
        /// </summary>
        public override TypeCode GetTypeCode()
        {
            if (IntPtr.Size != 4)
            {
                return TypeCode.UInt64;
            }
            return TypeCode.UInt32;
        }

        public override uint ToUInt32()
        {
            return this.innerValue.ToUInt32();
        }

        /// <summary>
        /// Null becomes address zero. Otherwise the raw address is unboxed and wrapped in an
        /// Int32Value in a 32-bit process or an Int64Value elsewhere, matching the IntPtr size.
        /// </summary>
        private static unsafe StackValue FromPointer(object value)
        {
            IntPtr pointer;
            if (value == null)
            {
                pointer = IntPtr.Zero;
            }
            else
            {
                pointer = new IntPtr(Pointer.Unbox(value));
            }
            if (IntPtr.Size == 4)
            {
                return new Int32Value(pointer.ToInt32());
            }
            return new Int64Value(pointer.ToInt64());
        }

        /// <summary>
        /// Both fields are set together so that GetValue, ToPointer and the integer reads all see
        /// the same pointer, and the integer reads rely on the holder built here.
        /// </summary>
        public override void SetValue(object value)
        {
            boxedValue = value;
            this.innerValue = FromPointer(value);
        }
    }
}

/*
 * Wraps interpreter stack values of several kinds, each on ValueBase. PointerAccessor keeps a
 * boxed pointer, its reported type, and a value built from it by FromPointer, to which its numeric
 * conversions delegate. Its static helpers add, subtract and compare two operands in 32-bit or
 * 64-bit arithmetic, chosen by the pointer operand's type code. HandleValue holds a boxed struct
 * and copies it field by field on Unwrap. ArgumentsValue and ForwardingAccessor hold an array or
 * another value and pass calls through. BarrierValue delegates to an inner value, with a full
 * memory barrier after each fenced read and before each write.
 */
using System;
using System.Reflection;
using System.Threading;

public partial class AccessorHelpers
{
    private sealed partial class PointerAccessor : ValueBase
    {
        /// <summary>
        /// boxedValue serves ToBoolean and Unwrap, valueType is what GetValueType reports, and
        /// innerValue receives the numeric conversions.
        /// </summary>
        public PointerAccessor(object value, Type type)
        {
            boxedValue = value;
            valueType = type;
            innerValue = FromPointer(value);
        }

        /// <summary>
        /// Either operand may be the pointer; the other is the offset. The width comes from the
        /// pointer's type code: UInt32 selects 32-bit arithmetic, anything else 64-bit. Example,
        /// unsigned 32-bit: 0xFFFFFFF0 + 0x20 throws OverflowException when checkOverflow is set,
        /// otherwise it wraps to 0x10. The sum is reboxed with the pointer operand's type.
        /// </summary>
        public static unsafe StackValue OffsetPointer(StackValue left, StackValue right, bool checkOverflow, bool isUnsigned)
        {
            // If left is not a PointerAccessor, right is cast, so a call where neither operand is
            // a pointer throws InvalidCastException.
            PointerAccessor pointer = left is PointerAccessor ? (PointerAccessor)left : (PointerAccessor)right;
            IntPtr address;
            if (pointer.GetTypeCode() == TypeCode.UInt32)
            {
                int sum;
                if (isUnsigned)
                {
                    uint first = left.ToUInt32();
                    uint second = right.ToUInt32();
                    // The cast to int sits outside checked and runs in the default unchecked
                    // context, so an unsigned sum of 0x80000000 or above becomes a negative int
                    // with the same bits.
                    sum = (int)(checkOverflow ? checked(first + second) : first + second);
                }
                else
                {
                    int first = left.ToInt32();
                    int second = right.ToInt32();
                    sum = checkOverflow ? checked(first + second) : first + second;
                }
                address = new IntPtr(sum);
            }
            else
            {
                long sum;
                if (isUnsigned)
                {
                    ulong first = left.ToUInt64();
                    ulong second = right.ToUInt64();
                    // A ulong sum above long.MaxValue becomes a negative long with the same bits.
                    // On a 32-bit process, new IntPtr(long) throws OverflowException for values
                    // outside the int range.
                    sum = (long)(checkOverflow ? checked(first + second) : first + second);
                }
                else
                {
                    long first = left.ToInt64();
                    long second = right.ToInt64();
                    sum = checkOverflow ? checked(first + second) : first + second;
                }
                address = new IntPtr(sum);
            }
            // Pointer.Box needs a void*, which is why these helpers are unsafe.
            object boxed = Pointer.Box(address.ToPointer(), pointer.GetValueType());
            return new PointerAccessor(boxed, pointer.GetValueType());
        }

        /// <summary>
        /// Mirrors OffsetPointer but subtracts. The result is boxed as a pointer of the operand's
        /// type and holds the raw difference, with no division by element size. Example, unsigned
        /// 32-bit: 0x10 - 0x20 throws with checkOverflow; without it, it wraps to 0xFFFFFFF0, which
        /// the int cast turns into -16.
        /// </summary>
        public static unsafe StackValue SubtractPointers(StackValue left, StackValue right, bool checkOverflow, bool isUnsigned)
        {
            PointerAccessor pointer = left is PointerAccessor ? (PointerAccessor)left : (PointerAccessor)right;
            IntPtr address;
            if (pointer.GetTypeCode() == TypeCode.UInt32)
            {
                int difference;
                if (isUnsigned)
                {
                    uint first = left.ToUInt32();
                    uint second = right.ToUInt32();
                    difference = (int)(checkOverflow ? checked(first - second) : first - second);
                }
                else
                {
                    int first = left.ToInt32();
                    int second = right.ToInt32();
                    difference = checkOverflow ? checked(first - second) : first - second;
                }
                address = new IntPtr(difference);
            }
            else
            {
                long difference;
                if (isUnsigned)
                {
                    ulong first = left.ToUInt64();
                    ulong second = right.ToUInt64();
                    difference = (long)(checkOverflow ? checked(first - second) : first - second);
                }
                else
                {
                    long first = left.ToInt64();
                    long second = right.ToInt64();
                    difference = checkOverflow ? checked(first - second) : first - second;
                }
                address = new IntPtr(difference);
            }
            object boxed = Pointer.Box(address.ToPointer(), pointer.GetValueType());
            return new PointerAccessor(boxed, pointer.GetValueType());
        }

        /// <summary>
        /// Signedness changes the answer. Take 0xFFFFFFFF against 1 at 32-bit width: read unsigned,
        /// the first is larger and the result is CompareGreater. Read signed, the first is -1 and
        /// the result is CompareLess.
        /// </summary>
        public static StackValue CompareValues(StackValue left, StackValue right, bool isUnsigned)
        {
            PointerAccessor pointer = left is PointerAccessor ? (PointerAccessor)left : (PointerAccessor)right;
            int result;
            if (pointer.GetTypeCode() == TypeCode.UInt32)
            {
                if (isUnsigned)
                {
                    uint first = left.ToUInt32();
                    uint second = right.ToUInt32();
                    result = first == second ? CompareEqual : (first < second ? CompareLess : CompareGreater);
                }
                else
                {
                    int first = left.ToInt32();
                    int second = right.ToInt32();
                    result = first == second ? CompareEqual : (first < second ? CompareLess : CompareGreater);
                }
            }
            else
            {
                if (isUnsigned)
                {
                    ulong first = left.ToUInt64();
                    ulong second = right.ToUInt64();
                    result = first == second ? CompareEqual : (first < second ? CompareLess : CompareGreater);
                }
                else
                {
                    long first = left.ToInt64();
                    long second = right.ToInt64();
                    result = first == second ? CompareEqual : (first < second ? CompareLess : CompareGreater);
                }
            }
            return new Int32Value(result);
        }

        /// <summary>
        /// This and the conversions below read innerValue, not boxedValue, so they return whatever
        /// FromPointer produced.
        /// </summary>
        public override long ToInt64()
        {
            return innerValue.ToInt64();
        }

        /// <summary>
        /// Builds a new accessor over the same boxed pointer and type, and the constructor
        /// recomputes innerValue.
        /// </summary>
        public override StackValue Unwrap()
        {
            return new PointerAccessor(boxedValue, valueType);
        }

        /// <summary>
        /// Tests only whether a boxed object is held. A boxed pointer holding address zero is still
        /// an object, so it gives true.
        /// </summary>
        public override bool ToBoolean()
        {
            return boxedValue != null;
        }

        public override IntPtr ToNativeInt()
        {
            return innerValue.ToNativeInt();
        }

        public override float ToSingle()
        {
            return innerValue.ToSingle();
        }

        public override sbyte ToSByte()
        {
            return innerValue.ToSByte();
        }

        public override UIntPtr ToNativeUInt()
        {
            return innerValue.ToNativeUInt();
        }

        public override ushort ToUInt16()
        {
            return innerValue.ToUInt16();
        }

        public override object ConvertTo(Type targetType, bool isUnsigned)
        {
            return innerValue.ConvertTo(targetType, isUnsigned);
        }

        public override double ToDouble()
        {
            return innerValue.ToDouble();
        }

        public override ulong ToUInt64()
        {
            return innerValue.ToUInt64();
        }

        public override short ToInt16()
        {
            return innerValue.ToInt16();
        }

        public override byte ToByte()
        {
            return innerValue.ToByte();
        }

        public override Type GetValueType()
        {
            return valueType;
        }
    }

    private sealed partial class HandleValue : ValueBase
    {
        /// <summary>
        /// The boxed struct, or null.
        /// </summary>
        private object sourceValue;

        public override object GetValue()
        {
            return sourceValue;
        }

        /// <summary>
        /// Builds a shallow copy: a default instance of the same runtime type, then every instance
        /// field, public and non-public, copied across. Reference-typed fields end up shared with
        /// the source. A null source yields a HandleValue over null.
        /// </summary>
        public override StackValue Unwrap()
        {
            object copy = null;
            if (sourceValue != null)
            {
                Type type = sourceValue.GetType();
                FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // For a struct type this returns a boxed default. FieldInfo.SetValue writes into
                // that box, so the copy gets its fields filled in place.
                copy = Activator.CreateInstance(type);
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo field = fields[i];
                    field.SetValue(copy, field.GetValue(sourceValue));
                }
            }
            return new HandleValue(copy);
        }

        public override Type GetValueType()
        {
            // Reports the general ValueType rather than the concrete struct type held.
            return typeof(ValueType);
        }

        /// <summary>
        /// Accepts null or any boxed value type. A reference-type object throws before assignment,
        /// so the stored value is left unchanged.
        /// </summary>
        public override void SetValue(object value)
        {
            if (value != null && !(value is ValueType))
            {
                throw new ArgumentException();
            }
            sourceValue = value;
        }

        public HandleValue(object value)
        {
            sourceValue = value;
        }
    }

    private sealed class ArgumentsValue : ValueBase
    {
        private Array array;

        public ArgumentsValue(Array array)
        {
            this.array = array;
        }

        /// <summary>
        /// The new wrapper shares the same array reference, so writes to elements through either
        /// wrapper are visible through both.
        /// </summary>
        public override StackValue Unwrap()
        {
            return new ArgumentsValue(array);
        }

        public override bool ToBoolean()
        {
            return array != null;
        }

        public override object GetValue()
        {
            return array;
        }

        public override void SetValue(object value)
        {
            // Null is accepted. A non-Array object throws InvalidCastException and leaves the
            // field unchanged.
            array = (Array)value;
        }
    }

    /// <summary>
    /// Subclasses report null from IsNull unless they override it.
    /// </summary>
    private abstract class MemberValue : ValueBase
    {
        protected MemberValue()
        {
        }

        public override bool IsNull()
        {
            return true;
        }
    }

    private sealed partial class ForwardingAccessor : MemberValue
    {
        /// <summary>
        /// Every call is passed to this value. If it is null, ToBoolean returns false and the other
        /// members throw NullReferenceException.
        /// </summary>
        private StackValue innerAccessor;

        public override void SetField(FieldInfo field, object value)
        {
            innerAccessor.SetField(field, value);
        }

        public override Type GetValueType()
        {
            return innerAccessor.GetValueType();
        }

        /// <summary>
        /// Wraps the same inner value rather than unwrapping or copying it.
        /// </summary>
        public override StackValue Unwrap()
        {
            return new ForwardingAccessor(innerAccessor);
        }

        public override void SetValue(object value)
        {
            innerAccessor.SetValue(value);
        }

        public override bool ToBoolean()
        {
            return innerAccessor != null;
        }

        public override object GetValue()
        {
            return innerAccessor.GetValue();
        }

        public ForwardingAccessor(StackValue inner)
        {
            innerAccessor = inner;
        }
    }

    private sealed partial class BarrierValue : ValueBase
    {
        private StackValue inner;

        /// <summary>
        /// Each fenced read takes the inner value first and places the barrier after it. Later
        /// memory operations then cannot move ahead of the read.
        /// </summary>
        public override ulong ToUInt64()
        {
            ulong value = inner.ToUInt64();
            Thread.MemoryBarrier();
            return value;
        }

        /// <summary>
        /// Writes place the barrier first, so earlier memory operations complete before the value
        /// is stored.
        /// </summary>
        public override void SetValue(object value)
        {
            Thread.MemoryBarrier();
            inner.SetValue(value);
        }

        public override object GetValue()
        {
            object value = inner.GetValue();
            Thread.MemoryBarrier();
            return value;
        }

        public override byte ToByte()
        {
            byte value = inner.ToByte();
            Thread.MemoryBarrier();
            return value;
        }

        /// <summary>
        /// Returns itself, so the fencing stays in place when the value is used as an enum.
        /// </summary>
        public override ValueBase AsEnumValue()
        {
            return this;
        }

        /// <summary>
        /// IsNull, GetTypeCode and GetValueType delegate without any barrier.
        /// </summary>
        public override bool IsNull()
        {
            return inner.IsNull();
        }

        public override sbyte ToSByte()
        {
            sbyte value = inner.ToSByte();
            Thread.MemoryBarrier();
            return value;
        }

        public override TypeCode GetTypeCode()
        {
            return inner.GetTypeCode();
        }

        public override bool ToBoolean()
        {
            bool value = inner.ToBoolean();
            Thread.MemoryBarrier();
            return value;
        }

        public override short ToInt16()
        {
            short value = inner.ToInt16();
            Thread.MemoryBarrier();
            return value;
        }

        public override uint ToUInt32()
        {
            uint value = inner.ToUInt32();
            Thread.MemoryBarrier();
            return value;
        }

        public override float ToSingle()
        {
            float value = inner.ToSingle();
            Thread.MemoryBarrier();
            return value;
        }

        public override void SetField(FieldInfo field, object value)
        {
            Thread.MemoryBarrier();
            inner.SetField(field, value);
        }

        public override double ToDouble()
        {
            double value = inner.ToDouble();
            Thread.MemoryBarrier();
            return value;
        }

        public override Type GetValueType()
        {
            return inner.GetValueType();
        }

        public BarrierValue(StackValue inner)
        {
            this.inner = inner;
        }
    }
}

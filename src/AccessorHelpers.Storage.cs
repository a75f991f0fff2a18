/*
 * Lets an interpreter treat many kinds of runtime storage and raw values the same way, by
 * overriding GetValue, SetValue, type queries, conversions and Unwrap on the shared ValueBase and
 * MemberValue bases. The field, array-element, chain and raw-memory wrappers reach their storage
 * again on every call, so each read or write acts on the current contents. The pointer and enum
 * wrappers keep the raw value next to an Int32Value or Int64Value that holds the same bits, and
 * most numeric conversions are handed to that inner wrapper. Their SetValue replaces both fields
 * together so the two stay in step, while Unwrap builds a fresh wrapper over the same target or
 * value.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

public partial class AccessorHelpers
{
    private sealed partial class BarrierValue : ValueBase
    {
        /// <summary>
        /// Reads the wrapped value first and only then issues a full fence, so memory operations
        /// the interpreter performs afterwards cannot be moved ahead of this load. The 64-bit and
        /// UInt16 reads below follow the same order.
        /// </summary>
        public override int ToInt32()
        {
            int result = inner.ToInt32();
            Thread.MemoryBarrier();
            return result;
        }

        /// <summary>
        /// Throws instead of copying, so any code path that unwraps values must not receive this
        /// wrapper.
        /// </summary>
        public override StackValue Unwrap()
        {
            throw new InvalidOperationException();
        }

        public override long ToInt64()
        {
            long result = inner.ToInt64();
            Thread.MemoryBarrier();
            return result;
        }

        public override ushort ToUInt16()
        {
            ushort result = inner.ToUInt16();
            Thread.MemoryBarrier();
            return result;
        }
    }

    private sealed partial class AccessorChain : MemberValue
    {
        private StackValue second;
        private StackValue first;

        /// <summary>
        /// Builds a new chain over the same two values, so the copy still writes through to both.
        /// </summary>
        public override StackValue Unwrap()
        {
            return new AccessorChain(this.first, this.second);
        }

        public override object GetValue()
        {
            return this.first.GetValue();
        }

        public override Type GetValueType()
        {
            return this.first.GetValueType();
        }

        /// <summary>
        /// Writes into the first target, reads the stored result back, and copies that into the
        /// second target. The second target therefore gets the value as the first one kept it.
        /// Swapping the two steps would hand the second target the old value.
        /// </summary>
        public override void SetValue(object value)
        {
            this.first.SetValue(value);
            this.second.SetValue(this.first.GetValue());
        }

        /// <summary>
        /// True whenever the first link exists, even if the value that link holds is null.
        /// </summary>
        public override bool ToBoolean()
        {
            return this.first != null;
        }

        public AccessorChain(StackValue first, StackValue second)
        {
            this.first = first;
            this.second = second;
        }
    }

    private sealed partial class FieldAccessor : MemberValue
    {
        private StackValue source;
        private FieldInfo field;

        public override Type GetValueType()
        {
            return this.field.FieldType;
        }

        /// <summary>
        /// When the source is a pointer and the field belongs to a struct, Marshal.PtrToStructure
        /// copies the struct out of native memory before the field is read. Otherwise the source's
        /// boxed value is used. The result reflects memory as it was at the moment of this call.
        /// </summary>
        public override object GetValue()
        {
            object target;
            if (this.source.GetValueType().IsPointer && this.field.DeclaringType.IsValueType)
            {
                target = Marshal.PtrToStructure(this.source.ToNativeInt(), this.field.DeclaringType);
            }
            else
            {
                target = this.source.GetValue();
            }
            return this.field.GetValue(target);
        }

        /// <summary>
        /// Hands the write to the source, so a source holding a boxed struct can store the changed
        /// copy back into its own storage, as ArrayElementAccessor.SetField does.
        /// </summary>
        public override void SetValue(object value)
        {
            this.source.SetField(this.field, value);
        }

        public override StackValue Unwrap()
        {
            return new FieldAccessor(this.field, this.source);
        }

        public FieldAccessor(FieldInfo field, StackValue source)
        {
            this.field = field;
            this.source = source;
        }
    }

    private sealed class ArrayElementAccessor : MemberValue
    {
        private int index;
        private Array array;

        public override Type GetValueType()
        {
            return this.array.GetType().GetElementType();
        }

        /// <summary>
        /// Array.SetValue does no numeric widening or narrowing, so the value is first converted to
        /// the exact primitive element type. For example, an Int32 5 stored into a byte[] becomes
        /// (byte)5. Convert throws OverflowException when the value is out of range, such as 300
        /// into a byte[]. Element types not listed here, such as float, double, bool or reference
        /// types, pass through unconverted.
        /// </summary>
        public override void SetValue(object value)
        {
            switch (Type.GetTypeCode(this.array.GetType().GetElementType()))
            {
                case TypeCode.Char:
                    value = Convert.ToChar(value);
                    break;
                case TypeCode.SByte:
                    value = Convert.ToSByte(value);
                    break;
                case TypeCode.Byte:
                    value = Convert.ToByte(value);
                    break;
                case TypeCode.Int16:
                    value = Convert.ToInt16(value);
                    break;
                case TypeCode.UInt16:
                    value = Convert.ToUInt16(value);
                    break;
                case TypeCode.Int32:
                    value = Convert.ToInt32(value);
                    break;
                case TypeCode.UInt32:
                    value = Convert.ToUInt32(value);
                    break;
                case TypeCode.Int64:
                    value = Convert.ToInt64(value);
                    break;
                case TypeCode.UInt64:
                    value = Convert.ToUInt64(value);
                    break;
            }
            // Uses a single index, so an index outside the array's bounds makes Array.SetValue
            // throw.
            this.array.SetValue(value, this.index);
        }

        public override StackValue Unwrap()
        {
            return new ArrayElementAccessor(this.array, this.index);
        }

        public override object GetValue()
        {
            return this.array.GetValue(this.index);
        }

        /// <summary>
        /// For a struct element, GetValue returns a boxed copy. The field is set on that box, and
        /// the box is then written back into the array, because without the write-back the change
        /// would be lost. Reference-type elements are changed in place and need no write-back.
        /// </summary>
        public override void SetField(FieldInfo field, object value)
        {
            object target = GetValue();
            field.SetValue(target, value);
            if (target is ValueType)
            {
                SetValue(target);
            }
        }

        public ArrayElementAccessor(Array array, int index)
        {
            this.array = array;
            this.index = index;
        }
    }

    private sealed partial class MethodBaseValue : ValueBase
    {
        private MethodBase method;

        /// <summary>
        /// A non-MethodBase value fails the cast with InvalidCastException. Null is accepted, and
        /// it makes ToBoolean return false.
        /// </summary>
        public override void SetValue(object value)
        {
            this.method = (MethodBase)value;
        }

        public override StackValue Unwrap()
        {
            return new MethodBaseValue(this.method);
        }

        public override Type GetValueType()
        {
            return typeof(MethodBase);
        }

        public override object GetValue()
        {
            return this.method;
        }

        /// <summary>
        /// Turns the method's runtime handle into its native entry address. This dereferences the
        /// method, so a null method throws here.
        /// </summary>
        public override IntPtr ToNativeInt()
        {
            return this.method.MethodHandle.GetFunctionPointer();
        }

        public override bool ToBoolean()
        {
            return this.method != null;
        }

        public MethodBaseValue(MethodBase method)
        {
            this.method = method;
        }
    }

    /// <summary>
    /// Keeps a native address together with an integer wrapper sized to the process, so integer and
    /// floating conversions treat the pointer as a plain number.
    /// </summary>
    private sealed class NativePointerValue : ValueBase
    {
        private StackValue inner;
        private IntPtr address;

        public override double ToDouble()
        {
            return this.inner.ToDouble();
        }

        /// <summary>
        /// Returns the boxed IntPtr rather than the inner integer, so reflection callers receive
        /// the pointer type itself.
        /// </summary>
        public override object GetValue()
        {
            return this.address;
        }

        public override byte ToByte()
        {
            return this.inner.ToByte();
        }

        /// <summary>
        /// Reports whatever type code the integer wrapper reports, not one for IntPtr.
        /// </summary>
        public override TypeCode GetTypeCode()
        {
            return this.inner.GetTypeCode();
        }

        public override unsafe void* ToPointer()
        {
            return this.address.ToPointer();
        }

        public override Type GetValueType()
        {
            return typeof(IntPtr);
        }

        public override long ToInt64()
        {
            return this.inner.ToInt64();
        }

        public override int ToInt32()
        {
            return this.inner.ToInt32();
        }

        /// <summary>
        /// The unboxing cast needs an exact IntPtr, so a boxed int throws InvalidCastException. The
        /// inner wrapper is rebuilt right after, so later conversions match the new address.
        /// </summary>
        public override void SetValue(object value)
        {
            this.address = (IntPtr)value;
            this.inner = WrapAddress(this.address);
        }

        /// <summary>
        /// A zero address counts as false and any other address counts as true.
        /// </summary>
        public override bool ToBoolean()
        {
            return this.address != IntPtr.Zero;
        }

        public override UIntPtr ToNativeUInt()
        {
            return this.inner.ToNativeUInt();
        }

        public override StackValue Unwrap()
        {
            return new NativePointerValue(this.address);
        }

        public override object ConvertTo(Type type, bool isUnsigned)
        {
            return this.inner.ConvertTo(type, isUnsigned);
        }

        public override short ToInt16()
        {
            return this.inner.ToInt16();
        }

        public override ushort ToUInt16()
        {
            return this.inner.ToUInt16();
        }

        public override float ToSingle()
        {
            return this.inner.ToSingle();
        }

        public override sbyte ToSByte()
        {
            return this.inner.ToSByte();
        }

        public override IntPtr ToNativeInt()
        {
            return this.address;
        }

        /// <summary>
        /// IntPtr.Size is 4 only in a 32-bit process, where ToInt32 cannot overflow. Otherwise
        /// ToInt64 is used. For example, address 0x1000 in a 64-bit process becomes
        /// Int64Value(4096).
        /// </summary>
        private static StackValue WrapAddress(IntPtr pointer)
        {
            if (IntPtr.Size == 4)
            {
                return new Int32Value(pointer.ToInt32());
            }
            return new Int64Value(pointer.ToInt64());
        }

        public override uint ToUInt32()
        {
            return this.inner.ToUInt32();
        }

        public override ulong ToUInt64()
        {
            return this.inner.ToUInt64();
        }

        public NativePointerValue(IntPtr address)
        {
            this.address = address;
            this.inner = WrapAddress(this.address);
        }
    }

    private sealed partial class UnsignedPointerValue : ValueBase
    {
        private StackValue inner;
        private UIntPtr address;

        public override long ToInt64()
        {
            return this.inner.ToInt64();
        }

        public override byte ToByte()
        {
            return this.inner.ToByte();
        }

        /// <summary>
        /// A zero address counts as false and any other address counts as true.
        /// </summary>
        public override bool ToBoolean()
        {
            return this.address != UIntPtr.Zero;
        }

        public override uint ToUInt32()
        {
            return this.inner.ToUInt32();
        }

        public override sbyte ToSByte()
        {
            return this.inner.ToSByte();
        }

        public override unsafe void* ToPointer()
        {
            return this.address.ToPointer();
        }

        /// <summary>
        /// The unsigned bits are reinterpreted as signed in the default unchecked context. For
        /// example, 0xFFFFFFFF in a 32-bit process is stored as Int32Value(-1), and the 64-bit
        /// branch behaves the same way for the top bit.
        /// </summary>
        private static StackValue WrapUnsigned(UIntPtr pointer)
        {
            if (IntPtr.Size == 4)
            {
                return new Int32Value((int)pointer.ToUInt32());
            }
            return new Int64Value((long)pointer.ToUInt64());
        }

        public override ushort ToUInt16()
        {
            return this.inner.ToUInt16();
        }

        public override object ConvertTo(Type type, bool isUnsigned)
        {
            return this.inner.ConvertTo(type, isUnsigned);
        }

        public override TypeCode GetTypeCode()
        {
            return this.inner.GetTypeCode();
        }

        public override UIntPtr ToNativeUInt()
        {
            return this.address;
        }

        /// <summary>
        /// The signed form comes from the reinterpreted inner integer, not from the unsigned
        /// address.
        /// </summary>
        public override IntPtr ToNativeInt()
        {
            return this.inner.ToNativeInt();
        }

        public override StackValue Unwrap()
        {
            return new UnsignedPointerValue(this.address);
        }

        public override float ToSingle()
        {
            return this.inner.ToSingle();
        }

        public override ulong ToUInt64()
        {
            return this.inner.ToUInt64();
        }

        public override short ToInt16()
        {
            return this.inner.ToInt16();
        }

        public override int ToInt32()
        {
            return this.inner.ToInt32();
        }

        public override Type GetValueType()
        {
            return typeof(UIntPtr);
        }

        public override double ToDouble()
        {
            return this.inner.ToDouble();
        }

        /// <summary>
        /// The unboxing cast needs an exact UIntPtr, and the inner wrapper is rebuilt so it holds
        /// the same bits.
        /// </summary>
        public override void SetValue(object value)
        {
            this.address = (UIntPtr)value;
            this.inner = WrapUnsigned(this.address);
        }

        public override object GetValue()
        {
            return this.address;
        }

        public UnsignedPointerValue(UIntPtr address)
        {
            this.address = address;
            this.inner = WrapUnsigned(this.address);
        }
    }

    private sealed partial class EnumValue : ValueBase
    {
        private StackValue inner;
        private Enum enumValue;

        public override byte ToByte()
        {
            return this.inner.ToByte();
        }

        /// <summary>
        /// Picks the width from the process bitness. In a 32-bit process the uint widens to ulong
        /// before the UIntPtr is built. Both branches go through this object's conversions, which
        /// delegate to the inner wrapper.
        /// </summary>
        public override UIntPtr ToNativeUInt()
        {
            ulong value;
            if (IntPtr.Size == 4)
            {
                value = this.ToUInt32();
            }
            else
            {
                value = ToUInt64();
            }
            return new UIntPtr(value);
        }

        public override double ToDouble()
        {
            return this.inner.ToDouble();
        }

        public override long ToInt64()
        {
            return this.inner.ToInt64();
        }

        public override float ToSingle()
        {
            return this.inner.ToSingle();
        }

        /// <summary>
        /// In a 32-bit process the int is sign-extended to long. For example, an enum value of -1
        /// yields IntPtr -1 in either bitness.
        /// </summary>
        public override IntPtr ToNativeInt()
        {
            long value;
            if (IntPtr.Size == 4)
            {
                value = ToInt32();
            }
            else
            {
                value = ToInt64();
            }
            return new IntPtr(value);
        }

        public override ulong ToUInt64()
        {
            return this.inner.ToUInt64();
        }

        /// <summary>
        /// Null is rejected before the cast, and a value that is not an enum fails the cast with
        /// InvalidCastException. The inner wrapper is then rebuilt from the new enum.
        /// </summary>
        public override void SetValue(object value)
        {
            if (value == null)
            {
                throw new ArgumentException();
            }
            this.enumValue = (Enum)value;
            this.inner = WrapEnum(this.enumValue);
        }

        /// <summary>
        /// Goes through the integer wrapper, so the unsigned form is that of the underlying number
        /// rather than the enum.
        /// </summary>
        public override StackValue ToUnsigned()
        {
            return this.inner.ToUnsigned();
        }

        public override uint ToUInt32()
        {
            return this.inner.ToUInt32();
        }

        /// <summary>
        /// Returns the concrete enum type, not its underlying integer type.
        /// </summary>
        public override Type GetValueType()
        {
            return this.enumValue.GetType();
        }

        public override int ToInt32()
        {
            return this.inner.ToInt32();
        }

        public override ushort ToUInt16()
        {
            return this.inner.ToUInt16();
        }

        public override short ToInt16()
        {
            return this.inner.ToInt16();
        }

        public override TypeCode GetTypeCode()
        {
            return this.inner.GetTypeCode();
        }

        /// <summary>
        /// Enum.GetTypeCode gives the code of the underlying integer type. Unsigned types of up to
        /// 32 bits go through ToUInt32 and are then reinterpreted as int, so a uint-backed value of
        /// 0xFFFFFFFF is stored as -1, while byte and ushort values keep their sign. UInt64 is
        /// reinterpreted as long in the same way. Any other type code throws
        /// InvalidOperationException.
        /// </summary>
        private static StackValue WrapEnum(Enum value)
        {
            switch (value.GetTypeCode())
            {
                case TypeCode.Byte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                    return new Int32Value((int)Convert.ToUInt32(value));
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                    return new Int32Value(Convert.ToInt32(value));
                case TypeCode.UInt64:
                    return new Int64Value((long)Convert.ToUInt64(value));
                case TypeCode.Int64:
                    return new Int64Value(Convert.ToInt64(value));
                default:
                    throw new InvalidOperationException();
            }
        }

        public override object GetValue()
        {
            return this.enumValue;
        }

        public override StackValue Unwrap()
        {
            return new EnumValue(this.enumValue);
        }

        public override sbyte ToSByte()
        {
            return this.inner.ToSByte();
        }

        public override object ConvertTo(Type type, bool isUnsigned)
        {
            return this.inner.ConvertTo(type, isUnsigned);
        }

        public EnumValue(Enum value)
        {
            this.enumValue = value;
            this.inner = WrapEnum(this.enumValue);
        }
    }

    private sealed partial class MemoryValue : MemberValue
    {
        private Type valueType;
        private IntPtr address;

        /// <summary>
        /// Each conversion reads straight from the address when it is called, with nothing cached,
        /// so repeated calls can see different values if the memory changes.
        /// </summary>
        public override int ToInt32()
        {
            return Marshal.ReadInt32(this.address);
        }

        public override long ToInt64()
        {
            return Marshal.ReadInt64(this.address);
        }

        public override object GetValue()
        {
            return Marshal.PtrToStructure(this.address, this.valueType);
        }

        /// <summary>
        /// The copy points at the same address, so it reads the same memory.
        /// </summary>
        public override StackValue Unwrap()
        {
            return new MemoryValue(this.address, this.valueType);
        }

        /// <summary>
        /// Unsigned reads reinterpret the same bits, so a stored -1 reads back as 4294967295.
        /// </summary>
        public override uint ToUInt32()
        {
            return (uint)Marshal.ReadInt32(this.address);
        }

        public override ulong ToUInt64()
        {
            return (ulong)Marshal.ReadInt64(this.address);
        }

        /// <summary>
        /// Reads four bytes as an int and reinterprets them through a byte array. BitConverter uses
        /// the machine's byte order in both steps, so the float keeps exactly the stored bit
        /// pattern.
        /// </summary>
        public override float ToSingle()
        {
            int bits = Marshal.ReadInt32(this.address);
            byte[] data = BitConverter.GetBytes(bits);
            return BitConverter.ToSingle(data, 0);
        }

        /// <summary>
        /// Returns Empty whatever the stored valueType is, so callers cannot learn the memory's
        /// type from here.
        /// </summary>
        public override TypeCode GetTypeCode()
        {
            return TypeCode.Empty;
        }

        public override short ToInt16()
        {
            return Marshal.ReadInt16(this.address);
        }

        public override ushort ToUInt16()
        {
            return (ushort)Marshal.ReadInt16(this.address);
        }

        /// <summary>
        /// Reads one 16-bit code unit and casts it to char without any encoding step.
        /// </summary>
        public override char ToChar()
        {
            return (char)Marshal.ReadInt16(this.address);
        }

        public MemoryValue(IntPtr address, Type valueType)
        {
            this.address = address;
            this.valueType = valueType;
        }
    }
}

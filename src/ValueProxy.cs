/*
 * Implements several ValueProxy value representations, each deriving from ValueBase and exposing
 * its held object through GetObject, SetValue, Clone and GetValueType. PointerValue keeps a boxed
 * unmanaged pointer together with an integer copy of its address sized to the process, so the
 * numeric getters and the static Add, Subtract and Compare helpers work on the raw address.
 * ClonedObjectValue holds a value type and copies it field by field when cloned, while ArrayValue
 * holds an array reference. WrappedValue and SynchronizedValue forward to an inner IValue; the
 * first reports itself terminal, the second puts full memory barriers around its reads and writes.
 */
using System;
using System.Reflection;
using System.Threading;

public partial class ValueProxy
{
    #region representation
    private sealed partial class PointerValue : ValueProxy.ValueBase
    {
        /// <summary>
        /// Subtracts the two operands as plain addresses and boxes the difference as a new pointer
        /// of the pointer operand's type, at the width of the current process.
        /// </summary>
        public static unsafe IValue Subtract(IValue left, IValue right, bool checkOverflow, bool isUnsigned)
        {
            // Whichever operand is a PointerValue supplies the width and the pointer type; if left
            // is not one, right is cast, and the cast throws InvalidCastException when neither is.
            PointerValue pointer = left is PointerValue ? (PointerValue)left : (PointerValue)right;
            System.IntPtr address;
            // GetTypeCode reports UInt32 only when IntPtr.Size is 4, so this branch is the 32-bit
            // process path.
            if (pointer.GetTypeCode() == System.TypeCode.UInt32)
            {
                if (isUnsigned)
                {
                    uint first = left.GetUInt32();
                    uint second = right.GetUInt32();
                    // Unsigned example: 3 - 5 throws OverflowException when checkOverflow is set,
                    // otherwise it wraps to 0xFFFFFFFE, which the unchecked cast turns into the
                    // int -2.
                    address = new System.IntPtr(unchecked((int)(checkOverflow ? checked(first - second) : first - second)));
                }
                else
                {
                    int first = left.GetInt32();
                    int second = right.GetInt32();
                    // Signed example: int.MaxValue - (-1) throws under checkOverflow and wraps to
                    // int.MinValue without it.
                    address = new System.IntPtr(checkOverflow ? checked(first - second) : unchecked(first - second));
                }
            }
            else if (isUnsigned)
            {
                ulong first = left.GetUInt64();
                ulong second = right.GetUInt64();
                // The unsigned 64-bit difference is reinterpreted as a long bit for bit, since
                // IntPtr takes a signed value.
                address = new System.IntPtr(unchecked((long)(checkOverflow ? checked(first - second) : first - second)));
            }
            else
            {
                long first = left.GetInt64();
                long second = right.GetInt64();
                address = new System.IntPtr(checkOverflow ? checked(first - second) : unchecked(first - second));
            }
            // The integer operand adds only its value; the result is re-boxed with the pointer
            // operand's type, so pointer arithmetic keeps that operand's pointer type.
            return new PointerValue(System.Reflection.Pointer.Box(address.ToPointer(), pointer.GetValueType()), pointer.GetValueType());
        }
        /// <summary>
        /// The numeric getters read the integer copy that FromPointer builds from the address, so
        /// they return the address itself, not the data it points to.
        /// </summary>
        public override int GetInt32()
        {
            return this.cam.GetInt32();
        }
        public override System.UIntPtr GetUIntPtr()
        {
            return this.cam.GetUIntPtr();
        }
        public override object ConvertTo(System.Type type, bool flag)
        {
            return this.cam.ConvertTo(type, flag);
        }
        public override double GetDouble()
        {
            return this.cam.GetDouble();
        }
        public override ulong GetUInt64()
        {
            return this.cam.GetUInt64();
        }
        public override uint GetUInt32()
        {
            return this.cam.GetUInt32();
        }
        /// <summary>
        /// The boxed pointer and its integer copy are replaced together, which keeps GetObject and
        /// the numeric getters in step.
        /// </summary>
        public override void SetValue(object value)
        {
            this.cao = value;
            this.cam = FromPointer(value);
        }
        /// <summary>
        /// Compares the two addresses at process width and wraps a code in an IntValue: 4 when
        /// equal, 16 when left is greater, 1 otherwise.
        /// </summary>
        public static IValue Compare(IValue left, IValue right, bool isUnsigned)
        {
            PointerValue pointer = left is PointerValue ? (PointerValue)left : (PointerValue)right;
            int result;
            if (pointer.GetTypeCode() == System.TypeCode.UInt32)
            {
                if (isUnsigned) {
                    uint first = left.GetUInt32();
                    uint second = right.GetUInt32();
                    // Example: unsigned 8 against 3 yields 16, 3 against 8 yields 1, and 5 against
                    // 5 yields 4.
                    result = first == second ? 4 : (first > second ? 16 : 1);
                } else {
                    int first = left.GetInt32();
                    int second = right.GetInt32();
                    result = first == second ? 4 : (first > second ? 16 : 1);
                }
            }
            else
            {
                if (isUnsigned) {
                    ulong first = left.GetUInt64();
                    ulong second = right.GetUInt64();
                    result = first == second ? 4 : (first > second ? 16 : 1);
                } else {
                    long first = left.GetInt64();
                    long second = right.GetInt64();
                    result = first == second ? 4 : (first > second ? 16 : 1);
                }
            }
            return new ValueProxy.IntValue(result);
        }
        /// <summary>
        /// Depends only on the process pointer size, not on the stored address, so a null pointer
        /// still reports a width.
        /// </summary>
        public override System.TypeCode GetTypeCode()
        {
            if (System.IntPtr.Size == 4)
            {
                return System.TypeCode.UInt32;
            } else
            {
                return System.TypeCode.UInt64;
            }
        }
        public override ushort GetUInt16()
        {
            return this.cam.GetUInt16();
        }
        public override System.IntPtr GetIntPtr()
        {
            return this.cam.GetIntPtr();
        }
        /// <summary>
        /// A null boxed pointer counts as no value, even though FromPointer maps it to address
        /// zero.
        /// </summary>
        public override bool HasValue()
        {
            return this.cao != null;
        }
        public override float GetSingle()
        {
            return this.cam.GetSingle();
        }
        public override System.Type GetValueType()
        {
            return this.can;
        }
        /// <summary>
        /// Adds the operands as addresses, like Subtract; for example unsigned 0xFFFFFFFF + 1
        /// throws under checkOverflow and otherwise wraps to address zero.
        /// </summary>
        public static unsafe IValue Add(IValue left, IValue right, bool checkOverflow, bool isUnsigned)
        {
            PointerValue pointer = left is PointerValue ? (PointerValue)left : (PointerValue)right;
            System.IntPtr address;
            if (pointer.GetTypeCode() == System.TypeCode.UInt32)
            {
                if (isUnsigned)
                {
                    uint first = left.GetUInt32();
                    uint second = right.GetUInt32();
                    address = new System.IntPtr(unchecked((int)(checkOverflow ? checked(first + second) : first + second)));
                }
                else
                {
                    int first = left.GetInt32();
                    int second = right.GetInt32();
                    address = new System.IntPtr(checkOverflow ? checked(first + second) : unchecked(first + second));
                }
            }
            else if (isUnsigned)
            {
                ulong first = left.GetUInt64();
                ulong second = right.GetUInt64();
                address = new System.IntPtr(unchecked((long)(checkOverflow ? checked(first + second) : first + second)));
            }
            else
            {
                long first = left.GetInt64();
                long second = right.GetInt64();
                address = new System.IntPtr(checkOverflow ? checked(first + second) : unchecked(first + second));
            }
            return new PointerValue(System.Reflection.Pointer.Box(address.ToPointer(), pointer.GetValueType()), pointer.GetValueType());
        }
        /// <summary>
        /// Unboxes the stored pointer, returning null when nothing is stored.
        /// </summary>
        public override unsafe void* GetPointer()
        {
            return this.cao == null ? null : System.Reflection.Pointer.Unbox(this.cao);
        }
        /// <summary>
        /// The new wrapper gets the same boxed pointer and type, so both refer to the same address.
        /// </summary>
        public override IValue Clone()
        {
            return new PointerValue(this.cao, this.can);
        }
        /// <summary>
        /// Builds the integer copy of an address, mapping a null box to zero and choosing IntValue
        /// or LongValue from IntPtr.Size.
        /// </summary>
        private static unsafe IValue FromPointer(object boxed)
        {
            System.IntPtr address;
            if (boxed != null)
            {
                address = new System.IntPtr(System.Reflection.Pointer.Unbox(boxed));
            }
            else
            {
                address = System.IntPtr.Zero;
            }
            if (System.IntPtr.Size == 4) {
                int value32 = address.ToInt32();
                return new ValueProxy.IntValue(value32);
            } else {
                long value64 = address.ToInt64();
                return new ValueProxy.LongValue(value64);
            }
        }
        public override byte GetByte()
        {
            return this.cam.GetByte();
        }
        public override short GetInt16()
        {
            return this.cam.GetInt16();
        }
        public override object GetObject()
        {
            return this.cao;
        }
        public override sbyte GetSByte()
        {
            return this.cam.GetSByte();
        }
        public override long GetInt64()
        {
            return this.cam.GetInt64();
        }
    }
    private sealed partial class ClonedObjectValue : ValueProxy.ValueBase
    {
        /// <summary>
        /// Returns the held boxed value type itself, not a copy; only Clone produces a separate
        /// instance.
        /// </summary>
        public override object GetObject()
        {
            return this.instance;
        }
        public override System.Type GetValueType()
        {
            // Reports System.ValueType rather than the runtime type of the held instance.
            return typeof(System.ValueType);
        }
        public override void SetValue(object value)
        {
            // Only null or a boxed value type is accepted; any reference-type object throws
            // ArgumentException.
            if (value != null && !(value is System.ValueType))
            {
                throw new System.ArgumentException();
            }
            this.instance = value;
        }
        /// <summary>
        /// Makes a field-by-field copy: a fresh instance of the same type gets every public and
        /// non-public instance field of the original.
        /// </summary>
        public override IValue Clone()
        {
            if (instance == null) return new ClonedObjectValue(null);
            System.Type type = this.instance.GetType();
            System.Reflection.FieldInfo[] fields = type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            // Activator.CreateInstance on a value type gives its default, all-zero instance, which
            // the loop then fills in.
            object copy = System.Activator.CreateInstance(type);
            for (int index = 0; index < fields.Length; index++)
            {
                System.Reflection.FieldInfo field = fields[index];
                // Reference-typed fields copy only the reference, so both copies share whatever
                // objects those fields point to.
                field.SetValue(copy, field.GetValue(instance));
            }
            return new ClonedObjectValue(copy);
        }
        private object instance;
    }
    private sealed partial class ArrayValue : ValueProxy.ValueBase
    {
        public override object GetObject()
        {
            return array;
        }
        public override bool HasValue()
        {
            return array != null;
        }
        /// <summary>
        /// The new wrapper receives the same array reference, so element changes made through
        /// either one are seen by both.
        /// </summary>
        public override IValue Clone()
        {
            return new ArrayValue(array);
        }
        public override System.Type GetValueType()
        {
            return typeof(System.Array);
        }
        public override void SetValue(object value)
        {
            // A non-array argument fails the cast with InvalidCastException; null is accepted and
            // makes HasValue false.
            this.array = (System.Array)value;
        }
        private System.Array array;
    }
    private abstract class TerminalValue : ValueProxy.ValueBase
    {
        /// <summary>
        /// Subclasses of TerminalValue always report themselves terminal; WrappedValue gets that
        /// status this way.
        /// </summary>
        public override bool IsTerminal()
        {
            return true;
        }
        protected TerminalValue() : base()
        {
            ;
        }
    }
    private sealed partial class WrappedValue : ValueProxy.TerminalValue
    {
        /// <summary>
        /// Checks only that an inner value exists, not whether that inner value holds anything.
        /// </summary>
        public override bool HasValue()
        {
            return this.inner != null;
        }
        public override System.Type GetValueType()
        {
            return this.inner.GetValueType();
        }
        public override void SetValue(object value)
        {
            this.inner.SetValue(value);
        }
        public override IValue Clone()
        {
            // The clone shares the same inner value, so SetValue on either wrapper changes what
            // both return.
            return new WrappedValue(inner);
        }
        public override object GetObject()
        {
            return this.inner.GetObject();
        }
        public override void SetField(System.Reflection.FieldInfo field, object value)
        {
            this.inner.SetField(field, value);
        }
        private IValue inner;
    }
    private sealed partial class SynchronizedValue : ValueProxy.ValueBase
    {
        /// <summary>
        /// Terminal status comes from the inner value, so this wrapper does not change it.
        /// </summary>
        public override bool IsTerminal()
        {
            return this.inner.IsTerminal();
        }
        public override void SetValue(object value)
        {
            // The full fence before the write keeps earlier memory operations from being reordered
            // after it.
            System.Threading.Thread.MemoryBarrier();
            this.inner.SetValue(value);
        }
        public override object GetObject()
        {
            object result = this.inner.GetObject();
            // The fence after the read keeps later memory operations from moving ahead of it, so
            // the value seen is current as of this call.
            System.Threading.Thread.MemoryBarrier();
            return result;
        }
        /// <summary>
        /// Returns the wrapper itself rather than the inner value, so callers working through
        /// ValueBase still go through the barriers.
        /// </summary>
        public override ValueBase AsBase()
        {
            return this;
        }
        public override System.Type GetValueType()
        {
            return this.inner.GetValueType();
        }
        public override short GetInt16()
        {
            short result = this.inner.GetInt16();
            System.Threading.Thread.MemoryBarrier();
            return result;
        }
        public override byte GetByte()
        {
            byte result = this.inner.GetByte();
            System.Threading.Thread.MemoryBarrier();
            return result;
        }
        public override void SetField(System.Reflection.FieldInfo field, object value)
        {
            // The loop body runs exactly once: a fence, then the forwarded field write.
            do
            {
                System.Threading.Thread.MemoryBarrier();
                this.inner.SetField(field, value);
                break;
            } while (false);
        }
        private IValue inner;
    }
    #endregion
}

/*
 * Tests for the accessor wrappers: pointer arithmetic and comparison, field and array-element
 * access, chained and forwarding accessors, and the enum, raw-memory and barrier holders. Where a
 * wrapper sits over a live object, array or unmanaged block, the facts check both its readings and
 * the storage underneath, so each write is seen from both sides. Unmanaged blocks are freed in
 * finally, so a failing assertion does not leak them.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

public partial class AccessorHelpers
{
    public class PointerAccessorTests
    {
        /// <summary>
        /// Nothing is allocated behind the boxed address, so it serves for arithmetic and
        /// comparison, not for reading the int it points at.
        /// </summary>
        private static unsafe StackValue IntPointer(long address)
        {
            return new PointerAccessor(Pointer.Box((void*)address, typeof(int*)), typeof(int*));
        }

        [Fact]
        public void OffsetAndSubtractReboxWithThePointerType()
        {
            // The pointer may be either operand, and the count is added in bytes, not scaled by
            // sizeof(int): 0x1000 + 0x20 gives 0x1020, reboxed as int*.
            StackValue moved = PointerAccessor.OffsetPointer(new Int64Value(0x20), IntPointer(0x1000), false, false);
            Assert.Equal(0x1020L, moved.ToInt64());
            Assert.Equal(typeof(int*), moved.GetValueType());
            Assert.IsType<Pointer>(moved.GetValue());
            Assert.Equal(0xFE0L, PointerAccessor.SubtractPointers(IntPointer(0x1000), new Int64Value(0x20), false, false).ToInt64());
        }

        [Fact]
        public void CheckedUnsignedArithmeticThrowsOnWrap()
        {
            // The third argument turns on checking and the fourth reads operands as unsigned.
            // 0x1000 plus ulong.MaxValue passes 2^64 and 0x10 - 0x20 drops below zero, so both
            // throw, while the unchecked 0x10 - 0x20 gives -16.
            Assert.Throws<OverflowException>(() => PointerAccessor.OffsetPointer(IntPointer(0x1000), new UInt64Value(ulong.MaxValue), true, true));
            Assert.Throws<OverflowException>(() => PointerAccessor.SubtractPointers(IntPointer(0x10), new Int64Value(0x20), true, true));
            Assert.Equal(-16L, PointerAccessor.SubtractPointers(IntPointer(0x10), new Int64Value(0x20), false, true).ToInt64());
        }

        [Fact]
        public void CompareValuesDependsOnSignedness()
        {
            Assert.Equal(4, PointerAccessor.CompareValues(IntPointer(0x1000), new Int64Value(0x1000), false).GetValue());
            // Signed, -1 is below address 1 and gives 64 (less); with the unsigned flag, -1 reads
            // as 2^64-1 and gives 32 (greater).
            Assert.Equal(64, PointerAccessor.CompareValues(new Int64Value(-1), IntPointer(1), false).GetValue());
            Assert.Equal(32, PointerAccessor.CompareValues(new Int64Value(-1), IntPointer(1), true).GetValue());
        }

        [Fact]
        public void NeitherOperandAPointerThrows()
        {
            // At least one operand must be a pointer; two integers make both OffsetPointer and
            // CompareValues throw InvalidCastException.
            Assert.Throws<InvalidCastException>(() => PointerAccessor.OffsetPointer(new Int64Value(1), new Int64Value(2), false, false));
            Assert.Throws<InvalidCastException>(() => PointerAccessor.CompareValues(new Int64Value(1), new Int64Value(2), false));
        }

        [Fact]
        public unsafe void NullPointerBoxIsStillTrue()
        {
            // A box around address 0 still reads as true; after SetValue(null) the accessor yields
            // a null pointer and reads 0 as a number.
            Assert.True(IntPointer(0).ToBoolean());
            StackValue pointer = IntPointer(0x1000);
            pointer.SetValue(null);
            Assert.True(pointer.ToPointer() == null);
            Assert.Equal(0L, pointer.ToInt64());
        }
    }

    public class FieldAndElementTests
    {
        private class Box
        {
            public int Count;
        }

        private struct Pair
        {
            public int A;
            public int B;
        }

        [Fact]
        public void FieldAccessorReadsAndWritesThroughAnObjectValue()
        {
            Box box = new Box();
            // With a reference object the write lands in the object itself, and Unwrap returns a
            // value that reads the field's current 5.
            StackValue count = new FieldAccessor(typeof(Box).GetField("Count"), new ObjectValue(box));
            count.SetValue(5);
            Assert.Equal(5, box.Count);
            Assert.Equal(5, count.Unwrap().GetValue());
            Assert.Equal(typeof(int), count.GetValueType());
            Assert.True(count.IsNull());
        }

        [Fact]
        public void StructFieldWriteInsideAnArrayElementIsKept()
        {
            Pair[] pairs = new Pair[2];
            // Pair is a struct, so the write must go back into slot 1 of the array; a write to a
            // boxed copy of the element would leave pairs[1].B at 0.
            StackValue field = new FieldAccessor(typeof(Pair).GetField("B"), new ArrayElementAccessor(pairs, 1));
            field.SetValue(9);
            Assert.Equal(9, pairs[1].B);
            Assert.Equal(9, field.GetValue());
        }

        [Fact]
        public unsafe void FieldAccessorReadsAStructBehindAPointer()
        {
            IntPtr memory = Marshal.AllocHGlobal(sizeof(Pair));
            try
            {
                // fDeleteOld is false because the fresh block holds no earlier structure to
                // release. The FieldAccessor then reads B, which is 2, through the Pair* pointer.
                Marshal.StructureToPtr(new Pair { A = 1, B = 2 }, memory, false);
                StackValue pointer = new PointerAccessor(Pointer.Box((void*)memory, typeof(Pair*)), typeof(Pair*));
                Assert.Equal(2, new FieldAccessor(typeof(Pair).GetField("B"), pointer).GetValue());
            }
            finally
            {
                Marshal.FreeHGlobal(memory);
            }
        }

        [Fact]
        public void ArrayElementConvertsToTheElementType()
        {
            byte[] bytes = new byte[1];
            StackValue element = new ArrayElementAccessor(bytes, 0);
            // SetValue converts to the element type. 5 fits a byte, while 300 throws
            // OverflowException and leaves the element at 5. Index 1 of a one-element array throws
            // IndexOutOfRangeException.
            element.SetValue(5);
            Assert.Equal((byte)5, bytes[0]);
            Assert.Throws<OverflowException>(() => element.SetValue(300));
            Assert.Equal((byte)5, bytes[0]);
            Assert.Throws<IndexOutOfRangeException>(() => new ArrayElementAccessor(bytes, 1).SetValue(1));
        }

        [Fact]
        public void ChainCopiesTheStoredValueIntoTheSecondTarget()
        {
            byte[] bytes = new byte[1];
            StackValue second = new ObjectValue(null);
            StackValue chain = new AccessorChain(new ArrayElementAccessor(bytes, 0), second);
            // The chain stores into the array, and the second target receives the converted
            // (byte)7, not the int 7. The chain's Unwrap still writes through to that second
            // target.
            chain.SetValue(7);
            Assert.Equal((byte)7, bytes[0]);
            Assert.Equal((byte)7, second.GetValue());
            chain.Unwrap().SetValue(8);
            Assert.Equal((byte)8, second.GetValue());
        }

        [Fact]
        public void ForwardingAccessorPassesEveryCallOn()
        {
            Box box = new Box();
            StackValue inner = new ObjectValue(box);
            StackValue forwarding = new ForwardingAccessor(inner);
            // SetField, Unwrap and SetValue all reach the inner ObjectValue, and a forwarding
            // accessor over null reads false.
            forwarding.SetField(typeof(Box).GetField("Count"), 3);
            Assert.Equal(3, box.Count);
            forwarding.Unwrap().SetValue("other");
            Assert.Equal("other", inner.GetValue());
            Assert.False(new ForwardingAccessor(null).ToBoolean());
        }
    }

    public class EnumValueTests
    {
        private enum Wide : uint { Max = 0xFFFFFFFF }

        private enum Long : long { Big = long.MaxValue, Small = 5 }

        [Fact]
        public void ReadsThroughTheUnderlyingInteger()
        {
            // Readings reinterpret the uint bits, so 0xFFFFFFFF is -1 as an int. GetTypeCode
            // reports Int32, where Type.GetTypeCode of this uint enum would give UInt32.
            StackValue value = new EnumValue(Wide.Max);
            Assert.Equal(-1, value.ToInt32());
            Assert.Equal(uint.MaxValue, value.ToUInt32());
            Assert.Equal(typeof(Wide), value.GetValueType());
            Assert.Equal(TypeCode.Int32, value.GetTypeCode());
            // SetValue takes an enum with a different underlying type, but refuses null with
            // ArgumentException and a bare int with InvalidCastException.
            value.SetValue(Long.Small);
            Assert.Equal(5L, value.ToInt64());
            Assert.Throws<ArgumentException>(() => value.SetValue(null));
            Assert.Throws<InvalidCastException>(() => value.SetValue(5));
        }

        [Fact]
        public void ConvertToIsChecked()
        {
            Assert.Equal(5, new EnumValue(Long.Small).ConvertTo(typeof(int), false));
            Assert.Throws<OverflowException>(() => new EnumValue(Long.Big).ConvertTo(typeof(int), false));
            Assert.Equal(uint.MaxValue, new EnumValue(Wide.Max).ConvertTo(typeof(uint), true));
        }
    }

    public class MemoryValueTests
    {
        [Fact]
        public void ReadsTheMemoryAtItsAddressOnEveryCall()
        {
            IntPtr memory = Marshal.AllocHGlobal(8);
            try
            {
                // The value holds an address and a type and reads memory on each call, so the
                // later writes change its readings. Eight bytes are allocated so that the 64-bit
                // write fits.
                StackValue number = new MemoryValue(memory, typeof(int));
                Marshal.WriteInt32(memory, -1);
                Assert.Equal(-1, number.ToInt32());
                Assert.Equal(-1, number.GetValue());
                Assert.Equal(4294967295u, number.ToUInt32());
                Marshal.WriteInt64(memory, 0x100000002);
                Assert.Equal(0x100000002L, number.ToInt64());
                // ToInt16 and ToChar read the two bytes just written. Below, ToSingle reads four
                // bytes as float bits, so even this int-typed value gives 1.5f.
                Marshal.WriteInt16(memory, 'A');
                Assert.Equal((short)'A', number.ToInt16());
                Assert.Equal('A', number.ToChar());
                Marshal.WriteInt32(memory, BitConverter.SingleToInt32Bits(1.5f));
                Assert.Equal(1.5f, number.ToSingle());
                Assert.Equal(1.5f, new MemoryValue(memory, typeof(float)).GetValue());
                Assert.Equal(TypeCode.Empty, number.GetTypeCode());
            }
            finally
            {
                Marshal.FreeHGlobal(memory);
            }
        }
    }

    public class BarrierValueTests
    {
        [Fact]
        public void PassesReadsAndWritesToItsInnerValue()
        {
            StackValue inner = new Int64Value(5);
            // Reads and writes pass to the inner value, which stores 7 as the long 7L. AsEnumValue
            // returns the barrier itself, and Unwrap throws InvalidOperationException.
            StackValue fenced = new BarrierValue(inner);
            Assert.Equal(5L, fenced.ToInt64());
            fenced.SetValue(7);
            Assert.Equal(7L, inner.GetValue());
            Assert.Equal(7.0, fenced.ToDouble());
            Assert.Same(fenced, fenced.AsEnumValue());
            Assert.Throws<InvalidOperationException>(() => fenced.Unwrap());
        }
    }
}

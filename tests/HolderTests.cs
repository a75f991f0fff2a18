/*
 * Tests for the narrow number holders, the string and object holders, and the holders of native
 * addresses, structs and argument arrays. They pin down how each holder reinterprets its bits for
 * the various readings and what SetValue converts or refuses. They also fix whether Unwrap gives
 * an independent copy or shares the held object.
 */
using System;
using System.Reflection;
using Xunit;

public partial class AccessorHelpers
{
    public class NarrowHolderTests
    {
        [Fact]
        public void ReadingsReinterpretTheHeldBits()
        {
            // Readings keep or extend the held bits. Int16 -1 sign-extends to 4294967295 as a
            // uint, UInt16 200 becomes -56 as an sbyte (200 - 256), and UInt64 4294967296 keeps
            // its low 32 bits, 0, as a uint.
            Assert.Equal((byte)255, new Int16Value(-1).ToByte());
            Assert.Equal(4294967295u, new Int16Value(-1).ToUInt32());
            Assert.Equal((short)-1, new UInt16Value(65535).ToInt16());
            Assert.Equal((sbyte)-56, new UInt16Value(200).ToSByte());
            Assert.Equal(1, new BooleanValue(true).ToInt32());
            Assert.Equal((sbyte)-1, new CharValue('\u00FF').ToSByte());
            Assert.Equal((sbyte)-1, new ByteValue(255).ToSByte());
            Assert.Equal((ushort)65535, new SByteValue(-1).ToUInt16());
            Assert.Equal(-1, new UInt32Value(uint.MaxValue).ToInt32());
            Assert.Equal(0u, new UInt64Value(4294967296).ToUInt32());
            Assert.Equal(1.8446744073709552E19, new UInt64Value(ulong.MaxValue).ToDouble());
        }

        [Fact]
        public void SetValueGoesThroughConvert()
        {
            StackValue character = new CharValue('a');
            // SetValue runs through Convert: 66 becomes 'B', a two-character string throws
            // FormatException, "TRUE" parses regardless of case, and 200 overflows an sbyte.
            character.SetValue(66);
            Assert.Equal('B', character.GetValue());
            Assert.Throws<FormatException>(() => character.SetValue("ab"));
            StackValue flag = new BooleanValue(false);
            flag.SetValue("TRUE");
            Assert.Equal(true, flag.GetValue());
            StackValue small = new SByteValue(0);
            Assert.Throws<OverflowException>(() => small.SetValue(200));
        }

        [Fact]
        public void UnwrapGivesAnIndependentCopy()
        {
            StackValue original = new UInt16Value(1);
            // The copy is independent: setting it to 2 leaves the original at 1.
            StackValue copy = original.Unwrap();
            copy.SetValue(2);
            Assert.Equal((ushort)1, original.GetValue());
            Assert.Equal((ushort)2, copy.GetValue());
        }

        [Fact]
        public void AsEnumValueWidens()
        {
            // Narrow holders widen to Int32Value with their bits kept, so uint.MaxValue becomes
            // -1, while 4294967296 needs an Int64Value.
            ValueBase widened = new Int16Value(-5).AsEnumValue();
            Assert.IsType<Int32Value>(widened);
            Assert.Equal(-5, widened.GetValue());
            Assert.Equal(-1, new UInt32Value(uint.MaxValue).AsEnumValue().GetValue());
            ValueBase wide = new UInt64Value(4294967296).AsEnumValue();
            Assert.IsType<Int64Value>(wide);
            Assert.Equal(4294967296L, wide.GetValue());
        }
    }

    public class ReferenceHolderTests
    {
        [Fact]
        public void StringValueKeepsNullAndConvertsTheRest()
        {
            // Non-null input is stored as its string form. Truth follows the reference, so an
            // empty string reads true and null reads false, and with null held the type code is
            // Object.
            StackValue text = new StringValue("x");
            text.SetValue(12);
            Assert.Equal("12", text.GetValue());
            Assert.True(new StringValue("").ToBoolean());
            text.SetValue(null);
            Assert.Null(text.GetValue());
            Assert.False(text.ToBoolean());
            Assert.Equal(TypeCode.Object, text.GetTypeCode());
        }

        [Fact]
        public void CompareObjectsTestsIdentity()
        {
            object shared = new object();
            // Equality is reference identity. One shared object gives 4, and two null holders of
            // different kinds give 4. Two DoubleValue(1) give 64 because their boxes differ, and
            // an object against null gives 32.
            Assert.Equal(4, ObjectValue.CompareObjects(new ObjectValue(shared), new ObjectValue(shared)).GetValue());
            Assert.Equal(4, ObjectValue.CompareObjects(new ObjectValue(null), new StringValue(null)).GetValue());
            Assert.Equal(64, ObjectValue.CompareObjects(new DoubleValue(1), new DoubleValue(1)).GetValue());
            Assert.Equal(32, ObjectValue.CompareObjects(new ObjectValue(shared), new ObjectValue(null)).GetValue());
        }
    }

    public class NativeAddressTests
    {
        [Fact]
        public void NativePointerReadsTheAddressAsANumber()
        {
            // The address reads as the number 4096, with type code Int64. SetValue refuses the int
            // 5 but takes IntPtr.Zero, after which the value reads false and 0.
            StackValue pointer = new NativePointerValue(new IntPtr(0x1000));
            Assert.Equal(4096L, pointer.ToInt64());
            Assert.Equal(4096.0, pointer.ToDouble());
            Assert.Equal(TypeCode.Int64, pointer.GetTypeCode());
            Assert.True(pointer.ToBoolean());
            Assert.Throws<InvalidCastException>(() => pointer.SetValue(5));
            pointer.SetValue(IntPtr.Zero);
            Assert.False(pointer.ToBoolean());
            Assert.Equal(0, pointer.ToInt32());
        }

        [Fact]
        public void UnsignedPointerReinterpretsTheTopBit()
        {
            // All-ones bits read as -1 for a long. SetValue refuses an IntPtr but takes a UIntPtr.
            StackValue pointer = new UnsignedPointerValue(UIntPtr.MaxValue);
            Assert.Equal(-1L, pointer.ToInt64());
            Assert.Equal(UIntPtr.MaxValue, pointer.ToNativeUInt());
            Assert.Throws<InvalidCastException>(() => pointer.SetValue(IntPtr.Zero));
            pointer.SetValue(UIntPtr.Zero);
            Assert.False(pointer.ToBoolean());
            Assert.Equal(0UL, pointer.ToUInt64());
        }

        [Fact]
        public void MethodBaseGivesItsFunctionPointer()
        {
            // The native int is the method's function pointer, nonzero for a real method. A string
            // is refused and null is accepted, after which the value reads false.
            StackValue method = new MethodBaseValue(typeof(NativeAddressTests).GetMethod(nameof(MethodBaseGivesItsFunctionPointer)));
            Assert.NotEqual(IntPtr.Zero, method.ToNativeInt());
            Assert.Throws<InvalidCastException>(() => method.SetValue("not a method"));
            method.SetValue(null);
            Assert.False(method.ToBoolean());
        }
    }

    public class StructAndArrayHolderTests
    {
        private struct Point
        {
            public int X;
            private string label;

            public Point(int x, string label)
            {
                X = x;
                this.label = label;
            }

            public string Label()
            {
                return label;
            }
        }

        [Fact]
        public void HandleValueUnwrapCopiesEveryField()
        {
            // FieldInfo.SetValue changes the box in place, so a copy sharing the box would read X
            // as 2. The copy also keeps the private label field.
            object boxed = new Point(1, "a");
            StackValue handle = new HandleValue(boxed);
            StackValue copy = handle.Unwrap();
            typeof(Point).GetField("X").SetValue(boxed, 2);
            Point copied = (Point)copy.GetValue();
            Assert.Equal(1, copied.X);
            Assert.Equal("a", copied.Label());
        }

        [Fact]
        public void HandleValueRefusesReferenceObjects()
        {
            // A reference object is refused with ArgumentException, and the held Point stays
            // unchanged.
            StackValue handle = new HandleValue(new Point(1, "a"));
            Assert.Throws<ArgumentException>(() => handle.SetValue(new object()));
            Assert.Equal(1, ((Point)handle.GetValue()).X);
        }

        [Fact]
        public void ArgumentsValueCopySharesItsArray()
        {
            int[] array = { 1, 2 };
            // Unlike HandleValue, Unwrap here returns the same array rather than a copy. A string
            // is refused and null is accepted.
            StackValue arguments = new ArgumentsValue(array);
            Assert.Same(array, arguments.Unwrap().GetValue());
            Assert.Throws<InvalidCastException>(() => arguments.SetValue("x"));
            arguments.SetValue(null);
            Assert.False(arguments.ToBoolean());
        }
    }
}

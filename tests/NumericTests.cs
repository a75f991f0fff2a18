/*
 * Tests for the static operators and conversions of Int64Value, Int32Value, SingleValue and
 * DoubleValue. The Int64Value and floating operators take trailing bools. In the four-argument
 * forms the fourth reads operands through their unsigned form, and for Subtract the third turns on
 * overflow checking. Int32Value operators instead take signedness from tag 16 on the right
 * operand, which the Unsigned helper sets. The floating compares return 4, 32 or 64, while
 * Int32Value.Compare returns 4, 1 or 0.
 */
using System;
using Xunit;

public partial class AccessorHelpers
{
    public class Int64ValueTests
    {
        [Fact]
        public void RemainderReadsUnsignedOnlyWhenAskedAndRefusesZero()
        {
            // Read unsigned, -1 is 18446744073709551615, whose remainder by 10 is 5. Signed, the
            // remainder takes the dividend's sign and gives -1. A zero divisor throws either way.
            Assert.Equal(5L, Int64Value.Remainder(new Int64Value(-1), new Int64Value(10), true).GetValue());
            Assert.Equal(-1L, Int64Value.Remainder(new Int64Value(-1), new Int64Value(10), false).GetValue());
            Assert.Throws<DivideByZeroException>(() => Int64Value.Remainder(new Int64Value(1), new Int64Value(0), true));
            Assert.Throws<DivideByZeroException>(() => Int64Value.Remainder(new Int64Value(1), new Int64Value(0), false));
        }

        [Fact]
        public void ShiftLeftKeepsOnlySixBitsOfTheCount()
        {
            // The count is masked to 0..63, so 65 shifts by 1 and 3 becomes 6.
            Assert.Equal(6L, Int64Value.ShiftLeft(new Int64Value(3), new Int64Value(65)).GetValue());
        }

        [Fact]
        public void SubtractWrapsOrThrowsWhenChecked()
        {
            // 1 - 2 wraps to -1 unchecked but throws when checked and unsigned. long.MinValue - 1
            // wraps to long.MaxValue, or throws when checked.
            Assert.Equal(-1L, Int64Value.Subtract(new Int64Value(1), new Int64Value(2), false, true).GetValue());
            Assert.Throws<OverflowException>(() => Int64Value.Subtract(new Int64Value(1), new Int64Value(2), true, true));
            Assert.Equal(long.MaxValue, Int64Value.Subtract(new Int64Value(long.MinValue), new Int64Value(1), false, false).GetValue());
            Assert.Throws<OverflowException>(() => Int64Value.Subtract(new Int64Value(long.MinValue), new Int64Value(1), true, false));
        }

        [Fact]
        public void BitwiseNotUnsignedFormAndBoolean()
        {
            // ~5 is -6, and the unsigned form of -1 is ulong.MaxValue. -1 reads true and 0 reads
            // false.
            Assert.Equal(-6L, Int64Value.BitwiseNot(new Int64Value(5)).GetValue());
            Assert.Equal(ulong.MaxValue, new Int64Value(-1).ToUnsigned().GetValue());
            Assert.True(new Int64Value(-1).ToBoolean());
            Assert.False(new Int64Value(0).ToBoolean());
        }

        [Fact]
        public void ConvertToIsCheckedAndReadsAllBitsWhenUnsigned()
        {
            StackValue minusOne = new Int64Value(-1);
            // Conversion is checked. Signed, -1 fits an int; read unsigned it is 2^64-1, which
            // overflows an int yet converts to about 1.8e19 as a double. 0x100000005 overflows a
            // ushort instead of truncating to 5, and float is refused with ArgumentException.
            Assert.Equal(-1, minusOne.ConvertTo(typeof(int), false));
            Assert.Throws<OverflowException>(() => minusOne.ConvertTo(typeof(int), true));
            Assert.Equal(18446744073709551615d, minusOne.ConvertTo(typeof(double), true));
            Assert.Throws<OverflowException>(() => new Int64Value(0x100000005).ConvertTo(typeof(ushort), true));
            Assert.Throws<ArgumentException>(() => minusOne.ConvertTo(typeof(float), false));
        }
    }

    public class Int32ValueTests
    {
        /// <summary>
        /// Tag 16 marks an operand unsigned; the Int32Value operators consult it on the right
        /// operand only.
        /// </summary>
        private static StackValue Unsigned(int value)
        {
            StackValue result = new Int32Value(value);
            result.SetTag(16);
            return result;
        }

        [Fact]
        public void TagOnTheRightOperandSelectsUnsignedDivisionAndRemainder()
        {
            Assert.Equal(-3, Int32Value.Divide(new Int32Value(-7), new Int32Value(2)).GetValue());
            Assert.Equal(0x7FFFFFFC, Int32Value.Divide(new Int32Value(-7), Unsigned(2)).GetValue());
            // The remainder follows the same tag: -1 % 10 stays -1 signed, while 4294967295 % 10
            // gives 5 unsigned.
            Assert.Equal(-1, Int32Value.Remainder(new Int32Value(-1), new Int32Value(10)).GetValue());
            Assert.Equal(5, Int32Value.Remainder(new Int32Value(-1), Unsigned(10)).GetValue());
        }

        [Fact]
        public void MultiplyTagsAnOverflowByItsSignedness()
        {
            StackValue signed = Int32Value.Multiply(new Int32Value(0x10000), new Int32Value(0x10000));
            StackValue unsigned = Int32Value.Multiply(new Int32Value(0x10000), Unsigned(0x10000));
            Assert.Equal(0, signed.GetValue());
            Assert.Equal(2, signed.GetTag());
            Assert.Equal(8, unsigned.GetTag());
            // -2 * 3 = -6 fits, so no tag is set, and Unwrap carries the overflow tag 2 onto the
            // copy.
            Assert.Equal(0, Int32Value.Multiply(new Int32Value(-2), new Int32Value(3)).GetTag());
            Assert.Equal(2, signed.Unwrap().GetTag());
        }

        [Fact]
        public void AddAndShiftsWrapWithinThirtyTwoBits()
        {
            Assert.Equal(int.MinValue, Int32Value.Add(new Int32Value(int.MaxValue), new Int32Value(1)).GetValue());
            Assert.Equal(2, Int32Value.ShiftLeft(new Int32Value(1), new Int32Value(33)).GetValue());
            // The signed shift copies the sign bit, so -8 by 1 gives -4. Unsigned, -8 is
            // 0xFFFFFFF8 and shifts to 0x7FFFFFFC.
            Assert.Equal(-4, Int32Value.ShiftRight(new Int32Value(-8), new Int32Value(1)).GetValue());
            Assert.Equal(0x7FFFFFFC, Int32Value.ShiftRight(new Int32Value(-8), Unsigned(1)).GetValue());
        }

        [Fact]
        public void NandNorAndFromValue()
        {
            // 1100 NAND 1010 is ~1000 and NOR is ~1110. FromValue keeps the low 32 bits of
            // 0x100000005, giving 5 rather than an overflow.
            Assert.Equal(~0b1000, Int32Value.BitwiseNand(new Int32Value(0b1100), new Int32Value(0b1010)).GetValue());
            Assert.Equal(~0b1110, Int32Value.BitwiseNor(new Int32Value(0b1100), new Int32Value(0b1010)).GetValue());
            Assert.Equal(5, Int32Value.FromValue(new Int64Value(0x100000005)).GetValue());
        }

        [Fact]
        public void CompareGivesFlags()
        {
            Assert.Equal(1, Int32Value.Compare(new Int32Value(-1), new Int32Value(1)).GetValue());
            Assert.Equal(0, Int32Value.Compare(new Int32Value(-1), Unsigned(1)).GetValue());
            Assert.Equal(4, Int32Value.Compare(new Int32Value(7), Unsigned(7)).GetValue());
        }

        [Fact]
        public void ConvertToReadsTheBitsAsUintWhenUnsigned()
        {
            // Read unsigned, -1 is 4294967295 and fits a uint; signed, -1 overflows it.
            Assert.Equal(uint.MaxValue, new Int32Value(-1).ConvertTo(typeof(uint), true));
            Assert.Throws<OverflowException>(() => new Int32Value(-1).ConvertTo(typeof(uint), false));
        }
    }

    public class SingleValueTests
    {
        [Fact]
        public void OperatorsTakeMixedOperands()
        {
            StackValue two = new Int64Value(2);
            StackValue half = new SingleValue(0.5f);
            // Operands may mix holders, here an Int64Value and a SingleValue. Float division by
            // zero gives +Infinity instead of throwing.
            Assert.Equal(2.5f, SingleValue.Add(two, half, false, false).GetValue());
            Assert.Equal(1.5f, SingleValue.Subtract(two, half, false, false).GetValue());
            Assert.Equal(1f, SingleValue.Multiply(two, half, false, false).GetValue());
            Assert.Equal(4f, SingleValue.Divide(two, half, false).GetValue());
            Assert.Equal(float.PositiveInfinity, SingleValue.Divide(new SingleValue(1), new SingleValue(0), false).GetValue());
            Assert.Equal(-0.5f, SingleValue.Negate(half).GetValue());
        }

        [Fact]
        public void UnsignedOperandsEnterThroughTheirUnsignedForm()
        {
            // With the unsigned flag, -1 enters as 2^64-1, about 1.8446744e19 as a float.
            Assert.Equal(1.8446744e19f, SingleValue.Add(new Int64Value(-1), new SingleValue(0), false, true).ToSingle());
        }

        [Fact]
        public void CompareGivesFourThirtyTwoOrSixtyFour()
        {
            Assert.Equal(4, SingleValue.Compare(new Int64Value(2), new SingleValue(2), false).GetValue());
            Assert.Equal(32, SingleValue.Compare(new SingleValue(3), new Int64Value(2), false).GetValue());
            Assert.Equal(64, SingleValue.Compare(new SingleValue(1), new Int64Value(2), false).GetValue());
            // NaN on either side gives 64, so 64 means neither equal nor greater rather than
            // strictly less. Unsigned, -1 reads as about 1.8e19 and is greater than 0.
            Assert.Equal(64, SingleValue.Compare(new SingleValue(float.NaN), new SingleValue(0), false).GetValue());
            Assert.Equal(64, SingleValue.Compare(new SingleValue(0), new SingleValue(float.NaN), false).GetValue());
            Assert.Equal(32, SingleValue.Compare(new Int64Value(-1), new SingleValue(0), true).GetValue());
        }
    }

    public class DoubleValueTests
    {
        private enum LongEnum : long { MinusOne = -1 }

        [Fact]
        public void OperatorsTakeMixedOperands()
        {
            StackValue one = new Int64Value(1);
            StackValue half = new DoubleValue(0.5);
            Assert.Equal(1.5, DoubleValue.Add(one, half, false, false).GetValue());
            Assert.Equal(0.5, DoubleValue.Subtract(one, half, false, false).GetValue());
            Assert.Equal(0.5, DoubleValue.Multiply(one, half, false, false).GetValue());
            Assert.Equal(2.0, DoubleValue.Divide(one, half, false).GetValue());
            Assert.Equal(-0.5, DoubleValue.Negate(half).GetValue());
        }

        [Fact]
        public void UnsignedOperandsEnterThroughTheirUnsignedForm()
        {
            Assert.Equal(18446744073709551615d, DoubleValue.Multiply(new Int64Value(-1), new DoubleValue(1), false, true).GetValue());
            Assert.Equal(18446744073709551615d, DoubleValue.Add(new Int64Value(-1), new DoubleValue(0), false, true).GetValue());
            // The unsigned flag also applies to an enum operand: LongEnum -1 compares greater than
            // 0 (32) when unsigned and less (64) when signed.
            Assert.Equal(32, DoubleValue.CompareTo(new EnumValue(LongEnum.MinusOne), new DoubleValue(0), true).GetValue());
            Assert.Equal(64, DoubleValue.CompareTo(new EnumValue(LongEnum.MinusOne), new DoubleValue(0), false).GetValue());
        }

        [Fact]
        public void CompareToGivesFourThirtyTwoOrSixtyFour()
        {
            Assert.Equal(4, DoubleValue.CompareTo(new DoubleValue(2), new Int64Value(2), false).GetValue());
            Assert.Equal(32, DoubleValue.CompareTo(new DoubleValue(5), new DoubleValue(2), false).GetValue());
            Assert.Equal(64, DoubleValue.CompareTo(new DoubleValue(2), new DoubleValue(5), false).GetValue());
            Assert.Equal(64, DoubleValue.CompareTo(new DoubleValue(double.NaN), new DoubleValue(0), false).GetValue());
        }

        [Fact]
        public void ConvertToTruncatesAndChecksTheRange()
        {
            // Conversion truncates toward zero, so 3.9 gives 3 and -3.9 gives -3. NaN and 300
            // overflow a byte, the unsigned flag rejects -1 for sbyte, 40000 overflows a short,
            // and float is refused.
            Assert.Equal(3, new DoubleValue(3.9).ConvertTo(typeof(int), false));
            Assert.Equal(-3, new DoubleValue(-3.9).ConvertTo(typeof(int), false));
            Assert.Throws<OverflowException>(() => new DoubleValue(double.NaN).ConvertTo(typeof(byte), false));
            Assert.Throws<OverflowException>(() => new DoubleValue(300.0).ConvertTo(typeof(byte), false));
            Assert.Throws<OverflowException>(() => new DoubleValue(-1.0).ConvertTo(typeof(sbyte), true));
            Assert.Equal((sbyte)-1, new DoubleValue(-1.0).ConvertTo(typeof(sbyte), false));
            Assert.Throws<OverflowException>(() => new DoubleValue(40000.0).ConvertTo(typeof(short), true));
            Assert.Throws<ArgumentException>(() => new DoubleValue(1.0).ConvertTo(typeof(float), false));
        }
    }
}

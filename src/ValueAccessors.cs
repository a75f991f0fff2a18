/*
 * Numeric operand types that each hold one primitive (a long, a float or a double) and convert it
 * to other numeric types with C# casts. The static helpers take two Operand values, read them
 * through AsInt64, AsUInt64 or AsSingle, compute, and wrap the result in a new value object.
 * Comparisons return an Int32Value code: 1 for less, 4 for equal, 16 for greater. The unsigned
 * flag makes integer helpers read their operands as ulong bit patterns, and makes float helpers
 * call Resolve before reading.
 */
using System;
public partial class ValueAccessors {
    private sealed partial class Int64Value : ConvertibleAccessor
    {
        /// <summary>
        /// With unsigned set, both operands are read as ulong and added. For example,
        /// ulong.MaxValue + 1 wraps to 0 unless checkOverflow is set, in which case checked throws
        /// OverflowException. The signed path throws the same way for long.MaxValue + 1.
        /// </summary>
        public static Operand AddInt64(Operand left, Operand right, bool checkOverflow, bool unsigned)
        {
            long result;
            if (unsigned)
            {
                ulong leftValue = left.AsUInt64();
                ulong rightValue = right.AsUInt64();
                ulong sum;
                if (!checkOverflow)
                    sum = leftValue + rightValue;
                else
                    sum = checked(leftValue + rightValue);
                // Reinterprets the unsigned bits as a long, so a sum of 2^63 is stored as
                // long.MinValue.
                result = (long)sum;
            }
            else
            {
                long leftValue = left.AsInt64();
                long rightValue = right.AsInt64();
                if (!checkOverflow)
                    result = leftValue + rightValue;
                else
                    result = checked(leftValue + rightValue);
            }
            return new Int64Value(result);
        }
        public override long AsInt64()
        {
            return longValue;
        }
        public override ushort AsUInt16()
        {
            long value = longValue;
            // Keeps the low 16 bits in an unchecked context, so 65537 becomes 1 and -1 becomes
            // 65535.
            return (ushort)value;
        }
        public static Operand BitwiseAndInt64(Operand left, Operand right)
        {
            long leftValue = left.AsInt64();
            long rightValue = right.AsInt64();
            return new Int64Value(leftValue & rightValue);
        }
        public override Operand Clone()
        {
            return new Int64Value(longValue);
        }
        /// <summary>
        /// A zero divisor makes % throw DivideByZeroException in either branch. The branch changes
        /// the result for negative values: -1 % 3 is -1 signed, but as ulong 18446744073709551615 %
        /// 3 is 0.
        /// </summary>
        public static Operand RemainderInt64(Operand left, Operand right, bool unsigned)
        {
            if (unsigned)
            {
                ulong leftValue = left.AsUInt64();
                ulong rightValue = right.AsUInt64();
                // The unsigned remainder is always smaller than the divisor, and the cast back to
                // long only reinterprets its bits.
                return new Int64Value((long)(leftValue % rightValue));
            }
            long dividend = left.AsInt64();
            long divisor = right.AsInt64();
            return new Int64Value(dividend % divisor);
        }
        public static Operand BitwiseOrInt64(Operand left, Operand right)
        {
            long leftValue = left.AsInt64();
            long rightValue = right.AsInt64();
            return new Int64Value(leftValue | rightValue);
        }
        /// <summary>
        /// Unsigned 0 - 1 gives ulong.MaxValue, which is stored as -1. When checkOverflow is set,
        /// the checked subtraction throws OverflowException instead.
        /// </summary>
        public static Operand SubtractInt64(Operand left, Operand right, bool checkOverflow, bool unsigned)
        {
            long result;
            if (unsigned)
            {
                ulong leftValue = left.AsUInt64();
                ulong rightValue = right.AsUInt64();
                ulong difference;
                if (!checkOverflow)
                    difference = leftValue - rightValue;
                else
                    difference = checked(leftValue - rightValue);
                result = (long)difference;
            }
            else
            {
                long leftValue = left.AsInt64();
                long rightValue = right.AsInt64();
                if (!checkOverflow)
                    result = leftValue - rightValue;
                else
                    result = checked(leftValue - rightValue);
            }
            return new Int64Value(result);
        }
        public override char ToChar()
        {
            long value = longValue;
            return (char)value;
        }
        public override object GetValue()
        {
            return longValue;
        }
        public override ulong AsUInt64()
        {
            // Reinterprets the two's-complement bits, so -1 becomes 18446744073709551615.
            return unchecked ((ulong)longValue);
        }
        public override int AsInt32()
        {
            // Narrows to the low 32 bits in an unchecked context, so 4294967296 becomes 0.
            return (int)longValue;
        }
        /// <summary>
        /// The unsigned flag can flip the order. Comparing -1 with 1 gives 16 (greater) when
        /// unsigned, because -1 reads as ulong.MaxValue, but gives 1 (less) when signed.
        /// </summary>
        public static Operand CompareInt64(Operand left, Operand right, bool unsigned)
        {
            int result;
            if (unsigned)
            {
                ulong leftValue = left.AsUInt64();
                ulong rightValue = right.AsUInt64();
                result = leftValue == rightValue ? 4 : (leftValue < rightValue ? 1 : 16);
            }
            else
            {
                long leftValue = left.AsInt64();
                long rightValue = right.AsInt64();
                result = leftValue == rightValue ? 4 : (leftValue < rightValue ? 1 : 16);
            }
            return new Int32Value(result);
        }
        public override IntPtr ToIntPtr()
        {
            long value;
            // In a 32-bit process the value is first cut to an int. The IntPtr constructor taking
            // a long throws OverflowException there for values outside the int range.
            if (IntPtr.Size != 4)
                value = longValue;
            else
            {
                int truncated = (int)longValue;
                value = truncated;
            }
            return new IntPtr(value);
        }
        public override Operand Resolve()
        {
            // Returns the same bits as a UInt64Value, so -1 resolves to ulong.MaxValue. The float
            // helpers call this when their unsigned flag is set.
            return new UInt64Value((ulong)longValue);
        }
        public Int64Value(long value)
        {
            longValue = value;
        }
    }
    /// <summary>
    /// Holds a float. Integer conversions cast directly and truncate toward zero, so 3.9 becomes 3
    /// and -3.9 becomes -3.
    /// </summary>
    private sealed class SingleValue : ConvertibleAccessor
    {
        private float singleValue;
        public override sbyte AsSByte()
        {
            return (sbyte)singleValue;
        }
        /// <summary>
        /// Resolving first means an Int64Value of -1 enters as about 1.8e19 rather than -1.
        /// checkOverflow is not read, and float overflow yields infinity instead of throwing.
        /// </summary>
        public static Operand SubtractSingle(Operand left, Operand right, bool checkOverflow, bool unsigned)
        {
            Operand leftOperand = unsigned ? left.Resolve() : left;
            float leftValue = leftOperand.AsSingle();
            Operand rightOperand = unsigned ? right.Resolve() : right;
            float rightValue = rightOperand.AsSingle();
            return new SingleValue(leftValue - rightValue);
        }
        public override bool ToBoolean()
        {
            // Any nonzero value, NaN included, converts to true.
            return System.Convert.ToBoolean(singleValue);
        }
        public static Operand AddSingle(Operand left, Operand right, bool checkOverflow, bool unsigned)
        {
            Operand leftOperand = unsigned ? left.Resolve() : left;
            float leftValue = leftOperand.AsSingle();
            Operand rightOperand = unsigned ? right.Resolve() : right;
            float rightValue = rightOperand.AsSingle();
            return new SingleValue(leftValue + rightValue);
        }
        public override IntPtr ToIntPtr()
        {
            long value;
            if (IntPtr.Size != 4)
                value = (long)singleValue;
            else
            {
                int truncated = (int)singleValue;
                value = truncated;
            }
            return new IntPtr(value);
        }
        public override char ToChar()
        {
            // Goes through ushort first, so 65.7 becomes 65 and then the character 'A'.
            return (char)(ushort)singleValue;
        }
        public static Operand NegateSingle(Operand operand)
        {
            return new SingleValue(-operand.AsSingle());
        }
        public override TypeCode GetTypeCode()
        {
            return TypeCode.Single;
        }
        public override nuint ToUIntPtr()
        {
            ulong value;
            // On 64-bit the float converts straight to ulong; on 32-bit it is narrowed to uint so
            // it fits the pointer size.
            if (IntPtr.Size != 4)
                value = (ulong)singleValue;
            else
                value = (uint)singleValue;
            return new UIntPtr(value);
        }
        public override ushort AsUInt16()
        {
            return (ushort)singleValue;
        }
        public override void SetValue(object value)
        {
            // Convert.ToSingle accepts any IConvertible, such as a boxed int or a numeric string.
            // This differs from DoubleValue.SetValue, which only unboxes.
            singleValue = Convert.ToSingle(value);
        }
        public static Operand MultiplySingle(Operand left, Operand right, bool checkOverflow, bool unsigned)
        {
            Operand leftOperand = unsigned ? left.Resolve() : left;
            float leftValue = leftOperand.AsSingle();
            Operand rightOperand = unsigned ? right.Resolve() : right;
            float rightValue = rightOperand.AsSingle();
            return new SingleValue(leftValue * rightValue);
        }
        public override object GetValue()
        {
            return singleValue;
        }
        public override byte AsByte()
        {
            float value = singleValue;
            return (byte)value;
        }
        public override long AsInt64()
        {
            return (long)singleValue;
        }
        public override int AsInt32()
        {
            return (int)singleValue;
        }
        public override float AsSingle()
        {
            return singleValue;
        }
        /// <summary>
        /// Float division never throws. 1 / 0 gives positive infinity and 0 / 0 gives NaN.
        /// </summary>
        public static Operand DivideSingle(Operand left, Operand right, bool unsigned)
        {
            Operand leftOperand = unsigned ? left.Resolve() : left;
            float leftValue = leftOperand.AsSingle();
            Operand rightOperand = unsigned ? right.Resolve() : right;
            float rightValue = rightOperand.AsSingle();
            return new SingleValue(leftValue / rightValue);
        }
        public override uint AsUInt32()
        {
            return (uint)singleValue;
        }
        public static Operand CompareSingle(Operand left, Operand right, bool unsigned)
        {
            Operand leftOperand = unsigned ? left.Resolve() : left;
            float leftValue = leftOperand.AsSingle();
            Operand rightOperand = unsigned ? right.Resolve() : right;
            float rightValue = rightOperand.AsSingle();
            int result;
            // If either value is NaN, both == and > are false, so the result falls through to 1
            // (less).
            if (leftValue == rightValue)
                result = 4;
            else
                result = leftValue > rightValue ? 16 : 1;
            return new Int32Value(result);
        }
        public override short AsInt16()
        {
            float value = singleValue;
            return (short)value;
        }
        public override Operand Clone()
        {
            return new SingleValue(singleValue);
        }
        public override ulong AsUInt64()
        {
            return (ulong)singleValue;
        }
        /// <summary>
        /// Widening float to double is exact, so the returned double equals the stored value.
        /// </summary>
        public override double AsDouble()
        {
            float value = singleValue;
            return value;
        }
    }
    private sealed partial class DoubleValue : ConvertibleAccessor
    {
        /// <summary>
        /// Holds a double. SetValue, AsSByte and AsDouble read and write this field directly.
        /// </summary>
        private double doubleValue;
        public override void SetValue(object value)
        {
            // Direct unboxing needs a boxed double exactly. A boxed float or int throws
            // InvalidCastException.
            doubleValue = (double)value;
        }
        public override TypeCode GetTypeCode()
        {
            return TypeCode.Double;
        }
        public override sbyte AsSByte()
        {
            // Truncates toward zero, so -2.7 becomes -2.
            return (sbyte)doubleValue;
        }
        public override double AsDouble()
        {
            return doubleValue;
        }
    }
}

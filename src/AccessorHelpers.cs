/*
 * Defines evaluation-stack wrappers for 64-bit integer, float and double values. Each wraps a
 * single primitive, converts it to other primitive types with plain C# casts, and offers static
 * operators over two StackValue operands. Operators read their operands through the StackValue
 * conversion methods, so mixed operand types work. With isUnsigned set, the floating operators
 * first pass each operand through ToUnsigned, while the integer operators read operands as ulong.
 * Every operator returns a new wrapper instance; Compare returns an Int32Value holding a flag.
 */
using System;

public partial class AccessorHelpers
{
	private sealed partial class Int64Value : ValueBase
	{
		private long longValue;

		/// <summary>
		/// Unsigned mode reads both operands as ulong, so -1 counts as 18446744073709551615. That
		/// makes -1 % 10 equal 5 unsigned but -1 signed. A zero divisor throws
		/// DivideByZeroException on either path.
		/// </summary>
		public static StackValue Remainder(StackValue left, StackValue right, bool isUnsigned)
		{
			if (isUnsigned)
			{
				ulong leftValue = left.ToUInt64();
				ulong rightValue = right.ToUInt64();
				// The ulong remainder is cast back to long unchecked, so a result above
				// long.MaxValue is stored as a negative number.
				return new Int64Value((long)(leftValue % rightValue));
			}

			long signedLeft = left.ToInt64();
			long signedRight = right.ToInt64();
			return new Int64Value(signedLeft % signedRight);
		}

		public override StackValue Unwrap()
		{ return new Int64Value(longValue); }

		public override System.Type GetValueType()
		{ return typeof(long); }

		public override long ToInt64()
		{ return longValue; }

		public static StackValue ShiftLeft(StackValue left, StackValue right)
		{
			long value = left.ToInt64();
			// Only the low six bits of the count are kept, so a count of 65 acts as 1: 3 shifted
			// by 65 gives 6.
			int shift = right.ToInt32() & 63;
			return new Int64Value(value << shift);
		}

		public override ushort ToUInt16()
		{ return (ushort)longValue; }

		public override double ToDouble()
		{ return longValue; }

		public override int ToInt32()
		{ return (int)longValue; }

		/// <summary>
		/// Reading the bits as ulong makes every nonzero value true, negatives included; only zero
		/// gives false.
		/// </summary>
		public override bool ToBoolean()
		{ return (ulong)longValue > 0UL; }

		public override sbyte ToSByte()
		{ return (sbyte)longValue; }

		public static StackValue Subtract(StackValue left, StackValue right, bool checkOverflow, bool isUnsigned)
		{
			long result;
			// In unsigned mode, 1 - 2 wraps to 18446744073709551615 and is stored as long -1. With
			// checkOverflow set, the checked expression throws OverflowException instead. The
			// signed path behaves the same way at long.MinValue and long.MaxValue.
			if (isUnsigned)
			{
				ulong leftValue = left.ToUInt64();
				ulong rightValue = right.ToUInt64();
				ulong difference;
				if (!checkOverflow)
				{
					difference = leftValue - rightValue;
				}
				else
				{
					difference = checked(leftValue - rightValue);
				}
				result = (long)difference;
			}
			else
			{
				long signedLeft = left.ToInt64();
				long signedRight = right.ToInt64();
				if (!checkOverflow)
				{
					result = signedLeft - signedRight;
				}
				else
				{
					result = checked(signedLeft - signedRight);
				}
			}
			return new Int64Value(result);
		}

		public override ulong ToUInt64()
		{ return (ulong)longValue; }

		public override IntPtr ToNativeInt()
		{
			long ret;

			// In a 32-bit process the value is cut to its low 32 bits first. The IntPtr
			// constructor rejects out-of-range values there, so 0x100000001 arrives as 1 rather
			// than throwing.
			if (System.IntPtr.Size == 4)
			{
				ret = (int)longValue;
			}
			else
			{
				ret = longValue;
			}

			return new IntPtr(ret);
		}

		/// <summary>
		/// The bits are reinterpreted rather than range-checked, so -1 becomes a UInt64Value of
		/// 18446744073709551615.
		/// </summary>
		public override StackValue ToUnsigned()
		{ return new UInt64Value((ulong)longValue); }

		public static StackValue BitwiseNot(StackValue value)
		{
			long operand = value.ToInt64();
			return new Int64Value(~operand);
		}

		public override object GetValue()
		{ return longValue; }

		public override char ToChar()
		{ return (char)longValue; }

		/// <summary>
		/// With unsigned set, the 64 bits are read as a ulong before the range check, so -1 fits no
		/// signed target and throws OverflowException. Types not listed, Single among them, throw
		/// ArgumentException.
		/// </summary>
		public override object ConvertTo(Type type, bool unsigned)
		{
			if (type == typeof(nint))
				return new IntPtr(unsigned ? checked((long)(ulong)longValue) : longValue);
			if (type == typeof(nuint))
				return new UIntPtr(unsigned ? (ulong)longValue : checked((ulong)longValue));
			var typeCode = Type.GetTypeCode(type);
			switch (typeCode)
			{
			case TypeCode.SByte:
				return unsigned ? checked((sbyte)(ulong)longValue) : checked((sbyte)longValue);
			case TypeCode.Byte:
				return unsigned ? checked((byte)(ulong)longValue) : checked((byte)longValue);
			case TypeCode.Int16:
				return unsigned ? checked((short)(ulong)longValue) : checked((short)longValue);
			case TypeCode.UInt16:
				return unsigned ? checked((ushort)(uint)longValue) : checked((ushort)longValue);
			case TypeCode.Int32:
				return unsigned ? checked((int)(ulong)longValue) : checked((int)longValue);
			case TypeCode.UInt32:
				return unsigned ? checked((uint)(ulong)longValue) : checked((uint)longValue);
			case TypeCode.Int64:
				return unsigned ? checked((long)(ulong)longValue) : longValue;
			case TypeCode.UInt64:
				return unsigned ? (ulong)longValue : checked((ulong)longValue);
			case TypeCode.Double:
				// With unsigned set, -1 becomes 18446744073709551615 and is rounded to
				// 1.8446744073709552E19.
				return unsigned ? (double)(ulong)longValue : (double)longValue;
			}
			throw new ArgumentException();
		}

		public override unsafe void* ToPointer()
		{
			// This goes through ToNativeInt, so in a 32-bit process the high 32 bits are dropped
			// before the pointer is formed.
			return ToNativeInt().ToPointer();
		}

		public override TypeCode GetTypeCode()
		{
			return TypeCode.Int64;
		}

		public override void SetValue(object value)
		{
			// Convert rounds fractional input to the nearest even integer, so 2.5 stores 2.
			longValue = Convert.ToInt64(value);
		}

		public override float ToSingle()
		{
			// Above 2^24 the implicit conversion rounds. For example, 16777217 becomes 16777216.
			return longValue;
		}

		public Int64Value(long value)
		{
			longValue = value;
		}
	}

	/// <summary>
	/// Integer conversions truncate toward zero through C# casts. The static operators compute in
	/// float precision whatever the operand types are.
	/// </summary>
	private sealed class SingleValue : ValueBase
	{
		private float floatValue;

		public override double ToDouble()
		{ return floatValue; }

		public override StackValue Unwrap()
		{ return new SingleValue(floatValue); }

		public static StackValue Negate(StackValue value)
		{
			return new SingleValue(-value.ToSingle());
		}

		public override sbyte ToSByte()
		{ return (sbyte)floatValue; }

		public override System.Type GetValueType()
		{ return typeof(float); }

		public override ulong ToUInt64()
		{ return (ulong)floatValue; }

		public override UIntPtr ToNativeUInt()
		{
			ulong ret;
			// A 32-bit process casts to uint so the value fits the narrower UIntPtr.
			if (System.IntPtr.Size != 4)
			{
				ret = (ulong)floatValue;
			}
			else
			{
				ret = (uint)floatValue;
			}

			return new UIntPtr(ret);
		}

		public override long ToInt64()
		{ return (long)floatValue; }

		public override int ToInt32()
		{ return (int)floatValue; }

		public override object GetValue()
		{ return floatValue; }

		public override System.TypeCode GetTypeCode()
		{ return System.TypeCode.Single; }

		public override byte ToByte()
		{ return (byte)floatValue; }

		public static StackValue Add(StackValue left, StackValue right, bool checkOverflow, bool isUnsigned)
		{
			// With isUnsigned set, an Int64Value of -1 enters as roughly 1.8e19 instead of -1.
			// Float arithmetic does not throw: a sum that overflows becomes infinity.
			StackValue leftOperand = isUnsigned ? left.ToUnsigned() : left;
			float leftValue = leftOperand.ToSingle();
			StackValue rightOperand = isUnsigned ? right.ToUnsigned() : right;
			float rightValue = rightOperand.ToSingle();
			return new SingleValue(leftValue + rightValue);
		}

		public override short ToInt16()
		{ return (short)floatValue; }

		/// <summary>
		/// Convert.ToSingle accepts any IConvertible, such as an int or a numeric string, and turns
		/// null into 0. Other objects make Convert throw.
		/// </summary>
		public override void SetValue(object value)
		{
			floatValue = System.Convert.ToSingle(value);
		}

		public override bool ToBoolean()
		{ return System.Convert.ToBoolean(floatValue); }

		/// <summary>
		/// Casting through ushort first makes the char equal the truncated 16-bit value.
		/// </summary>
		public override char ToChar()
		{ return (char)(ushort)floatValue; }

		public override ushort ToUInt16()
		{ return (ushort)floatValue; }

		public override float ToSingle()
		{ return floatValue; }

		public override uint ToUInt32()
		{ return (uint)floatValue; }

		public static StackValue Compare(StackValue left, StackValue right, bool isUnsigned)
		{
			StackValue leftOperand = isUnsigned ? left.ToUnsigned() : left;
			float leftValue = leftOperand.ToSingle();
			StackValue rightOperand = isUnsigned ? right.ToUnsigned() : right;
			float rightValue = rightOperand.ToSingle();

			int result;
			// Equal operands give 4 and a greater left operand gives 32. Every other case gives
			// 64, including any comparison involving NaN, because NaN fails both the equality test
			// and the greater-than test.
			if (leftValue == rightValue)
			{
				result = CompareEqual;
			}
			else if (!(leftValue > rightValue))
			{
				result = CompareLess;
			}
			else
			{
				result = CompareGreater;
			}
			return new Int32Value(result);
		}

		public static StackValue Multiply(StackValue left, StackValue right, bool checkOverflow, bool isUnsigned)
		{
			StackValue leftOperand = isUnsigned ? left.ToUnsigned() : left;
			float leftValue = leftOperand.ToSingle();
			StackValue rightOperand = isUnsigned ? right.ToUnsigned() : right;
			float rightValue = rightOperand.ToSingle();
			return new SingleValue(leftValue * rightValue);
		}

		public static StackValue Divide(StackValue left, StackValue right, bool isUnsigned)
		{
			StackValue leftOperand = isUnsigned ? left.ToUnsigned() : left;
			float leftValue = leftOperand.ToSingle();
			StackValue rightOperand = isUnsigned ? right.ToUnsigned() : right;
			float rightValue = rightOperand.ToSingle();
			// Float division never throws: 1/0 gives positive infinity and 0/0 gives NaN.
			return new SingleValue(leftValue / rightValue);
		}

		public static StackValue Subtract(StackValue left, StackValue right, bool checkOverflow, bool isUnsigned)
		{
			StackValue leftOperand = isUnsigned ? left.ToUnsigned() : left;
			float leftValue = leftOperand.ToSingle();
			StackValue rightOperand = isUnsigned ? right.ToUnsigned() : right;
			float rightValue = rightOperand.ToSingle();
			return new SingleValue(leftValue - rightValue);
		}

		public override IntPtr ToNativeInt()
		{
			long ret;

			if (System.IntPtr.Size == 4)
			{
				ret = (int)floatValue;
			}
			else
			{
				ret = (long)floatValue;
			}

			return new IntPtr(ret);
		}

		public SingleValue(float value)
		{
			floatValue = value;
		}
	}

	private sealed partial class DoubleValue : ValueBase
	{
		#region Fields
		/// <summary>
		/// Holds the wrapped number that every conversion and Unwrap below reads.
		/// </summary>
		private double doubleValue;
		#endregion

		public override IntPtr ToNativeInt()
		{
			long ret;

			// This uses the same truncation as the other wrappers with the branches swapped: a
			// 64-bit process keeps the full long cast.
			if (System.IntPtr.Size != 4)
			{
				ret = (long)doubleValue;
			}
			else
			{
				ret = (int)doubleValue;
			}

			return new IntPtr(ret);
		}

		public override short ToInt16()
		{ return (short)doubleValue; }

		public override double ToDouble()
		{
			return doubleValue;
		}

		public static StackValue Subtract(StackValue left, StackValue right, bool checkOverflow, bool isUnsigned)
		{
			StackValue leftOperand = isUnsigned ? left.ToUnsigned() : left;
			double leftValue = leftOperand.ToDouble();
			StackValue rightOperand = isUnsigned ? right.ToUnsigned() : right;
			double rightValue = rightOperand.ToDouble();
			return new DoubleValue(leftValue - rightValue);
		}

		public override byte ToByte()
		{ return (byte)doubleValue; }

		/// <summary>
		/// Convert.ToBoolean is true for any nonzero value, so 0.5 gives true while 0.0 and -0.0
		/// give false.
		/// </summary>
		public override bool ToBoolean()
		{ return System.Convert.ToBoolean(doubleValue); }

		public static StackValue Divide(StackValue left, StackValue right, bool isUnsigned)
		{
			StackValue leftOperand = isUnsigned ? left.ToUnsigned() : left;
			double leftValue = leftOperand.ToDouble();
			StackValue rightOperand = isUnsigned ? right.ToUnsigned() : right;
			double rightValue = rightOperand.ToDouble();
			return new DoubleValue(leftValue / rightValue);
		}

		public override sbyte ToSByte()
		{ return (sbyte)doubleValue; }

		public override ulong ToUInt64()
		{ return (ulong)doubleValue; }

		public override uint ToUInt32()
		{
			// The cast truncates toward zero, so 3.9 gives 3.
			return (uint)doubleValue;
		}

		public static StackValue Negate(StackValue value)
		{
			return new DoubleValue(-value.ToDouble());
		}

		public override ushort ToUInt16()
		{ return (ushort)doubleValue; }

		/// <summary>
		/// As in the other binary operators, isUnsigned sends each operand through ToUnsigned
		/// first. A negative Int64Value therefore adds as a large positive double.
		/// </summary>
		public static StackValue Add(StackValue left, StackValue right, bool checkOverflow, bool isUnsigned)
		{
			StackValue leftOperand = isUnsigned ? left.ToUnsigned() : left;
			double leftValue = leftOperand.ToDouble();
			StackValue rightOperand = isUnsigned ? right.ToUnsigned() : right;
			double rightValue = rightOperand.ToDouble();
			return new DoubleValue(leftValue + rightValue);
		}

		/// <summary>
		/// The cast truncates toward zero, so -2.7 becomes -2.
		/// </summary>
		public override long ToInt64()
		{ return (long)doubleValue; }
	}
}

/*
 * The base of every evaluation-stack value. StackValue declares the readings, writes, type queries
 * and Unwrap that the wrappers override; a reading a wrapper does not override takes the number
 * from GetValue through System.Convert, so mixed operands still read. It also keeps the tag that
 * the Int32Value operators consult: bit 16 selects unsigned arithmetic, and 8 or 2 mark an
 * overflowed multiply. ValueBase is the value that serves as its own enum value, and Int32Value is
 * the 32-bit integer with its tag-driven static operators.
 */
using System;
using System.Reflection;

public partial class AccessorHelpers
{
	private abstract class StackValue
	{
		/// <summary>
		/// The codes the Single, Double, Object and pointer compare helpers return.
		/// </summary>
		protected const int CompareEqual = 4;
		protected const int CompareGreater = 32;
		protected const int CompareLess = 64;

		private int tag;

		public int GetTag()
		{ return tag; }

		public void SetTag(int value)
		{ tag = value; }

		public abstract object GetValue();

		public abstract StackValue Unwrap();

		/// <summary>
		/// The narrow holders widen to an Int32Value or Int64Value; ValueBase returns itself.
		/// </summary>
		public abstract ValueBase AsEnumValue();

		/// <summary>
		/// Only values with nothing to write into, such as raw memory, keep this refusal.
		/// </summary>
		public virtual void SetValue(object value)
		{ throw new InvalidOperationException(); }

		/// <summary>
		/// Sets the field on the object GetValue returns, so a holder of a reference object writes
		/// straight into it. Holders of a boxed struct that must keep the change override this.
		/// </summary>
		public virtual void SetField(FieldInfo field, object value)
		{ field.SetValue(GetValue(), value); }

		/// <summary>
		/// The held object's runtime type, or object when nothing is held.
		/// </summary>
		public virtual Type GetValueType()
		{
			object value = GetValue();
			return value == null ? typeof(object) : value.GetType();
		}

		public virtual TypeCode GetTypeCode()
		{ return Type.GetTypeCode(GetValueType()); }

		public virtual object ConvertTo(Type targetType, bool isUnsigned)
		{ throw new InvalidOperationException(); }

		public virtual bool IsNull()
		{ return false; }

		/// <summary>
		/// The unsigned form the unsigned operators read; only signed 64-bit values differ.
		/// </summary>
		public virtual StackValue ToUnsigned()
		{ return this; }

		public virtual long ToInt64()
		{ return Convert.ToInt64(GetValue()); }

		public virtual int ToInt32()
		{ return Convert.ToInt32(GetValue()); }

		public virtual short ToInt16()
		{ return Convert.ToInt16(GetValue()); }

		public virtual sbyte ToSByte()
		{ return Convert.ToSByte(GetValue()); }

		public virtual byte ToByte()
		{ return Convert.ToByte(GetValue()); }

		public virtual ushort ToUInt16()
		{ return Convert.ToUInt16(GetValue()); }

		public virtual uint ToUInt32()
		{ return Convert.ToUInt32(GetValue()); }

		public virtual ulong ToUInt64()
		{ return Convert.ToUInt64(GetValue()); }

		public virtual char ToChar()
		{ return Convert.ToChar(GetValue()); }

		public virtual bool ToBoolean()
		{ return Convert.ToBoolean(GetValue()); }

		/// <summary>
		/// A UInt64Value of 18446744073709551615 reads as about 1.8e19 here, not as -1.
		/// </summary>
		public virtual float ToSingle()
		{ return Convert.ToSingle(GetValue()); }

		public virtual double ToDouble()
		{ return Convert.ToDouble(GetValue()); }

		public virtual IntPtr ToNativeInt()
		{ return new IntPtr(ToInt64()); }

		public virtual UIntPtr ToNativeUInt()
		{ return new UIntPtr(ToUInt64()); }

		public virtual unsafe void* ToPointer()
		{ throw new InvalidOperationException(); }
	}

	private abstract class ValueBase : StackValue
	{
		public override ValueBase AsEnumValue()
		{
			return this;
		}
	}

	private sealed class Int32Value : ValueBase
	{
		private int value;

		public static StackValue Add(StackValue left, StackValue right)
		{
			// The sum is computed in uint and wraps with no overflow tag: 0x7FFFFFFF + 1 gives
			// int.MinValue.
			uint sum = left.ToUInt32() + right.ToUInt32();
			return new Int32Value((int)sum);
		}

		public static StackValue ShiftRight(StackValue value, StackValue shift)
		{
			// The count is masked to 0..31, so a shift of 33 moves by 1. Tag bit 16 selects a
			// zero-filling shift; otherwise the sign bit is copied in.
			if ((shift.GetTag() & 16) != 0)
			{
				return new Int32Value((int)(value.ToUInt32() >> (shift.ToInt32() & 31)));
			}
			return new Int32Value(value.ToInt32() >> (shift.ToInt32() & 31));
		}

		public override uint ToUInt32()
		{
			return (uint)this.value;
		}

		public override Type GetValueType()
		{
			return typeof(int);
		}

		public static StackValue ShiftLeft(StackValue value, StackValue shift)
		{
			// A left shift is the same for signed and unsigned values, so the tag is not
			// consulted.
			return new Int32Value(value.ToInt32() << (shift.ToInt32() & 31));
		}

		public override byte ToByte()
		{
			return (byte)this.value;
		}

		public override UIntPtr ToNativeUInt()
		{
			return new UIntPtr((uint)this.value);
		}

		public override char ToChar()
		{
			return (char)this.value;
		}

		public override double ToDouble()
		{
			return this.value;
		}

		public static StackValue Remainder(StackValue left, StackValue right)
		{
			// A zero divisor throws DivideByZeroException on either path.
			if ((right.GetTag() & 16) != 0)
			{
				return new Int32Value((int)(left.ToUInt32() % right.ToUInt32()));
			}
			return new Int32Value(left.ToInt32() % right.ToInt32());
		}

		public override int ToInt32()
		{
			return this.value;
		}

		public static StackValue BitwiseNor(StackValue left, StackValue right)
		{
			// ~a & ~b equals ~(a | b).
			uint notLeft = ~left.ToUInt32();
			uint notRight = ~right.ToUInt32();
			return new Int32Value((int)(notLeft & notRight));
		}

		public static StackValue Divide(StackValue left, StackValue right)
		{
			// The same bits divide differently on each path: signed -7 / 2 gives -3 (truncated
			// toward zero), while unsigned 0xFFFFFFF9 / 2 gives 0x7FFFFFFC.
			if ((right.GetTag() & 16) != 0)
			{
				return new Int32Value((int)(left.ToUInt32() / right.ToUInt32()));
			}
			return new Int32Value(left.ToInt32() / right.ToInt32());
		}

		public static StackValue FromValue(StackValue value)
		{
			return new Int32Value(value.ToInt32());
		}

		public static StackValue Multiply(StackValue left, StackValue right)
		{
			if ((right.GetTag() & 16) != 0)
			{
				// The operands are widened to 64 bits so that overflow can be detected. 0x10000 *
				// 0x10000 gives 0x100000000, which stores 0 and sets tag 8.
				ulong product = (ulong)left.ToUInt32() * right.ToUInt32();
				Int32Value result = new Int32Value((int)product);
				if (product != (uint)product)
				{
					result.SetTag(8);
				}
				return result;
			}
			// The signed path uses the same widening: 65536 * 65536 exceeds int.MaxValue, so the
			// stored result is 0 and tag 2 is set.
			long signedProduct = (long)left.ToInt32() * right.ToInt32();
			Int32Value signedResult = new Int32Value((int)signedProduct);
			if (signedProduct != (int)signedProduct)
			{
				signedResult.SetTag(2);
			}
			return signedResult;
		}

		public override float ToSingle()
		{
			return this.value;
		}

		public static StackValue Compare(StackValue left, StackValue right)
		{
			// Produces comparison flags: 4 means equal, 1 means left is smaller,
			// 0 means left is larger. Signed -1 against 1 gives 1, while the unsigned view
			// 0xFFFFFFFF against 1 gives 0.
			int flags = 0;
			if ((right.GetTag() & 16) != 0)
			{
				uint leftValue = left.ToUInt32();
				uint rightValue = right.ToUInt32();
				if (leftValue == rightValue)
				{
					flags |= 4;
				}
				else if (leftValue < rightValue)
				{
					flags |= 1;
				}
			}
			else
			{
				int leftValue = left.ToInt32();
				int rightValue = right.ToInt32();
				if (leftValue == rightValue)
				{
					flags |= 4;
				}
				else if (leftValue < rightValue)
				{
					flags |= 1;
				}
			}
			return new Int32Value(flags);
		}

		public override bool ToBoolean()
		{
			return this.value != 0;
		}

		public override sbyte ToSByte()
		{
			return (sbyte)this.value;
		}

		public override ushort ToUInt16()
		{
			return (ushort)this.value;
		}

		public override ulong ToUInt64()
		{
			// Zero-extends, so -1 becomes 0xFFFFFFFF, whereas ToInt64 sign-extends it to -1.
			return (uint)this.value;
		}

		/// <summary>
		/// On 64-bit the value is sign-extended, while ToNativeUInt zero-extends it through uint.
		/// </summary>
		public override IntPtr ToNativeInt()
		{
			return new IntPtr(this.value);
		}

		public static StackValue BitwiseNand(StackValue left, StackValue right)
		{
			// ~a | ~b equals ~(a & b).
			uint notLeft = ~left.ToUInt32();
			uint notRight = ~right.ToUInt32();
			return new Int32Value((int)(notLeft | notRight));
		}

		public override object GetValue()
		{
			return this.value;
		}

		public override long ToInt64()
		{
			return this.value;
		}

		public override StackValue Unwrap()
		{
			Int32Value copy = new Int32Value(this.value);
			// The tag is copied so overflow and signedness marks survive the copy.
			copy.SetTag(this.GetTag());
			return copy;
		}

		public override void SetValue(object value)
		{
			// Convert.ToInt32 throws OverflowException for values out of range and rounds
			// fractional numbers to the nearest even integer.
			this.value = Convert.ToInt32(value);
		}

		/// <summary>
		/// The same checked conversion as Int64Value. With isUnsigned set the bits are read as a
		/// uint first, so -1 counts as 4294967295.
		/// </summary>
		public override object ConvertTo(Type targetType, bool isUnsigned)
		{
			return new Int64Value(isUnsigned ? (long)(uint)this.value : this.value).ConvertTo(targetType, isUnsigned);
		}

		public override short ToInt16()
		{
			return (short)this.value;
		}

		public Int32Value(int value)
		{
			this.value = value;
		}
	}
}

/*
 * Nested accessor classes present a value or a storage location through the Operand API.
 * BarrierAccessor forwards reads to Inner and adds a full memory barrier after each one.
 * ValueCopier, FieldAccessor and ArrayElement read and write through other storage: another
 * operand, a reflected field, or an array slot. NativeBufferValue, UIntPtrAccessor and
 * EnumAccessor each keep a raw value and an Int32Value or Int64Value built from it. That integer
 * operand is rebuilt whenever the raw value is set, and numeric conversions are handed to it.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

public partial class ValueAccessors
{
	private sealed partial class BarrierAccessor : ConvertibleAccessor
	{
		/// <summary>
		/// Each value read calls Inner first, then Thread.MemoryBarrier, so later memory accesses
		/// on this thread cannot be reordered ahead of the read.
		/// </summary>
		public override ushort AsUInt16()
		{
			ushort result = Inner.AsUInt16();
			Thread.MemoryBarrier();
			return result;
		}

		public override ulong AsUInt64()
		{
			ulong result = Inner.AsUInt64();
			Thread.MemoryBarrier();
			return result;
		}

		public override Operand Clone()
		{
			// Cloning is refused: any caller of Clone on this accessor gets
			// InvalidOperationException.
			throw new InvalidOperationException();
		}

		public override long AsInt64()
		{
			long result = Inner.AsInt64();
			Thread.MemoryBarrier();
			return result;
		}

		public override float AsSingle()
		{
			float result = Inner.AsSingle();
			Thread.MemoryBarrier();
			return result;
		}

		public override TypeCode GetTypeCode()
		{
			// Only forwards the type code, with no barrier, unlike the value reads.
			return Inner.GetTypeCode();
		}

		public override uint AsUInt32()
		{
			uint result = Inner.AsUInt32();
			Thread.MemoryBarrier();
			return result;
		}

		public override sbyte AsSByte()
		{
			sbyte result = Inner.AsSByte();
			Thread.MemoryBarrier();
			return result;
		}

		public override int AsInt32()
		{
			int result = Inner.AsInt32();
			Thread.MemoryBarrier();
			return result;
		}

		public override bool ToBoolean()
		{
			bool result = Inner.ToBoolean();
			Thread.MemoryBarrier();
			return result;
		}

		public override double AsDouble()
		{
			double result = Inner.AsDouble();
			Thread.MemoryBarrier();
			return result;
		}
	}

	private sealed partial class ValueCopier : Accessor
	{
		/// <summary>
		/// Receives a copy of Source's value after every write.
		/// </summary>
		private Operand Target;

		private Operand Source;

		public override bool ToBoolean()
		{
			// True whenever a Source operand is present, whatever value it holds.
			return Source != null;
		}

		public override void SetValue(object value)
		{
			// Source is written first, and Target then gets what Source reports afterwards, so
			// Target sees any conversion Source applied. Reversing the two steps would copy the
			// old value.
			Source.SetValue(value);
			Target.SetValue(Source.GetValue());
		}

		public override Operand Clone()
		{
			// The clone shares the same Source and Target operands rather than copies of them.
			return new ValueCopier(Source, Target);
		}

		public override object GetValue()
		{
			return Source.GetValue();
		}

		public override Type GetTargetType()
		{
			return Source.GetTargetType();
		}
	}

	private sealed class FieldAccessor : Accessor
	{
		private Operand Instance;

		private FieldInfo Field;

		public override void SetValue(object value)
		{
			// The write goes through the instance operand, so that operand decides how to store
			// it. ArrayElement, for example, writes a modified struct back into its slot.
			Instance.SetField(Field, value);
		}

		public override Type GetTargetType()
		{
			return Field.FieldType;
		}

		public override Operand Clone()
		{
			// The clone shares the same FieldInfo and instance operand.
			return new FieldAccessor(Field, Instance);
		}

		public override object GetValue()
		{
			object target;
			// When the instance is a pointer and the field belongs to a struct, the struct is
			// copied out of unmanaged memory at Instance.ToIntPtr() and the field is read from
			// that copy. Otherwise the field is read from the instance's managed value.
			if (Instance.GetTargetType().IsPointer && Field.DeclaringType.IsValueType)
			{
				target = Marshal.PtrToStructure(Instance.ToIntPtr(), Field.DeclaringType);
			}
			else
			{
				target = Instance.GetValue();
			}
			return Field.GetValue(target);
		}

		public FieldAccessor(FieldInfo field, Operand instance)
		{
			Field = field;
			Instance = instance;
		}
	}

	private sealed partial class ArrayElement : Accessor
	{
		private int Index;

		private Array Array;

		public override void SetValue(object value)
		{
			// The element type's TypeCode picks a Convert call, so narrowing stores work. For
			// example, a boxed long 7 becomes int 7 for an int[], where Array.SetValue alone
			// rejects the narrowing. Values that don't fit throw OverflowException. Any other
			// element type passes through unchanged.
			switch (Type.GetTypeCode(Array.GetType().GetElementType()))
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
			Array.SetValue(value, Index);
		}

		public override void SetField(FieldInfo field, object value)
		{
			// For a struct element, GetValue returns a boxed copy, so the field is set on that
			// box. The box is then stored back, or the change would be lost. Reference elements
			// are changed in place.
			object target = GetValue();
			field.SetValue(target, value);
			if (target is ValueType)
			{
				SetValue(target);
			}
		}

		public override Type GetTargetType()
		{
			return Array.GetType().GetElementType();
		}

		public override object GetValue()
		{
			return Array.GetValue(Index);
		}

		public override Operand Clone()
		{
			return new ArrayElement(Array, Index);
		}
	}

	private sealed partial class MethodAccessor : ConvertibleAccessor
	{
		private MethodBase Method;

		public override object GetValue()
		{
			// Returns the MethodBase itself. SetValue accepts null, and any other non-MethodBase
			// value fails the cast.
			return Method;
		}

		public override void SetValue(object value)
		{
			Method = (MethodBase)value;
		}

		public override Type GetTargetType()
		{
			return typeof(MethodBase);
		}

		public override bool ToBoolean()
		{
			return Method != null;
		}

		public override nint ToIntPtr()
		{
			// Yields the native entry point from the method's runtime handle. A null Method fails
			// here.
			RuntimeMethodHandle methodHandle = Method.MethodHandle;
			return methodHandle.GetFunctionPointer();
		}

		public override Operand Clone()
		{
			return new MethodAccessor(Method);
		}
	}

	/// <summary>
	/// Address is the value itself. Target is an integer operand built from it in the constructor
	/// and in SetValue, so the two stay in step. Numeric conversions go to Target, while ToIntPtr,
	/// GetValue, AsPointer and ToBoolean read Address directly.
	/// </summary>
	private sealed class NativeBufferValue : ConvertibleAccessor
	{
		private Operand Target;

		private nint Address;

		public override Type GetTargetType()
		{
			return typeof(nint);
		}

		public override short AsInt16()
		{
			return Target.AsInt16();
		}

		public override float AsSingle()
		{
			return Target.AsSingle();
		}

		public override sbyte AsSByte()
		{
			return Target.AsSByte();
		}

		public override nint ToIntPtr()
		{
			return Address;
		}

		public override nuint ToUIntPtr()
		{
			return Target.ToUIntPtr();
		}

		public override long AsInt64()
		{
			return Target.AsInt64();
		}

		private static Operand FromIntPtr(IntPtr pointer)
		{
			// Picks the integer width from the process pointer size: Int32Value when IntPtr.Size
			// is 4, otherwise Int64Value.
			if (IntPtr.Size == 4)
			{
				return new Int32Value(pointer.ToInt32());
			}
			return new Int64Value(pointer.ToInt64());
		}

		public override uint AsUInt32()
		{
			return Target.AsUInt32();
		}

		public override byte AsByte()
		{
			return Target.AsByte();
		}

		public override ushort AsUInt16()
		{
			return Target.AsUInt16();
		}

		public override object ConvertTo(Type type, bool strict)
		{
			return Target.ConvertTo(type, strict);
		}

		public override bool ToBoolean()
		{
			return Address != IntPtr.Zero;
		}

		public override Operand Clone()
		{
			// Rebuilds from Address, so the clone creates its own integer operand.
			return new NativeBufferValue(Address);
		}

		public override int AsInt32()
		{
			return Target.AsInt32();
		}

		public override object GetValue()
		{
			return Address;
		}

		public unsafe override void* AsPointer()
		{
			return ((IntPtr)Address).ToPointer();
		}

		public override void SetValue(object value)
		{
			// The value must be a boxed nint, or the unboxing cast throws InvalidCastException.
			Address = (nint)value;
			Target = FromIntPtr(Address);
		}

		public override ulong AsUInt64()
		{
			return Target.AsUInt64();
		}

		public override TypeCode GetTypeCode()
		{
			return Target.GetTypeCode();
		}

		public override double AsDouble()
		{
			return Target.AsDouble();
		}

		public NativeBufferValue(nint address)
		{
			Address = address;
			Target = FromIntPtr(Address);
		}
	}

	private sealed partial class UIntPtrAccessor : ConvertibleAccessor
	{
		private Operand Target;

		private nuint Address;

		public override sbyte AsSByte()
		{
			return Target.AsSByte();
		}

		public override int AsInt32()
		{
			return Target.AsInt32();
		}

		public override TypeCode GetTypeCode()
		{
			return Target.GetTypeCode();
		}

		public override bool ToBoolean()
		{
			return Address != UIntPtr.Zero;
		}

		public override void SetValue(object value)
		{
			Address = (nuint)value;
			// As in NativeBufferValue, the integer operand is rebuilt on every write so
			// conversions follow the new address.
			Target = FromUIntPtr(Address);
		}

		private static Operand FromUIntPtr(UIntPtr pointer)
		{
			// The casts keep the bit pattern. On a 32-bit process, 0xFFFFFFFF becomes Int32Value
			// -1, and on 64-bit, addresses above long.MaxValue become negative.
			if (IntPtr.Size == 4)
			{
				return new Int32Value((int)pointer.ToUInt32());
			}
			return new Int64Value((long)pointer.ToUInt64());
		}

		public override double AsDouble()
		{
			return Target.AsDouble();
		}

		public override nint ToIntPtr()
		{
			// Goes through the signed integer operand, unlike ToUIntPtr, which returns Address
			// unchanged.
			return Target.ToIntPtr();
		}

		public override uint AsUInt32()
		{
			return Target.AsUInt32();
		}

		public override ulong AsUInt64()
		{
			return Target.AsUInt64();
		}

		public override short AsInt16()
		{
			return Target.AsInt16();
		}

		public override object GetValue()
		{
			return Address;
		}

		public unsafe override void* AsPointer()
		{
			return ((UIntPtr)Address).ToPointer();
		}

		public override object ConvertTo(Type type, bool strict)
		{
			return Target.ConvertTo(type, strict);
		}

		public override float AsSingle()
		{
			return Target.AsSingle();
		}

		public override Type GetTargetType()
		{
			return typeof(nuint);
		}

		public override Operand Clone()
		{
			return new UIntPtrAccessor(Address);
		}

		public override nuint ToUIntPtr()
		{
			return Address;
		}

		public override long AsInt64()
		{
			return Target.AsInt64();
		}

		public override byte AsByte()
		{
			return Target.AsByte();
		}

		public override ushort AsUInt16()
		{
			return Target.AsUInt16();
		}
	}

	/// <summary>
	/// Keeps the enum value for GetValue and GetTargetType and hands every numeric conversion to an
	/// integer operand derived from it by FromEnum.
	/// </summary>
	private sealed class EnumAccessor : ConvertibleAccessor
	{
		private Operand Target;

		private Enum Value;

		public override sbyte AsSByte()
		{
			return Target.AsSByte();
		}

		/// <summary>
		/// Resolution is delegated to the integer operand rather than handled by this wrapper.
		/// </summary>
		public override Operand Resolve()
		{
			return Target.Resolve();
		}

		public override nint ToIntPtr()
		{
			long value;
			// Width follows the process: on 32-bit, AsInt32 keeps the value in the range new
			// IntPtr(long) accepts there.
			if (IntPtr.Size == 4)
			{
				value = AsInt32();
			}
			else
			{
				value = AsInt64();
			}
			return new IntPtr(value);
		}

		public override byte AsByte()
		{
			return Target.AsByte();
		}

		public override short AsInt16()
		{
			return Target.AsInt16();
		}

		public override object GetValue()
		{
			return Value;
		}

		public override uint AsUInt32()
		{
			return Target.AsUInt32();
		}

		public override TypeCode GetTypeCode()
		{
			return Target.GetTypeCode();
		}

		public override ulong AsUInt64()
		{
			return Target.AsUInt64();
		}

		public override float AsSingle()
		{
			return Target.AsSingle();
		}

		public override void SetValue(object value)
		{
			// Null is rejected with ArgumentException, and a non-Enum value fails the cast.
			if (value == null)
			{
				throw new ArgumentException();
			}
			Value = (Enum)value;
			Target = FromEnum(Value);
		}

		public override double AsDouble()
		{
			return Target.AsDouble();
		}

		public override ushort AsUInt16()
		{
			return Target.AsUInt16();
		}

		public override int AsInt32()
		{
			return Target.AsInt32();
		}

		public override nuint ToUIntPtr()
		{
			ulong value;
			// Mirrors ToIntPtr: AsUInt32 on 32-bit, AsUInt64 otherwise.
			if (IntPtr.Size != 4)
			{
				value = AsUInt64();
			}
			else
			{
				value = AsUInt32();
			}
			return new UIntPtr(value);
		}

		public override Type GetTargetType()
		{
			// Reports the enum's own type, not its underlying integer type.
			return Value.GetType();
		}

		public override object ConvertTo(Type type, bool strict)
		{
			return Target.ConvertTo(type, strict);
		}

		public override long AsInt64()
		{
			return Target.AsInt64();
		}

		private static Operand FromEnum(Enum value)
		{
			// An enum's TypeCode is that of its underlying type. Signed types up to 32 bits widen
			// to int, and unsigned ones go through uint and keep their bits, so a uint enum of
			// 0xFFFFFFFF is stored as -1. UInt64 maps into long the same way. Any other code
			// throws InvalidOperationException.
			switch (value.GetTypeCode())
			{
			case TypeCode.SByte:
			case TypeCode.Int16:
			case TypeCode.Int32:
				return new Int32Value(Convert.ToInt32(value));
			case TypeCode.Byte:
			case TypeCode.UInt16:
			case TypeCode.UInt32:
				return new Int32Value((int)Convert.ToUInt32(value));
			case TypeCode.Int64:
				return new Int64Value(Convert.ToInt64(value));
			case TypeCode.UInt64:
				return new Int64Value((long)Convert.ToUInt64(value));
			default:
				throw new InvalidOperationException();
			}
		}

		public override Operand Clone()
		{
			return new EnumAccessor(Value);
		}

		public EnumAccessor(Enum value)
		{
			if (value == null)
			{
				throw new ArgumentException();
			}
			Value = value;
			Target = FromEnum(Value);
		}
	}

	private sealed partial class PointerAccessor : Accessor
	{
		private Type ValueType;

		private nint Handle;

		public override TypeCode GetTypeCode()
		{
			// Reports Empty whatever ValueType and Handle hold.
			return TypeCode.Empty;
		}
	}
}

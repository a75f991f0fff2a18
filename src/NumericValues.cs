/*
 * Supplies the stack values an interpreter works on. A ConversionOps value keeps a native unsigned
 * address plus a 32- or 64-bit numeric view sized by IntPtr.Size; its Int32Value and BoxedValue
 * now stand in AccessorHelpers as Int32Value and ValueBase. Field wrappers read and write a
 * reflected field through another stack value. A pinning holder keeps GC handles until Dispose
 * frees them all, and a node list stays sorted while it is searched by a key pair.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

public partial class NumericValues
{
	private sealed partial class BlockMap : NumericValues.IndexedAccessor
	{
		/// <summary>
		/// Looks up a node by its (secondary, primary) pair with a linear scan, so a pair is never
		/// stored twice. A missing pair gets a new node placed in CompareTo order. The item is then
		/// added to the found or new node.
		/// </summary>
		public void FindOrInsert(int secondary, int primary, byte kind, int first, int second)
		{
			NumericValues.Node node = null;
			for (int i = 0; i < this.nodes.Count; i++)
			{
				NumericValues.Node candidate = this.nodes[i];
				if (candidate.GetSecondary() == secondary && candidate.GetPrimary() == primary)
				{
					node = candidate;
					break;
				}
			}
			if (node == null)
			{
				node = new NumericValues.Node(secondary, primary);
				bool inserted = false;
				for (int index = 0; index < this.nodes.Count; index++)
				{
					NumericValues.Node other = this.nodes[index];
					// The new node goes before the first node it sorts below, so it lands after
					// any nodes that compare equal. For example, with nodes ordered A, C, a new B
					// is inserted at index 1.
					if (node.CompareTo(other) < 0)
					{
						this.nodes.Insert(index, node);
						inserted = true;
						break;
					}
				}
				if (!inserted)
				{
					this.nodes.Add(node);
				}
			}
			node.AddItem(kind, first, second);
		}
	}

	/// <summary>
	/// Pinned objects cannot be moved by the garbage collector until Dispose runs. Addresses
	/// returned by PinObject are only meaningful until then.
	/// </summary>
	private sealed class PinnedHandles : IDisposable
	{
		private List<GCHandle> pinnedHandles;

		public void Dispose()
		{
			foreach (GCHandle current in this.pinnedHandles)
			{
				current.Free();
			}
			// Clearing the list after freeing keeps a second Dispose from freeing the same handles
			// again.
			this.pinnedHandles.Clear();
		}

		public IntPtr PinObject(object value)
		{
			// Pinned allocation throws ArgumentException for objects with non-blittable layout,
			// and in that case nothing is added to the list.
			GCHandle handle = GCHandle.Alloc(value, GCHandleType.Pinned);
			this.pinnedHandles.Add(handle);
			return handle.AddrOfPinnedObject();
		}
	}

	/// <summary>
	/// Numeric reads go through the derived inner value, while AsObject, ToNUInt and AsBoolean use
	/// the stored address directly.
	/// </summary>
	private sealed class ConversionOps : NumericValues.BoxedValue
	{
		private NumericValues.StackValue inner;

		private UIntPtr address;

		public override ulong AsUInt64()
		{
			return this.inner.AsUInt64();
		}

		public override void SetValue(object value)
		{
			// A cast that throws InvalidCastException unless the boxed value is a UIntPtr. The
			// inner value is rebuilt so it keeps matching the address.
			this.address = (UIntPtr)value;
			this.inner = NumericValues.ConversionOps.FromNuint(this.address);
		}

		public override long AsInt64()
		{
			return this.inner.AsInt64();
		}

		public override double AsDouble()
		{
			return this.inner.AsDouble();
		}

		public override float AsSingle()
		{
			return this.inner.AsSingle();
		}

		public override short AsInt16()
		{
			return this.inner.AsInt16();
		}

		public override NumericValues.StackValue Clone()
		{
			return new NumericValues.ConversionOps(this.address);
		}

		private static NumericValues.StackValue FromNuint(UIntPtr value)
		{
			// The bits are reinterpreted, not range-checked: address 0xFFFFFFFF becomes an
			// Int32Value of -1.
			if (IntPtr.Size == 4)
			{
				uint low = value.ToUInt32();
				return new NumericValues.Int32Value((int)low);
			}
			// Addresses above long.MaxValue likewise come out negative.
			return new NumericValues.Int64Value((long)value.ToUInt64());
		}

		public override byte AsByte()
		{
			return this.inner.AsByte();
		}

		public override bool AsBoolean()
		{
			return this.address != UIntPtr.Zero;
		}

		public override object AsObject()
		{
			return this.address;
		}

		public override IntPtr ToIntPtr()
		{
			return this.inner.ToIntPtr();
		}

		public override uint AsUInt32()
		{
			return this.inner.AsUInt32();
		}

		public override int AsInt32()
		{
			return this.inner.AsInt32();
		}

		public override sbyte AsSByte()
		{
			return this.inner.AsSByte();
		}

		public override UIntPtr ToNUInt()
		{
			return this.address;
		}

		public override ushort AsUInt16()
		{
			return this.inner.AsUInt16();
		}

		/// <summary>
		/// The value's width is chosen by the process bitness, matching the view FromNuint builds.
		/// </summary>
		public static NumericValues.StackValue Wrap(NumericValues.StackValue value)
		{
			if (IntPtr.Size == 4)
			{
				return NumericValues.Boxer.ConvertToInt32(value);
			}
			return NumericValues.ConversionOperators.WrapAsInt64(value);
		}

		public ConversionOps(UIntPtr address)
		{
			this.address = address;
			this.inner = NumericValues.ConversionOps.FromNuint(this.address);
		}
	}

	private sealed partial class FieldAccess : NumericValues.FieldAccessor2
	{
		private NumericValues.StackValue target;

		private FieldInfo field;

		public override void SetValue(object value)
		{
			// Writes go to the field on the target value, not to this wrapper.
			this.target.SetFieldValue(this.field, value);
		}

		public override NumericValues.StackValue Clone()
		{
			// The clone wraps the same target reference, so writes through either wrapper reach
			// the same field.
			return new NumericValues.FieldAccess(this.field, this.target);
		}

		public override object AsObject()
		{
			return this.target.GetFieldValue(this.field);
		}

		public override Type GetValueType()
		{
			return this.field.FieldType;
		}
	}

	private sealed partial class TypedObjectValue : NumericValues.StackValue
	{
		/// <summary>
		/// The declared type is kept apart from the value, so a null value still reports a type.
		/// </summary>
		private Type valueType;

		private object value;

		public override Type GetValueType()
		{
			return this.valueType;
		}

		public override object AsObject()
		{
			return this.value;
		}

		public override void SetValue(object value)
		{
			this.value = value;
		}

		public override NumericValues.StackValue Clone()
		{
			return new NumericValues.TypedObjectValue(this.value, this.valueType);
		}

		public override unsafe NumericValues.BoxedValue AsNumber()
		{
			// Expects a boxed System.Reflection.Pointer, because Pointer.Unbox throws
			// ArgumentException for anything else. A null value maps to a zero pointer.
			IntPtr pointer;
			if (this.value == null)
			{
				pointer = IntPtr.Zero;
			}
			else
			{
				pointer = new IntPtr(Pointer.Unbox(this.value));
			}
			return new NumericValues.BinaryOps(pointer);
		}
	}

	private sealed partial class DelegatingFieldAccessor : NumericValues.FieldAccessor2
	{
		/// <summary>
		/// Every member forwards to this value.
		/// </summary>
		private NumericValues.StackValue inner;

		public override void SetValue(object value)
		{
			this.inner.SetValue(value);
		}

		public override object GetFieldValue(FieldInfo field)
		{
			return this.inner.GetFieldValue(field);
		}

		public override Type GetValueType()
		{
			return this.inner.GetValueType();
		}

		public override NumericValues.StackValue Clone()
		{
			// The clone wraps the same inner instance rather than a copy of it.
			return new NumericValues.DelegatingFieldAccessor(this.inner);
		}
	}
}

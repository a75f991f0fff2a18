/*
 * The example: wraps two integers from the command line in the program's own value classes and
 * prints a few results of their operators. An operator that throws shows the exception's name.
 */
using System;
using System.Reflection;

public partial class AccessorHelpers
{
    public static unsafe int Main(string[] args)
    {
        long a;
        long b;
        // Any argument count other than two, or either text not parsing as a long, prints usage to
        // standard error and exits with code 2; success returns 0.
        if (args.Length != 2 || !long.TryParse(args[0], out a) || !long.TryParse(args[1], out b))
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <integer> <integer>");
            return 2;
        }
        StackValue left = new Int64Value(a);
        StackValue right = new Int64Value(b);
        Show("Int64 subtract", () => Int64Value.Subtract(left, right, false, false).GetValue());
        Show("Int64 remainder, signed", () => Int64Value.Remainder(left, right, false).GetValue());
        Show("Int64 remainder, unsigned", () => Int64Value.Remainder(left, right, true).ToUInt64());
        Show("Single compare (4 equal, 32 greater, 64 less)", () => SingleValue.Compare(new SingleValue(a), new SingleValue(b), false).GetValue());
        // Nothing is allocated at 0x1000, so this pointer must not be dereferenced. The tests show
        // OffsetPointer adds the number unscaled, so a second argument of 16 prints 0x1010.
        StackValue pointer = new PointerAccessor(Pointer.Box((void*)0x1000, typeof(int*)), typeof(int*));
        Show("pointer 0x1000 offset by the second", () => "0x" + PointerAccessor.OffsetPointer(pointer, right, false, false).ToInt64().ToString("X"));
        byte[] bytes = new byte[1];
        // The element converts what it stores to byte, so a first argument outside 0 to 255 raises
        // OverflowException, which Show prints by name.
        Show("byte[] element after storing the first", () => { new ArrayElementAccessor(bytes, 0).SetValue(a); return bytes[0]; });
        return 0;
    }

    /// <summary>
    /// Only ArithmeticException and its subclasses, such as OverflowException and
    /// DivideByZeroException, become printed names; any other exception, such as
    /// InvalidCastException, ends the program.
    /// </summary>
    private static void Show(string label, Func<object> result)
    {
        object value;
        try
        {
            value = result();
        }
        catch (ArithmeticException e)
        {
            value = e.GetType().Name;
        }
        Console.WriteLine(label + ": " + value);
    }
}

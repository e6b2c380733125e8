using System;

namespace ScaleExample
{
    // Does the COM host's part: creates the scale control and calls Scale with the command line's 12 arguments.
    public static class Program
    {
        public static void Main(string[] args)
        {
            var control = new ShippingNETScale.ShippingNETScale();
            var weight = control.Scale(int.Parse(args[0]), args[1], args[2], int.Parse(args[3]), int.Parse(args[4]),
                int.Parse(args[5]), int.Parse(args[6]), args[7], int.Parse(args[8]), args[9], bool.Parse(args[10]), int.Parse(args[11]));
            Console.WriteLine(weight.HasValue ? weight.Value.ToString() : "no weight");
        }
    }
}

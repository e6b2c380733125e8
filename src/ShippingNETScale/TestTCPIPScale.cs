/*
 * A network test scale that opens no connection and returns the clock time; for example, 9:05
 * gives 9.05.
 */
using System;

namespace ShippingNETScale
{
    public class TestTCPIPScale : IScale
    {
        public int Timeout
        {
            get;
            set;
        }

        public decimal? Scale()
        {
            decimal Hour = DateTime.Now.Hour;
            return Hour + ((decimal)DateTime.Now.Minute / 100); 
        }
    }
}

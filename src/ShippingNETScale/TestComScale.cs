/*
 * A serial test scale that never touches the port and returns the current hour plus the minutes as
 * hundredths.
 */
using System;
using System.IO.Ports;

namespace ShippingNETScale
{
    public class TestComScale : ComScale
    {
        public TestComScale(string comPort, int baudRate, Parity parity, int dataBits, StopBits stopBits, string comFlowcontrol, int timeout)
            : base(comPort, baudRate, parity, dataBits, stopBits, comFlowcontrol, timeout)
        {
            
        }

        public override Decimal? ReadFromPort(SerialPort sp)
        {
            decimal Hour = DateTime.Now.Hour;
            // At 14:37 this gives 14 + 37/100 = 14.37.
            return Hour + ((decimal)DateTime.Now.Minute / 100);
        }
    }
}

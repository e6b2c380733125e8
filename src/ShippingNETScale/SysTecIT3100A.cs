/*
 * Reads a weight over a serial port by sending <RN> as raw bytes, reading one line and cutting the
 * weight and unit from fixed positions, then scaling the value to kilograms.
 */
using System.Globalization;
using System.IO.Ports;

namespace ShippingNETScale.ComScales
{

    public class SysTecIT3100A : ComScale
    {
        public SysTecIT3100A(string comPort, int baudRate, Parity parity, int dataBits, StopBits stopBits, string comFlowcontrol, int timeout)
            : base(comPort, baudRate, parity, dataBits, stopBits, comFlowcontrol, timeout)
        {
        }

        public override decimal? ReadFromPort(SerialPort sp)
        {
            decimal? weight = null;

            byte[] message = new byte[4];

            message[0] = 60; //<
            message[1] = 82; //R
            message[2] = 78; //N
            message[3] = 62; //>

            sp.Write(message, 0, 4);

            var rs = sp.ReadLine();
            rs = rs.Replace("\r", "");
            // Needs 49 characters once CR is removed: weight is the eight characters from offset
            // 39 and the unit the two from 47, lowercased so 'KG' matches.
            if (!string.IsNullOrEmpty(rs) && rs.Length >= 49)
            {
                var weightString = rs.Substring(39, 8).Trim();
                var _unit = rs.Substring(47, 2).ToLower().Trim();
                var weightInt = decimal.Parse(weightString, new CultureInfo("en-US"));
                // An unknown unit leaves weight null.
                switch (_unit)
                {
                    case "kg":
                        weight = weightInt;
                        break;
                    case "g":
                        weight = weightInt / 1000m;
                        break;
                    case "t":
                        weight = weightInt * 1000m;
                        break;
                    case "lb":
                        weight = weightInt * 0.45359237m;
                        break;
                }
            }
            return weight;
        }
    }
}

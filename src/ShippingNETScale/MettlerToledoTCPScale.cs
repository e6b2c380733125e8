/*
 * Requests one reading from a network scale, reads a single text line and turns it into kilograms.
 * The weight is the text between the "S S" marker and the first unit, with everything except
 * digits, commas and dots removed. An empty or null line returns -1, an unparsable value returns
 * 0, and the stream is closed in every case.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace ShippingNETScale
{
    public class MettlerToledoTCPScale : TcpScale
    {
        public MettlerToledoTCPScale(IPAddress ipAddress, int port, int timeout) : base(ipAddress, port, timeout)
        {

        }

        public override Decimal? ReadFromStream(Stream stream)
        {
            try
            {
                var messageBytes = new Byte[] { 0x53, 0x49, 0x0D, 0x0A };
                stream.Write(messageBytes, 0, messageBytes.Length);

                // ReadLine returns at the first line break; it returns null at end of stream,
                // which leads to -1.
                var response = new StreamReader(stream).ReadLine();

                if (!string.IsNullOrEmpty(response))
                {
                    var unit = response.Contains("kg") ? "kg" :
                              response.Contains("lb") ? "lb" :
                              response.Contains("g") ? "g" :
                              response.Contains("t") ? "t" :
                              string.Empty;

                    int fsPos = response.IndexOf("S S");
                    response = response.Substring(fsPos + 3, response.Length - (fsPos + 3));

                    int pos = response.IndexOf(unit);

                    // Cuts the text just after the unit, so any later fields on the line are
                    // dropped.
                    response = response.Substring(0, pos + unit.Length).Trim();
                    response = Regex.Replace(response, @"[^\d,.]", "");

                    Decimal tmpWeigth;
                    // NumberStyles.Any with en-US treats commas as group separators, so "1,234.5"
                    // parses as 1234.5. A failed parse leaves tmpWeigth at 0, which is returned.
                    if (Decimal.TryParse(response, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out tmpWeigth))
                    {
                        // Zero and negative values skip conversion, and kg needs none. Example: "S
                        // S     1.234 lb" becomes "1.234", then 1.234 × 0.45359237 = 0.55973298458
                        // kg.
                        if (tmpWeigth > 0)
                        {
                            switch (unit)
                            {
                                case "g":
                                    tmpWeigth = tmpWeigth / 1000;
                                    break;
                                case "t":
                                    tmpWeigth = tmpWeigth * 1000;
                                    break;
                                case "lb":
                                    tmpWeigth = tmpWeigth * 0.45359237m;
                                    break;
                            }
                        }
                    }

                    return tmpWeigth;
                }
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }

            return -1;
        }

    }
}

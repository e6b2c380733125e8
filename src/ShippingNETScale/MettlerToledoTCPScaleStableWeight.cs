/*
 * Polls a network scale until it reports a positive weight, then returns that weight in kilograms.
 * Each pass sends a request and collects ASCII text until a unit appears after the first
 * character. It then parses the text as the single-reading Mettler Toledo class does: it takes
 * what follows "S S", cuts at the unit and keeps only digits, commas and dots. A closed connection
 * throws EndOfStreamException, and the stream is closed in every case.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ShippingNETScale
{
    public class MettlerToledoTCPScaleStableWeight : TcpScale
    {
        public MettlerToledoTCPScaleStableWeight(IPAddress ipAddress, int port, int timeout) : base(ipAddress, port, timeout)
        {

        }

        public override Decimal? ReadFromStream(Stream stream)
        {
            // Starts at -1 so the outer loop runs at least once. It changes only when a parse
            // succeeds.
            decimal weight = -1;
            try
            {

                // Zero or negative readings and replies that fail to parse cause another request.
                // No retry count is kept, so the loop ends only on a positive weight or an
                // exception.
                while (weight <= 0)
                {


                    var receivedBytes = new Byte[1024];

                    var messageBytes = new Byte[] { 0x53, 0x0D, 0x0A, 0x00 };
                    stream.Write(messageBytes, 0, messageBytes.Length);

                    // A new reply string on each pass keeps text from a rejected reading out of
                    // the next one.
                    string response = "";
                    string unit = "";
                    int pos = 0;

                    while (pos <= 0)
                    {
                        var count = stream.Read(receivedBytes, 0, 1024);
                        if (count == 0)
                        {
                            throw new EndOfStreamException();
                        }
                        // Only NULs are stripped here. Line breaks are removed later by the filter
                        // that keeps digits, commas and dots.
                        response = response + Encoding.ASCII.GetString(receivedBytes, 0, count).Replace("\0", "");

                        unit = response.Contains("kg") ? "kg" :
                               response.Contains("lb") ? "lb" :
                               response.Contains("g") ? "g" :
                               response.Contains("t") ? "t" :
                               string.Empty;

                        // kg is checked before g because kg contains g. An empty unit gives index
                        // 0, which keeps the inner loop reading.
                        pos = response.IndexOf(unit);
                    }

                    if (!string.IsNullOrEmpty(response))
                    {
                        int fsPos = response.IndexOf("S S");
                        response = response.Substring(fsPos + 3, response.Length - (fsPos + 3));

                        pos = response.IndexOf(unit);

                        response = response.Substring(0, pos + unit.Length).Trim();
                        response = Regex.Replace(response, @"[^\d,.]", "");

                        Decimal tmpWeigth;
                        if (Decimal.TryParse(response, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out tmpWeigth))
                        {
                            weight = tmpWeigth;
                            // Example: "S S     2500 g" parses to 2500, then 2500 / 1000 = 2.5 kg,
                            // and the loop ends.
                            if (weight > 0)
                            {
                                switch (unit)
                                {
                                    case "g":
                                        weight = weight / 1000;
                                        break;
                                    case "t":
                                        weight = weight * 1000;
                                        break;
                                    case "lb":
                                        weight = weight * 0.45359237m;
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }

            return weight;
        }

    }
}

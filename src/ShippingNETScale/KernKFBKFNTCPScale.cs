/*
 * Reads one weight from a network scale over a stream and converts it to kilograms. It sends a
 * fixed request and collects ASCII text until a unit shows up after the first character. It then
 * cuts the weight and the unit from fixed columns. The result is null when the reply is too short
 * or its unit is not kg, g, t or lb, and the stream is closed in every case.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace ShippingNETScale
{
    public class KernKFBKFNTCPScale : TcpScale
    {
        private readonly System.Globalization.CultureInfo parseCulture = new System.Globalization.CultureInfo("en-US");
        /// <summary>
        /// Column layout of the cleaned reply: characters 5 to 12 hold the weight and characters 13
        /// and 14 hold the unit, so at least 15 characters are needed.
        /// </summary>
        private const int MinAnswerLength = 15;
        private const int WeightPartStart = 5;
        private const int WeightPartLength = 8;
        private const int UnitPartStart = 13;
        private const int UnitPartLength = 2;

        public KernKFBKFNTCPScale(IPAddress ipAddress, int port, int timeout) : base(ipAddress, port, timeout)
        {

        }

        public override Decimal? ReadFromStream(Stream stream)
        {
            Decimal? kg = null;
            try
            {
                var messageBytes = new Byte[] { 0x53, 0x0D, 0x0A };
                var receiveBytes = new byte[1024];
               
                stream.Write(messageBytes, 0, messageBytes.Length);
                
                int indexOfUnitInString = 0;
                string response = "";

                // IndexOf of an empty unit is 0, so the loop keeps reading until a unit appears
                // after the first character. If Read returns 0 because the connection closed, the
                // loop ends with EndOfStreamException.
                while (indexOfUnitInString <= 0)
                {
                    var count = stream.Read(receiveBytes, 0, 1024);
                    if (count == 0)
                    {
                        throw new EndOfStreamException();
                    }
                    // NULs and line breaks are removed so that the fixed columns count only
                    // visible text, even when the reply arrives over several reads.
                    response = response + Encoding.ASCII.GetString(receiveBytes, 0, count).Replace("\0", "").Replace("\r", "").Replace("\n", "");

                    // kg is tested before g because kg contains g.
                    var unit = response.Contains("kg") ? "kg" :
                              response.Contains("lb") ? "lb" :
                              response.Contains("g") ? "g" :
                              response.Contains("t") ? "t" :
                              string.Empty;

                    indexOfUnitInString = response.IndexOf(unit);
                } 

                if (!string.IsNullOrEmpty(response) && response.Length >= MinAnswerLength)
                {
                    var weightPart = response.Substring(WeightPartStart, WeightPartLength).Trim();
                    var unit = response.Substring(UnitPartStart, UnitPartLength).ToLower().Trim();

                    Decimal parsedResponse;

                    // en-US rules make the dot the decimal separator. An unparsable weight throws
                    // FormatException, and the finally block still closes the stream.
                    parsedResponse = Decimal.Parse(weightPart, parseCulture);

                    // Example: 1.25 lb gives 1.25 × 0.45359237 = 0.5669904625 kg, 250 g gives 0.25
                    // kg and 0.5 t gives 500 kg. Any other unit leaves kg null.
                    switch (unit.ToLower())
                    {
                        case "kg":
                            kg = parsedResponse;
                            break;
                        case "g":
                            kg = parsedResponse / 1000;
                            break;
                        case "t":
                            kg = parsedResponse * 1000;
                            break;
                        case "lb":
                            kg = parsedResponse * 0.45359237m;
                            break;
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

            return (kg);
        }

    }
}

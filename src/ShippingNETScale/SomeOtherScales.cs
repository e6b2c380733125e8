/*
 * Reads weights from two network scales through the TcpScale base, which connects and passes the
 * stream to ReadFromStream. Each override writes a short request, does a single read into a
 * 1024-byte buffer and pulls a number out of the ASCII text. One cuts the number out before 'kg'
 * or takes the first token; the other keeps every digit, comma and point and scales g, t and lb to
 * kilograms.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace ShippingNETScale
{
    public class AveryWeighTronix : TcpScale
    {
        const string messageGetWeight = "0x7";

        // Buffer for reading data
        const int bufferSize = 1024;

        public AveryWeighTronix(IPAddress ipAddress, int port, int timeout)
            : base(ipAddress, port, timeout)
        {
        }

        public override decimal? ReadFromStream(Stream stream)
        {
            Byte[] data = new Byte[1] { 7 };
            Byte[] bytes = new Byte[bufferSize];            
            stream.Write(data, 0, data.Length);
            stream.Read(bytes, 0, bufferSize);

            // The whole 1024-byte buffer is decoded, unfilled bytes included, so nulls are
            // stripped below; only bytes from this one Read are seen.
            var responseData = System.Text.Encoding.ASCII.GetString(bytes);
            if (!string.IsNullOrEmpty(responseData))
            {
                responseData = responseData.Replace("\n", "");
                responseData = responseData.Replace("\r", "");
                responseData = responseData.Replace("\0", "");
                responseData = responseData.Replace("\x002", "");
                // With kg found, the text from the second character up to kg is kept: ' 12.5kg'
                // has kg at 5, giving '12.5'. Otherwise the first space-separated token is used,
                // or nothing if no space follows it.
                var kgOffSet = responseData.IndexOf("kg");
                if (kgOffSet > 0)
                {
                    responseData = responseData.Substring(1, kgOffSet - 1);
                }
                else
                {
                    responseData = responseData.TrimStart(' ');
                    var spaceOffSet = responseData.IndexOf(" ");
                    if (spaceOffSet > 0)
                    {
                        responseData = responseData.Substring(0, spaceOffSet);
                    }
                    else
                    {
                        responseData = "";
                    }
                }
                decimal result =0;
                // TryParse leaves 0 on failure, so an unreadable reply returns 0, not null.
                decimal.TryParse(responseData, System.Globalization.NumberStyles.Number, new System.Globalization.CultureInfo("en-US"), out result);
                return result;
            }
            return null;
        }
    }
    public class BizerbaScale : TcpScale
    {
        public BizerbaScale(IPAddress ipAddress, int port, int timeout)
            : base(ipAddress, port, timeout)
        {
        }

        public override decimal? ReadFromStream(Stream stream)
        {
            Byte[] data = new byte[4] { 113, 37, 13, 10 }; //q % \r \n
            Byte[] bytes = new Byte[1024];          
            stream.Write(data, 0, data.Length);
            stream.Read(bytes, 0, 1024);

            var responseData = System.Text.Encoding.ASCII.GetString(bytes);
            if (!string.IsNullOrEmpty(responseData))
            {
                var _unit = responseData.Contains("kg") ? "kg" : responseData.Contains("lb") ? "lb" : responseData.Contains("g") ? "g" : responseData.Contains("t") ? "t" : string.Empty;
                // Every digit, comma and point in the reply is joined, so the reply must contain
                // no digits besides the weight.
                responseData = Regex.Replace(responseData, @"[^\d,.]", "");
                decimal weight;
                decimal.TryParse(responseData, System.Globalization.NumberStyles.Number, new System.Globalization.CultureInfo("en-US"), out weight);
                // Only positive weights are scaled; a failed parse returns 0.
                if (weight > 0)
                {
                    switch (_unit)
                    {
                        case "g":
                            weight /= 1000m;
                            break;
                        case "t":
                            weight *= 1000m;
                            break;
                        case "lb":
                            weight *= 0.45359237m;
                            break;
                    }
                }
                return weight;               
            }
            return -1;
        }  
    }    
}

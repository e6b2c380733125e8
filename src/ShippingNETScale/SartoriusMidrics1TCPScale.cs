/*
 * Reads a weight from a network scale with one write and one read of up to 1024 bytes. It takes
 * the number that follows the first "+" in the reply. The value is returned as parsed, with no
 * unit conversion. The debug variant returns the raw reply text instead.
 */
using System;
using System.Text;

namespace ShippingNETScale
{
    public class SartoriusMidrics1 : TcpScale
    {
        private const string messageGetWeight = "\x1BP";
        private const int bufferSize = 1024;

        public SartoriusMidrics1(System.Net.IPAddress ipAddress, int port, int timeout)
            : base(ipAddress, port, timeout)
        {
        }

        public override decimal? ReadFromStream(System.IO.Stream stream)
        {
            ASCIIEncoding ascii = new ASCIIEncoding();
            Byte[] messageBytes = ascii.GetBytes(messageGetWeight);
            Byte[] receivedBytes = new Byte[bufferSize];

            stream.Write(messageBytes, 0, messageBytes.Length);
            // Only one Read is made, so only the bytes that this call delivers are decoded.
            stream.Read(receivedBytes, 0, bufferSize);
            // The whole buffer is decoded, unfilled bytes included, so the string carries trailing
            // NULs that are stripped below.
            var messageData = Encoding.ASCII.GetString(receivedBytes);
            var messageDataOriginal = messageData;

            if (!String.IsNullOrEmpty(messageData))
            {
                messageData = messageData.Replace("\n", "");
                messageData = messageData.Replace("\r", "");
                messageData = messageData.Replace("\0", "");

                // Without a "+", IndexOf gives -1, so the cut starts at the beginning of the text.
                int startWeight = messageData.IndexOf("+") + 1;

                // It usually means that the scales is in negative weight
                if (messageData.Contains("N              0 g"))
                {
                    return 0;
                }

                // Takes the 10 characters after the sign and trims them; for example "    1.234
                // kg" gives "1.234". If fewer than 10 characters remain, Substring throws
                // ArgumentOutOfRangeException.
                messageData = messageData.Substring(startWeight, 10).Trim();
                decimal weight = 0;

                // NumberStyles.Number with en-US accepts a leading sign, a dot decimal point and
                // comma grouping. Any other text throws, and the message includes the unstripped
                // reply.
                if (decimal.TryParse(messageData, System.Globalization.NumberStyles.Number, new System.Globalization.CultureInfo("en-US"), out weight))
                {
                    return weight;
                }
                else
                {
                    throw new FormatException("Error validating response from scale: " + messageDataOriginal);
                }
            }

            return -1;
        }

        /// <summary>
        /// Sends the same request and returns the decoded 1024-byte buffer, trailing NULs included.
        /// On any exception it writes the message to the console and returns null.
        /// </summary>
        public override string ReadFromStream_Debug(System.IO.Stream stream)
        {
            try
            {
                ASCIIEncoding ascii = new ASCIIEncoding();
                Byte[] messageBytes = ascii.GetBytes(messageGetWeight);
                Byte[] receivedBytes = new Byte[bufferSize];

                stream.Write(messageBytes, 0, messageBytes.Length);
                stream.Read(receivedBytes, 0, bufferSize);
                var messageData = Encoding.ASCII.GetString(receivedBytes);

                return messageData;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return null;
        }

    }
}

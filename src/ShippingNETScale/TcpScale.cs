/*
 * Base for scales reached over TCP. Scale connects a new TcpClient on each call, sets read and
 * write timeouts on the stream, and hands the stream to ReadFromStream, which subclasses override
 * to send a request and parse the reply. Unlike the serial base, failures are logged and rethrown,
 * and stream and client are closed in a finally block.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace ShippingNETScale
{
    public class TcpScale : IScale
    {
        /// <summary>
        /// IP address for communication with scale
        /// </summary>
        public IPAddress IPAddress { get; set; }

        public int Port { get; set; }
        public int Timeout { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ipAddress">Scale IP address</param>
        protected TcpScale(IPAddress ipAddress, int port, int timeout)
        {
            IPAddress = ipAddress;
            Port = port;
            Timeout = timeout;
        }

        /// <summary>
        /// Read weight of item from scale
        /// </summary>
        /// <returns>Weight of item, in KG</returns>
        public decimal? Scale()
        {
            decimal? weight = null;

            var client = new TcpClient();
            var ep = new IPEndPoint(IPAddress, Port);

            NetworkStream stream = null;

            try
            {
                client.Connect(ep);
                stream = client.GetStream();
                // Timeout bounds only stream reads and writes; Connect is not limited by it.
                stream.WriteTimeout = Timeout;
                stream.ReadTimeout = Timeout;
                weight = ReadFromStream(stream);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                weight = null;
                // Rethrown after logging, so callers must handle network and parse errors
                // themselves.
                throw;
            }
            finally
            {
                if(stream != null)
                {
                    stream.Close();
                }

                client.Close();
            }
            return weight;
        }

        /// <summary>
        /// Throws NotImplementedException unless a subclass overrides it.
        /// </summary>
        public virtual decimal? ReadFromStream(Stream stream)
        {
            throw new NotImplementedException();
        }

        public virtual string ReadFromStream_Debug(Stream stream)
        {
            throw new NotImplementedException();
        }
    }
}

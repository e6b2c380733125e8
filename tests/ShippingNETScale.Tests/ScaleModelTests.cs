/*
 * Runs ShippingNETScale.Scale against scale models played by a ScaleStandIn process, over TCP on
 * localhost or over a COM port, and checks the decimal it returns. Each test starts a ScaleStandIn
 * with the model, the weight to report and options such as the unit, the --cuts values or a
 * hang-up, then calls Scale while that process is alive; disposing it ends the process. The cases
 * are the plain weight per model, pound and gram answers converted to kg, answers given --cuts, an
 * early hang-up, a comma-decimal thread culture, model -1 returning the clock, and links with
 * nothing on the other end.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ShippingNETScale.Tests
{
    public class ScaleModelTests
    {
        /// <summary>
        /// Each TCP model adds its own number to this base, so tests for different models use
        /// different ports.
        /// </summary>
        private const int TcpPortBase = 9300;

        private static decimal? ScaleOverTcp(int model, int port)
        {
            return new ShippingNETScale().Scale(model, "TCPIP", "127.0.0.1", port, 0, 0, 0, "N", 1, "N", true, 2000);
        }

        private static decimal? ScaleOverCom(int model, int comPort, int comBaud = 9600, int comBits = 8)
        {
            return new ShippingNETScale().Scale(model, "COM", "", 0, comPort, comBaud, comBits, "N", 1, "N", true, 2000);
        }

        private static decimal? ScaleAgainstStandIn(int model, bool overTcp, string standInArguments)
        {
            // Over TCP model 13 gets port 9313; over COM the port number is the model itself, so
            // model 5 gets "--com 5" and the process arguments become "--model 5 --weight 2.75
            // --com 5".
            var link = overTcp ? "--tcp " + (TcpPortBase + model) : "--com " + model;
            using (new ScaleStandIn("--model " + model + " " + standInArguments + " " + link))
            {
                // Scale is called inside the using block, so the process is still running; the
                // result is taken before Dispose kills it.
                return overTcp ? ScaleOverTcp(model, TcpPortBase + model) : ScaleOverCom(model, model);
            }
        }

        [Theory]
        [InlineData(1, false)]
        [InlineData(2, false)]
        [InlineData(3, false)]
        [InlineData(4, false)]
        [InlineData(5, false)]
        [InlineData(6, false)]
        [InlineData(7, false)]
        [InlineData(8, true)]
        [InlineData(9, true)]
        [InlineData(10, false)]
        [InlineData(11, false)]
        [InlineData(12, false)]
        [InlineData(13, true)]
        [InlineData(14, true)]
        [InlineData(15, true)]
        [InlineData(16, false)]
        [InlineData(17, false)]
        [InlineData(18, true)]
        [InlineData(19, false)]
        [InlineData(20, false)]
        public void EachModelReadsTheWeightOfItsScale(int model, bool overTcp)
        {
            Assert.Equal(2.75m, ScaleAgainstStandIn(model, overTcp, "--weight 2.75"));
        }

        [Theory]
        [InlineData(1, false)]
        [InlineData(3, false)]
        [InlineData(5, false)]
        [InlineData(6, false)]
        [InlineData(7, false)]
        [InlineData(10, false)]
        [InlineData(11, false)]
        [InlineData(12, false)]
        [InlineData(13, true)]
        [InlineData(14, true)]
        [InlineData(15, true)]
        [InlineData(18, true)]
        [InlineData(19, false)]
        [InlineData(20, false)]
        public void AnswerInPoundsComesBackInKg(int model, bool overTcp)
        {
            // The scale reports 10 lb, and 10 × 0.45359237 kg per lb gives the expected 4.5359237
            // kg.
            Assert.Equal(4.5359237m, ScaleAgainstStandIn(model, overTcp, "--weight 10 --unit lb"));
        }

        [Theory]
        [InlineData(15, true, "10,11")]
        [InlineData(16, false, "10,11")]
        [InlineData(18, true, "5,8")]
        public void AnswerInPiecesReadsTheWeight(int model, bool overTcp, string cuts)
        {
            // The --cuts values differ per model, but the weight read must stay 2.75.
            Assert.Equal(2.75m, ScaleAgainstStandIn(model, overTcp, "--weight 2.75 --cuts " + cuts));
        }

        [Theory]
        [InlineData(15)]
        [InlineData(18)]
        public void ScaleThatHangsUpBeforeTheUnitGivesAnError(int model)
        {
            using (new ScaleStandIn("--model " + model + " --weight 2.75 --cuts 5 --hang-up --tcp " + (TcpPortBase + model)))
            {
                // Scale runs on a pool thread so the test can bound its wait instead of blocking
                // on the call.
                var call = Task.Run(() => ScaleOverTcp(model, TcpPortBase + model));

                // WaitAny returns 0 only if the call ended within 10000 ms, and -1 on timeout.
                Assert.True(Task.WaitAny(new Task[] { call }, 10000) == 0, "The read did not end");
                // A task that threw holds an AggregateException, whose inner exception must be an
                // IOException.
                Assert.IsAssignableFrom<IOException>(call.Exception.InnerException);
            }
        }

        [Theory]
        [InlineData(12, false)]
        [InlineData(13, true)]
        public void MachineWithCommaDecimalsReadsTheScalesPoint(int model, bool overTcp)
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // de-DE uses a comma as the decimal separator, yet the scale's "2.75" must still read
            // as 2.75.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(2.75m, ScaleAgainstStandIn(model, overTcp, "--weight 2.75"));
            }
            finally
            {
                // Restored in finally, so the thread keeps its original culture even when the
                // assert fails.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void TestScaleOverComReturnsTheClock()
        {
            using (new ScaleStandIn("--model -1 --weight 0 --com 21"))
            {
                var before = DateTime.Now;
                var weight = ScaleOverCom(-1, 21);
                var after = DateTime.Now;

                // Model -1 reports the time as hour plus minute/100, e.g. 14:05 gives 14.05; both
                // the before and after values are accepted because the minute can change during
                // the call.
                Assert.Contains(weight, new decimal?[] { before.Hour + before.Minute / 100m, after.Hour + after.Minute / 100m });
            }
        }

        [Fact]
        public void SartoriusDebugReadReturnsTheRawAnswer()
        {
            using (new ScaleStandIn("--model 8 --weight 2.75 --tcp 9330"))
            using (var client = new TcpClient("127.0.0.1", 9330))
            {
                var answer = new SartoriusMidrics1(IPAddress.Loopback, 9330, 2000).ReadFromStream_Debug(client.GetStream());

                // The expected text is a plus sign, padding spaces, "2.75 kg" and CRLF, followed
                // by one or more NUL characters.
                Assert.Matches(@"^\+ +2\.75 kg\r\n\0+$", answer);
            }
        }

        [Fact]
        public void AnswerInGramsComesBackInKg()
        {
            // 2750 g becomes 2750 / 1000 = 2.75 kg.
            Assert.Equal(2.75m, ScaleAgainstStandIn(5, false, "--weight 2750 --unit g"));
        }

        [Fact]
        public void ZeroBaudAndBitsFallBackAndTheScaleStillReads()
        {
            using (new ScaleStandIn("--model 3 --weight 2.75 --com 23"))
            {
                // Baud 0 and bits 0 must not stop the read: the scale on COM 23 still answers
                // 2.75.
                Assert.Equal(2.75m, ScaleOverCom(3, 23, 0, 0));
            }
        }

        [Fact]
        public void ComPortThatDoesNotExistGivesNull()
        {
            // No ScaleStandIn runs on COM 99, and Scale returns null instead of throwing.
            Assert.Null(ScaleOverCom(3, 99));
        }

        [Fact]
        public void TcpScaleThatNobodyListensOnThrows()
        {
            // Nothing listens on 9399, and the SocketException reaches the caller, unlike the COM
            // case above, which gives null.
            Assert.ThrowsAny<SocketException>(() => ScaleOverTcp(14, 9399));
        }
    }
}

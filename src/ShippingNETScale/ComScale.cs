/*
 * Reads a weight in kilograms from a scale on a serial port. ComScale holds the port settings, and
 * its Scale method builds a fresh SerialPort on each call, runs the PrepareSerialPort hook, opens
 * the port, hands it to the subclass's ReadFromPort and closes it afterwards. Most subclasses
 * write a request and read one reply line or frame; one only listens for streamed lines. Each cuts
 * out the number by position, separator or search, and many scale g, t and lb values to kilograms.
 * Exceptions reaching Scale become null, while some subclasses catch their own errors, close the
 * port themselves and return -1 instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ShippingNETScale
{
    /// <summary>
    /// Scale is the only entry point and owns the port's lifetime; subclasses only ever see a port
    /// that is already open, inside ReadFromPort.
    /// </summary>
    public abstract class ComScale : IScale
    {
        /// <summary>
        /// COM port for communication with scale
        /// </summary>
        public string ComPort { get; set; }
        /// <summary>
        /// These four values go straight to the SerialPort constructor in Scale, so a change takes
        /// effect on the next reading.
        /// </summary>
        public int BaudRate { get; set; }
        public Parity Parity { get; set; }
        public int DataBits { get; set; }
        public StopBits StopBits { get; set; }
        public string ComFlowcontrol { get; set; }
        /// <summary>
        /// Used as both read and write timeout, in milliseconds; a read that waits longer throws
        /// TimeoutException, which Scale turns into null.
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="comPort">Scale COM port</param>
        protected ComScale(string comPort, int baudRate, Parity parity, int dataBits, StopBits stopBits, string comFlowcontrol, int timeout)
        {
            // Only stores the values; no port is touched until Scale is called.
            ComPort = comPort;
            BaudRate = baudRate;
            Parity = parity;
            DataBits = dataBits;
            StopBits = stopBits;
            ComFlowcontrol = comFlowcontrol;
            Timeout = timeout;
        }

        /// <summary>
        /// Read weight of item from scale
        /// </summary>
        /// <returns>Weight of item, in KG</returns>
        public decimal? Scale()
        {
            decimal? weight = null;

            // A new SerialPort is built on every call, so no port stays open between readings and
            // settings changed in between are picked up.
            var sp = new SerialPort(ComPort, BaudRate, Parity, DataBits, StopBits)
                {
                    ReadTimeout = Timeout,
                    WriteTimeout = Timeout
                };
            try
            {
                // The hook runs before Open, so subclasses adjust the port while it is still
                // closed; the overriding classes here turn on RtsEnable.
                PrepareSerialPort(sp);
                sp.Open();

                // ReadFromPort owns the whole exchange on the open port: it writes any request,
                // reads the reply and converts the value.
                weight = ReadFromPort(sp);
            }
            catch (Exception)
            {
                // Any failure, such as a port that cannot be opened, a timeout or a reply that
                // does not parse, is reported as null rather than thrown.
                weight = null;
            }
            finally
            {
                // IsOpen is checked because Open may have failed, and because some subclasses
                // already close the port inside ReadFromPort.
                if (sp.IsOpen)
                {
                    sp.Close();
                }
            }

            // Whatever ReadFromPort returned is passed on unchanged, including the -1 or 0 some
            // subclasses return when they fail.
            return weight;
        }

        /// <summary>
        /// Default hook does nothing; override it to change port settings before Open.
        /// </summary>
        public virtual void PrepareSerialPort(SerialPort sp) { }

        /// <summary>
        /// Called with an open port; returns the weight in kilograms or null, and may throw, since
        /// Scale catches every exception.
        /// </summary>
        public abstract decimal? ReadFromPort(SerialPort sp);
    }

    /// <summary>
    /// Polls with a text request and parses a fixed-width reply line, accepting it only when its
    /// two-character id is 00.
    /// </summary>
    public class AveryBerkelC316Scale : ComScale
    {
        //Avery Berkel N8460 / C316 scales - need to request data
        //If a scale stops showing the same data the issue is likely jumpered in the scale - please check our FAQ on scales!
        public AveryBerkelC316Scale(string comPort, int baudRate, Parity parity, int dataBits, StopBits stopBits, string comFlowcontrol, int timeout) : base(comPort, baudRate, parity, dataBits, stopBits, comFlowcontrol, timeout)
        {
        }

        public override decimal? ReadFromPort(SerialPort sp)
        {
            decimal? weight = null;

            // WriteLine appends the port's NewLine after the request, and ReadLine waits for one
            // full reply line.
            sp.WriteLine("<RN>");
            //good answer looks like '00< 01@1   0.846  kg@ >47
            // without first zero (if set) and < in the end
            var line = sp.ReadLine();
            // Carriage returns and angle brackets are removed first, so the fixed offsets below
            // count characters of the stripped line.
            line = line.Replace("\r", "").Replace("<", "").Replace(">", "");
            //scale id, 00 is allright
            var scaleId = line.Substring(0, 2);
            // Any other id leaves weight null without parsing the rest of the line.
            if (scaleId == "00")
            {
                // Weight is the eight characters from offset 38 and the unit the two from offset
                // 46, so the stripped line must be at least 48 characters long or Substring throws
                // and Scale returns null.
                var weightString = line.Substring(38, 8);

                // Lowercasing and trimming let replies such as 'KG' or 'g ' match the cases below.
                var _unit = line.Substring(46, 2).ToLower().Trim();
                // Parsed with en-US rules, so the decimal separator must be a point whatever the
                // machine's culture.
                var weightInt = decimal.Parse(weightString, new CultureInfo("en-US"));
                // Scales to kilograms: 846 g becomes 0.846, and 2 lb becomes 0.90718474 through
                // the exact pound factor; an unknown unit leaves weight null.
                switch (_unit)
                {
                    case "kg": weight = weightInt;
                        break;
                    case "g": weight = weightInt/1000m;
                        break;
                    case "t": weight = weightInt * 1000m;
                        break;
                    case "lb": weight = weightInt * 0.45359237m;
                        break;
                }
            }
            

            return weight;
        }
    }
    public class BlodererDFWLScale : ComScale
    {
        public BlodererDFWLScale(string comPort, int baudRate, Parity parity, int dataBits, StopBits stopBits, string comFlowcontrol, int timeout) : base(comPort, baudRate, parity, dataBits, stopBits, comFlowcontrol, timeout)
        {
        }

        /// <summary>
        /// Sends no request; it reads lines until the collected text holds both the marker 1,ST,
        /// and a unit preceded by a comma.
        /// </summary>
        public override decimal? ReadFromPort(SerialPort sp)
        {
            try
            {

                string buffer = "";
                string unit = "";
                string weightString = "";
                bool continues = true;
                int endIndex = 0;
                decimal? weight = null;

                // The loop has no count limit; it ends when both markers appear or when ReadLine
                // times out, and that timeout is caught below.
                while (continues)
                {
                    // Nulls and line breaks are dropped, so text arriving over several lines is
                    // joined into one string before the markers are searched.
                    string tempRead = sp.ReadLine().Replace("\0", "").Replace("\r", "").Replace("\n", "");
                    buffer += tempRead;
                    if (buffer.Contains("1,ST,") && ContainsAnyWeight(buffer))
                    {
                        continues = false;
                    }
                }
                // Cuts everything up to and including the first 1,ST,; the +5 is the length of
                // that marker.
                endIndex = buffer.IndexOf("1,ST,") + 5;
                buffer = buffer.Substring(endIndex);
          
                    // Weight is the first ten characters after the marker; fewer than ten
                    // remaining makes Substring throw, which lands in the catch and yields -1.
                    weightString = buffer.Substring(0, 10).Trim();
                    // kg is tested before g so it is not taken for grams; the search runs over all
                    // text after the marker, not just a unit field.
                    unit = buffer.Contains("kg") ? "kg" : buffer.Contains("lb") ? "lb" : buffer.Contains("g") ? "g" : buffer.Contains("t") ? "t" : string.Empty;

                    if (!string.IsNullOrEmpty(weightString) && !string.IsNullOrEmpty(unit))
                    {
                        decimal weightInt = decimal.Parse(weightString, new CultureInfo("en-US"));
                        switch (unit)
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
                        // Only a positive weight is returned; zero, a negative value or an
                        // unrecognised unit falls through to -1.
                        if (weight > 0 && weight != null)
                        {
                            return weight;
                        }
                    }
           
            }
            catch (Exception ex)
            {
                // Errors are written to the console and swallowed, so Scale sees -1 here rather
                // than null.
                Console.WriteLine(ex.Message);
            }
            finally
            {
                // The port is closed here; Scale's IsOpen check then skips its own Close.
                if (sp != null){
                    sp.Close();
                }
            }
            return -1;
        }

        /// <summary>
        /// True when the text holds one of the units directly after a comma, such as ,lb anywhere
        /// in the line.
        /// </summary>
        public bool ContainsAnyWeight(string line)
        {
            var MeasureUnits = new List<string>(){",kg", ",lb", ",g",",t"};
            foreach (var item in MeasureUnits)
            {
                if (line.Contains(item)){
                    return true;
                }
            }
            return false;
        }
    }
    public class Rhewa82CScale : ComScale
    {
        public Rhewa82CScale(string comPort, int baudRate, Parity parity, int dataBits, StopBits stopBits,
            string comFlowcontrol, int timeout)
            : base(comPort, baudRate, parity, dataBits, stopBits, comFlowcontrol, timeout)
        {
        }

        /// <summary>
        /// Enables the RTS line after the base hook, before Scale opens the port.
        /// </summary>
        public override void PrepareSerialPort(SerialPort sp)
        {
            base.PrepareSerialPort(sp);
            sp.RtsEnable = true;
        }

        public override decimal? ReadFromPort(SerialPort sp)
        {
            decimal? weight = null;

            ASCIIEncoding encoding = new ASCIIEncoding();
            // The command goes out as raw ASCII bytes, with no line ending appended.
            var command = encoding.GetBytes("<FP>");
            sp.Write(command, 0, command.Length);
            //<AA;XXKK;TTTTTTTU;BBBBSS;LLLLL[CCCCC];MMMMMMMQ>
            //<AA> 2 symbols - address
            //<XXKK> 4 symbols - scales code                 
            //<TTTTTTTU> 8 symbols - weight (0,0000kg - 7sym+1diod)
            //<BBBBSS> 5 symbols can be devided by 1000 and get real results. Result can be set by jamper    
            //<LLLLL[CCCC] 10 symbols - weight
            //<MMMMM> 6 symbols -  tare (if exist)
            //<Q> 1 symbol 
            var read = sp.ReadTo(">");
            // ReadTo returns the text before the first '>' and drops the '>' itself; that text
            // must be at least 56 characters long.
            if (!string.IsNullOrEmpty(read) && read.Length >= 56)
            {
                // Fields are split on ';': the unit is the eighth field and the weight the ninth,
                // so at least nine fields are needed.
                string[] blocks = read.Split(';');
                if (blocks.Length > 8)
                {
                    string unit = blocks[7].Trim();
                    string weightPart = blocks[8].Trim();
                    decimal weightInt = decimal.Parse(weightPart, new CultureInfo("en-US"));
                    // An unrecognised unit leaves weight null, which Scale passes on.
                    switch (unit)
                    {
                        case "kg":
                            weight = weightInt;
                            break;
                        case "g":
                            weight = weightInt/1000m;
                            break;
                        case "t":
                            weight = weightInt*1000m;
                            break;
                        case "lb":
                            weight = weightInt*0.45359237m;
                            break;
                    }
                }
                else
                {
                    // Both malformed cases throw FormatException carrying the raw reply; Scale
                    // catches it and returns null.
                    throw new FormatException("Error parsing scale response: " + read);
                }
            }
            else
            {
                throw new FormatException("Error parsing scale response: " + read);
            }
            return weight;
        }
    }

    public class Rhewa83NScale : ComScale
    {
        public Rhewa83NScale(string comPort, int baudRate, Parity parity, int dataBits, StopBits stopBits,
            string comFlowcontrol, int timeout)
            : base(comPort, baudRate, parity, dataBits, stopBits, comFlowcontrol, timeout)
        {
        }

        public override void PrepareSerialPort(SerialPort sp)
        {
            base.PrepareSerialPort(sp);
            sp.RtsEnable = true;
        }

        public override decimal? ReadFromPort(SerialPort sp)
        {
            decimal? weight = null;

            ASCIIEncoding encoding = new ASCIIEncoding();
            // Sent as raw bytes without a line ending, as in the class above.
            var command = encoding.GetBytes("<GB1>");
            sp.Write(command, 0, command.Length);
            //<XXXXXXX;YYYYYYY;ZZZZZZZ><AA;UUUU;TTTTTTU;BBBBBSS;CCCCCDD;NNNNNNNO;MMMMMMMQ>
            //XXXXXXX - gross weight
            //YYYYYYY - tara
            //ZZZZZZZ - net
            //<AA> 2 symbols - address
            //<UUUU> 4 symbols - scales code                 
            //<TTTTTTTU> 8 symbols - weight (0,0000kg - 7 symbols and unit type)
            //<BBBBSS> 5 symbols can be devided by 1000 and get real results. Result can be set by jamper    
            //<CCCCCDD> 5 symbols represent wieght by setted cost scale
            //<UUUU> 4 symbols represent calculate weight basing on cost           
            //<NNNNNNN> 7 symbols represent weight 
            //<MMMMMMMQ> 7 symbols represent tare

            var read = sp.ReadTo(">");
            // Reading stops at the first '>', so only the leading group of the reply is examined;
            // at least ten characters are required.
            if (!string.IsNullOrEmpty(read) && read.Length >= 10)
            {
                // Skips the first character and takes the text up to the first ';' as the weight:
                // '<   1.250;   0.000;   1.250' gives '1.250'. A reply without ';' makes Substring
                // throw and Scale returns null.
                var weightString = read.Substring(1, read.IndexOf(";") - 1).Trim();
                // No unit conversion is done; the number is returned as the scale sends it.
                weight = decimal.Parse(weightString, new CultureInfo("en-US"));
            }
            return weight;
        }
    }

    //RHEWA 82 / ES-D / A / T2E
    //PVI Instruments Caspian / rhewa 81 / rhewa 82
    public class Rhewa82Scale : ComScale
    {
        public Rhewa82Scale(string comPort, int baudRate, Parity parity, int dataBits, StopBits stopBits,
            string comFlowcontrol, int timeout)
            : base(comPort, baudRate, parity, dataBits, stopBits, comFlowcontrol, timeout)
        {
        }

        public override void PrepareSerialPort(SerialPort sp)
        {
            base.PrepareSerialPort(sp);
            sp.RtsEnable = true;
        }

        public override decimal? ReadFromPort(SerialPort sp)
        {
            decimal? weight = null;

            ASCIIEncoding encoding = new ASCIIEncoding();

            var command = encoding.GetBytes("<FP01>");
            sp.Write(command, 0, command.Length);
            //format can be setted by p pin. we use <FP01> for access this format
            //It is:<AA;LLLLLLLQ> woth gross weight only.
            //<AA> - 3 symbols - address
            //<LLLLLLLQ> - 8 symbols weight. 7 symbol - weight, 1 unit
            var read = sp.ReadTo(">");

            if (!string.IsNullOrEmpty(read) && read.Length >= 10)
            {
                // Skips the first two characters and parses the next ten, trimmed, as an en-US
                // number; any other character left in that slice makes Parse throw and Scale
                // return null. The value is not unit-converted.
                var weightString = read.Substring(2, 10).Trim();
                weight = decimal.Parse(weightString, new CultureInfo("en-US"));
            }
            return weight;
        }
    }

    //Not supported
    //http://www.epelsa.com.br/manuais/port/MA40~1.PDF - Epelsa MA 40
    public class EpelsaMA40Scale : ComScale
    {
        public EpelsaMA40Scale(string comPort, int baudRate, Parity parity, int dataBits, StopBits stopBits,
            string comFlowcontrol, int timeout) :
                base(comPort, baudRate, parity,  dataBits, stopBits, comFlowcontrol, timeout)
        {
        }

        public override decimal? ReadFromPort(SerialPort sp)
        {
            decimal? weight = null;

            // WriteLine appends the port's NewLine after the request character.
            sp.WriteLine("$");

            var readTo = sp.ReadTo("\r");

//STRING RECEIVED 
//Old equipment Current equipment String Format Example 
//ST,NT,+ ST,NT,GS,+ 01.33kg 
//ST,GS,+ ST,GS,+ 
            if (readTo != null && readTo.Length > 2)
            {
                // Drops the first two characters of the text before the carriage return and parses
                // the rest; no unit handling is done.
                weight = decimal.Parse(readTo.Substring(2), new CultureInfo("en-US"));
            }
            return weight;
        }
    }

    //Untested:
    //*I* GR/NT kg CR/LF = ST,GS, NT ,kg CR/LF
    //US STABLE
    public class MettlerToledoSpiderStableScale : ComScale
    {
        public MettlerToledoSpiderStableScale(string comPort, int baudRate, Parity parity, int dataBits, StopBits stopBits,
            string comFlowcontrol, int timeout) : base(comPort, baudRate, parity, dataBits, stopBits, comFlowcontrol,
                timeout)
        {
        }

        /// <summary>
        /// Метод для получения веса с весов Mettler Toledo SPIDER, в случае устойчивого статуса
        /// </summary>
        /// <param name="sp"></param>
        /// <returns>Вес</returns>
        public override decimal? ReadFromPort(SerialPort sp)
        {
            try
            {
                // Starts at -1, but TryParse below overwrites it, with 0 when parsing fails.
                decimal weight = -1;
                byte[] buffer = new byte[1024];
                byte[] message = new byte[3];
                message[0] = 83; //S
                message[1] = 13; //\r
                message[2] = 10; //\n

                sp.Write(message, 0, message.Length);
                string reedBuf = "";

                int endIndex = 0;
                // Reads raw chunks until a point with two characters after it has arrived;
                // otherwise only a read timeout, thrown by Read, ends the loop.
                while (endIndex <= 0)
                {
                    var count = sp.Read(buffer, 0, 1024);
                    // Nulls, '?' and every 'S' are dropped from each chunk before it is appended,
                    // so only the remaining characters count for the point search.
                    reedBuf += Encoding.ASCII.GetString(buffer, 0, count).Replace("\0", "").Replace("?","").Replace("S","");
                    //parse only if point exist and at least 2 decimal extists
                    if (reedBuf.Contains(".") && reedBuf.Length >= reedBuf.IndexOf(".") + 3)
                    {
                        // endIndex points at the second character after the point: for '  4.25 kg'
                        // the point is at 3, endIndex is 5 and the slice below is '  4.25'.
                        endIndex =  reedBuf.IndexOf(".") + 2;
                    }
                }
                // NumberStyles.Any accepts the leading spaces; a failed parse sets weight to 0
                // instead of throwing.
                decimal.TryParse(reedBuf.Substring(0,endIndex+1),
                    System.Globalization.NumberStyles.Any, new CultureInfo("en-US"), out weight);
                return weight;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // Rethrown after logging, so Scale still catches it and returns null.
                throw;
            }
            finally
            {
                if (sp != null)
                {
                    // Closed here, so Scale's IsOpen check finds the port already shut.
                    sp.Close();
                }
            }     
        }
    }

    //<SomeWeight><ST,GS,kg CR/LF>
    //0 - SomeWeight - unknown in context of returned data
    //1 - ST St - Stable, Us - Unstable
    //2 - GS - always
    //3 - kg - unit 
    public class MettlerToledoSpiderScale : ComScale
    {
        public MettlerToledoSpiderScale(string comPort, int baudRate, Parity parity, int dataBits, StopBits stopBits,
            string comFlowcontrol, int timeout) : base(comPort, baudRate, parity, dataBits, stopBits, comFlowcontrol,
                timeout)
        {
        }

        /// <summary>
        /// Метод для получения веса с весов Mettler Toledo SPIDER, в случае устойчивого и неустойчивого статусов
        /// </summary>
        /// <param name="sp"></param>
        /// <returns>Вес</returns>
        public override decimal? ReadFromPort(SerialPort sp)
        {
            //[010/730/I][kg]S S      4.25 kg
            try
            {
                decimal weight = -1;
            
                byte[] message = new byte[4];
                message[0] = 83; //S
                message[1] = 73; //I
                message[2] = 13; //\r
                message[3] = 10; //\n
                // Sends the two-letter request followed by CR LF and reads one reply line.
                sp.Write(message, 0, message.Length);

                var rs = sp.ReadLine();
                // kg is tested before g so it is not taken for grams; in the sample reply the [kg]
                // header already matches.
                if (!string.IsNullOrEmpty(rs))
                {
                    //_unit = kg lb g
                    string _unit = rs.Contains("kg") ? "kg" : rs.Contains("lb") ? "lb" : rs.Contains("g") ? "g" : rs.Contains("t") ? "t" : string.Empty;
                    //SS      4.25 kg
                    var weightStrFullIndex = rs.IndexOf("S S");
                    // Keeps the text after the first 'S S', so the sample reply becomes '
                    // 4.25 kg'; if 'S S' is missing, IndexOf gives -1 and the cut starts at offset
                    // 2.
                    rs = rs.Substring(weightStrFullIndex+3, rs.Length - (weightStrFullIndex+3));
                    //      4.25 kg
                    var weightStrEndIndex = rs.IndexOf(_unit);
                    // Cuts after the first unit match: 'kg' sits at 11 in '      4.25 kg', so 13
                    // characters are kept and trimmed to '4.25 kg'. With no unit, IndexOf('') is
                    // 0, the text becomes empty and the parse below throws, giving -1.
                    rs = rs.Substring(0, weightStrEndIndex + _unit.Length).Trim();
                    //clean other symbols
                    rs = Regex.Replace(rs, @"[^\d,.]", "");
                    
                    // The regex has left only digits, commas and points, so '4.25 kg' is parsed as
                    // '4.25'.
                    weight = decimal.Parse(rs, new CultureInfo("en-US"));
                    // Only positive readings are converted; kg needs no case, and zero or negative
                    // values are returned as read.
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
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed; the method then returns -1, which Scale passes
                // on.
                Console.WriteLine(ex.Message);
            }
            finally
            {
                if (sp != null)
                {
                    sp.Close();
                }

            }
           
            return -1;
        }
    }

    /// <summary>
    /// Polls with s CR LF and reads one fixed-width line.
    /// </summary>
    public class KernDE35K5DLScale : ComScale
    {
        const string messageGetWeight = "s";

        public KernDE35K5DLScale(string comPort, int baudRate, Parity parity, int dataBits, StopBits stopBits,
            string comFlowcontrol, int timeout)
            : base(comPort, baudRate, parity, dataBits, stopBits, comFlowcontrol, timeout)
        {
        }

        /// <summary>
        /// Метод для получения веса с весов KERN DE35K5DL, в случае устойчивого статуса[03:42:08]    ST,GS,+      3.430 Kg
        /// </summary>
        /// <param name="sp"></param>
        /// <returns>Вес</returns>
        public override decimal? ReadFromPort(SerialPort sp)
        {
            decimal? weight = null;

            byte[] message = new byte[3];
            message[0] = 115; //s
            message[1] = 13; //\r
            message[2] = 10; //\n
            sp.Write(message, 0, 3);

            var rs = sp.ReadLine();
            rs = rs.Replace("\r", "");
            // At least 16 characters are required once CR is removed; the slices below end at
            // offsets 12 and 15, and shorter replies leave weight null.
            if (!string.IsNullOrEmpty(rs) && rs.Length >= 16)
            {
                var weightString = rs.Substring(4, 8).Trim();
                // Lowercasing lets 'Kg', as in the sample reply, match the kg case.
                var _unit = rs.Substring(13, 2).ToLower().Trim();
                var weightInt = decimal.Parse(weightString, new CultureInfo("en-US"));
                // 1500 g becomes 1.5; an unrecognised unit leaves weight null.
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
    //03:42:08 ST,NT,+      1.500 Kg
    public class KernCKECDSScale : ComScale
    {
        public KernCKECDSScale(string comPort, int baudRate, Parity parity, int dataBits, StopBits stopBits,
            string comFlowcontrol, int timeout)
            : base(comPort, baudRate, parity, dataBits, stopBits, comFlowcontrol, timeout)
        {
        }

        /// <summary>
        /// Метод для получения веса с весов KERN CKE, в случае устойчивого статуса
        /// </summary>
        /// <param name="sp"></param>
        /// <returns>Вес</returns>
        public override decimal? ReadFromPort(SerialPort sp)
        {
            decimal? weight = null;

            byte[] message = new byte[3];
            message[0] = 115; //s
            message[1] = 13; //\r
            message[2] = 10; //\n
            sp.Write(message, 0, 3);

            var rs = sp.ReadLine();
            rs = rs.Replace("\r", "");
            // Same request, offsets and conversions as the class above; a reply shorter than 16
            // characters yields null rather than an exception.
            if (!string.IsNullOrEmpty(rs) && rs.Length >= 16)
            {
                var weightString = rs.Substring(4, 8).Trim();
                var _unit = rs.Substring(13, 2).ToLower().Trim();
                var weightInt = decimal.Parse(weightString, new CultureInfo("en-US"));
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

    ///<summary>
    ///Класс для опроса весов KERN CKE, в случае неуспешного выполнения команды скидываем статус и перемещаемся на новую строку
    ///</summary>
    public class KernCKECDSUnstableScale : ComScale
    {
        public KernCKECDSUnstableScale(string comPort, int baudRate, Parity parity, int dataBits, StopBits stopBits,
            string comFlowcontrol, int timeout)
            : base(comPort, baudRate, parity, dataBits, stopBits, comFlowcontrol, timeout)
        {
        }

        /// <summary>
        /// Метод для получения веса с весов KERN CKE, в случае неустойчивого статуса
        /// </summary>
        /// <param name="sp"></param>
        /// <returns>Вес</returns>
        public override decimal? ReadFromPort(SerialPort sp)
        {
            decimal? weight = null;

            byte[] message = new byte[3];
            message[0] = 115; //s
            message[1] = 13; //\r
            message[2] = 10; //\n
            sp.Write(message, 0, 3);

            var rs = sp.ReadLine();
            rs = rs.Replace("\r", "");
            // Parsing here is identical to the two classes above, so a change of offsets must be
            // made in all three.
            if (!string.IsNullOrEmpty(rs) && rs.Length >= 16)
            {
                var weightString = rs.Substring(4, 8).Trim();
                var _unit = rs.Substring(13, 2).ToLower().Trim();
                var weightInt = decimal.Parse(weightString, new CultureInfo("en-US"));
                switch (_unit)
                {
                    case "kg":
                        weight = weightInt;
                        break;
                    case "g":
                        weight = weightInt / 1000m;
                        break;
                    case "t":
                        weight = weightInt*1000m;
                        break;
                    case "lb":
                        weight = weightInt *0.45359237m;
                        break;
                }
            }

            return weight;
        }
    }

    /// <summary>
    /// Template for scales that answer one request with a fixed-layout line: subclasses supply the
    /// request text, minimum reply length and the character ranges of weight and unit, and
    /// ReadFromPort does the rest.
    /// </summary>
    public abstract class SimpleCommandComScale : ComScale
    {

        /// <summary>
        /// A new en-US culture is created on each access; subclasses can override it for replies in
        /// another number format.
        /// </summary>
        public virtual CultureInfo ParseCulture
        {
            get { return new CultureInfo("en-US"); }
        }

        /// <summary>
        /// Written with Write(string), so any line ending the scale needs must be part of this
        /// text.
        /// </summary>
        public abstract string RequestMessage { get; }
        /// <summary>
        /// Should reach at least the end of both ranges, or Substring can throw on a short reply.
        /// </summary>
        public abstract int MinAnswerLength { get; }

        public abstract int WeightPartStart { get; }
        public abstract int WeightPartLength { get; }

        public abstract int UnitPartStart { get; }
        public abstract int UnitPartLength { get; }

        protected SimpleCommandComScale(string comPort, int baudRate, Parity parity, int dataBits, StopBits stopBits, string comFlowcontrol, int timeout)
            : base(comPort, baudRate, parity, dataBits, stopBits, comFlowcontrol, timeout)
        {
        }

        /// <summary>
        /// Метод для получения веса с весов KERN KFB KFN, в случае устойчивого статуса
        /// </summary>
        /// <param name="sp"></param>
        /// <returns>Вес</returns>
        public override decimal? ReadFromPort(SerialPort sp)
        {
            decimal? weight = null;

            sp.Write(RequestMessage);

            var rs = sp.ReadLine();
            // Both CR and LF are removed before the length check, so MinAnswerLength counts
            // characters without line endings.
            rs = rs.Replace("\r", "").Replace("\n", "");
            if (!string.IsNullOrEmpty(rs) && rs.Length >= MinAnswerLength)
            {
                var weightString = rs.Substring(WeightPartStart, WeightPartLength).Trim();
                var _unit = rs.Substring(UnitPartStart, UnitPartLength).ToLower().Trim();
                // Parsed with ParseCulture; unit matching is case-insensitive because of ToLower.
                var weightInt = decimal.Parse(weightString, ParseCulture);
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

    /// <summary>
    /// A reply of at least 15 characters has the weight in characters 5 to 12 and the unit in 13 to
    /// 14; 13 plus 2 equals the 15-character minimum, so both slices always fit.
    /// </summary>
    public class KernKFBKFNScale : SimpleCommandComScale
    {

        public KernKFBKFNScale(string comPort, int baudRate, Parity parity, int dataBits, StopBits stopBits, string comFlowcontrol, int timeout)
            : base(comPort, baudRate, parity, dataBits, stopBits, comFlowcontrol, timeout)
        {
        }

        public override string RequestMessage
        {
            // No line ending is appended, since the base writes the text as is.
            get { return "s"; }
        }

        public override int MinAnswerLength
        {
            get { return 15; }
        }

        public override int WeightPartStart
        {
            get { return 5; }
        }

        public override int WeightPartLength
        {
            get { return 8; }
        }

        public override int UnitPartStart
        {
            get { return 13; }
        }

        public override int UnitPartLength
        {
            get { return 2; }
        }
    }

    public class OhausT31PScale : ComScale
    {
        public OhausT31PScale(string comPort, int baudRate, Parity parity, int dataBits, StopBits stopBits, string comFlowcontrol, int timeout)
            : base(comPort, baudRate, parity, dataBits, stopBits, comFlowcontrol, timeout)
        {            
        }

        public override decimal? ReadFromPort(SerialPort sp)
        {
            decimal? weight = null;

            byte[] message = new byte[4];
            message[0] = 73; //I
            message[1] = 80; //P
            message[2] = 13; //\r
            message[3] = 10; //\n
            sp.Write(message, 0, 4);

            var rs = sp.ReadLine();
            if (!string.IsNullOrEmpty(rs))
            {
                // Splits by single spaces: the first token is skipped, the second is the weight,
                // and the third, ending at a '?' if present or else at the next space, is the
                // unit. 'N 1.250 kg ' gives '1.250' and 'kg'; a double space yields an empty
                // weight and Parse throws.
                int offSet = rs.IndexOf(" ", StringComparison.Ordinal);
                rs = rs.Substring(offSet + 1, rs.Length - (offSet + 1));
                offSet = rs.IndexOf(" ", StringComparison.Ordinal);
                var weightString = rs.Substring(0, offSet);
                rs = rs.Substring(offSet + 1, rs.Length - (offSet + 1));
                // Without a '?' or a space after the unit, IndexOf returns -1 and Substring
                // throws, so Scale returns null.
                offSet = rs.IndexOf(rs.Contains("?") ? "?" : " ", StringComparison.Ordinal);
                var _unit = rs.Substring(0, offSet);

                var weightInt = decimal.Parse(weightString, new CultureInfo("en-US"));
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
                    // Unlike the other parsers, an unknown unit is taken as kilograms instead of
                    // giving null.
                    default:
                        weight = weightInt;
                        break;
                }
            }
            return weight;
        }
    }    
}

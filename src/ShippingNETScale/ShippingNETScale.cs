/*
 * Exposes a COM-visible entry point that turns raw connection settings into a scale driver and
 * returns that driver's weight. Scale normalises the serial settings and picks a driver class by
 * numeric model ID. Serial models get the COM settings, and network models get a parsed IP address
 * and port. It then calls the driver's Scale once. The IObjectSafety members answer COM hosts'
 * option queries with fixed values.
 */
using System;
using System.Runtime.InteropServices;
using ShippingNETScale.ComScales;
using System.IO.Ports;
using System.Net;

namespace ShippingNETScale
{
    /// <summary>
    /// The fixed GUID gives the class a stable COM identity. AutoDual generates a dual class
    /// interface, so late-bound callers reach the public methods directly.
    /// </summary>
    [Guid("178A1E3C-7B9A-4EE4-95FA-785FEF8B1002"), ClassInterface(ClassInterfaceType.AutoDual)]
    public class ShippingNETScale : IShippingNETScale, IObjectSafety
    {       
        /// <summary>
        /// Returns null when the model ID matches no case, and otherwise whatever the chosen driver
        /// returns. Nothing here catches exceptions, so parse and driver errors reach the caller.
        /// </summary>
        public decimal? Scale(int scaleLanguageID, string connectionType, string ipAddress, int ipPort, int comPort, int comBaud, int comBits, string comParity, int comStopBits, string comFlowcontrol, bool isCalibrated, int timeout)
        {

            decimal? grossWeightKg = null;
            // The port number becomes a port name; for example 3 gives "COM3". The name is built
            // even for network models, which do not use it.
            var comPortFullName = "COM" + comPort;

            // 0 means unset: baud falls back to 9600 and data bits to 8. For example, comBaud 0
            // gives 9600, while 19200 passes through unchanged.
            var comBaudValue = comBaud == 0 ? 9600 : comBaud;
            var comBitsValue = comBits == 0 ? 8 : comBits;
            // Flow control is handed to the serial drivers unchanged.
            var comFlowcontrolValue = comFlowcontrol;

            //Parity
            Parity comParityValue = Parity.None;

            // The letter codes are case-sensitive. Any other value, null included, leaves
            // Parity.None.
            switch (comParity)
            {
                case "E":
                    comParityValue = Parity.Even;
                    break;
                case "M":
                    comParityValue = Parity.Mark;
                    break;
                case "N":
                    comParityValue = Parity.None;
                    break;
                case "O":
                    comParityValue = Parity.Odd;
                    break;
                case "S":
                    comParityValue = Parity.Space;
                    break;
            }

            //StopBits
            StopBits comStopBitsValue = StopBits.One;

            // 0, 1 and 2 map directly. Any other count falls back to StopBits.One.
            switch (comStopBits)
            {
                case 0:
                    comStopBitsValue = StopBits.None;
                    break;
                case 1:
                    comStopBitsValue = StopBits.One;
                    break;
                case 2:
                    comStopBitsValue = StopBits.Two;
                    break;
            }

            IScale scale = null;
            // IDs 8, 9, 13, 14, 15 and 18 are network models built from ipAddress and ipPort. The
            // other positive IDs listed get the normalised serial settings, and -1 picks a test
            // scale.
            switch (scaleLanguageID)
            {
                case 1: //AVERY_BERKEL_C316
                    scale = new AveryBerkelC316Scale(comPortFullName, comBaudValue, comParityValue, comBitsValue, comStopBitsValue, comFlowcontrolValue, timeout);
                    break;
                case 2: //EPELSA_MA40
                    scale = new EpelsaMA40Scale(comPortFullName, comBaudValue, comParityValue, comBitsValue, comStopBitsValue, comFlowcontrolValue, timeout);
                    break;
                case 3: //MET_TOLEDO_SP620
                    scale = new MettlerToledoSpiderScale(comPortFullName, comBaudValue, comParityValue, comBitsValue, comStopBitsValue, comFlowcontrolValue, timeout);
                    break;
                case 4: //RHEWA_82
                    scale = new Rhewa82Scale(comPortFullName, comBaudValue, comParityValue, comBitsValue, comStopBitsValue, comFlowcontrolValue, timeout);
                    break;
                case 5: //KERN_CK_EC_DS
                    scale = new KernCKECDSScale(comPortFullName, comBaudValue, comParityValue, comBitsValue, comStopBitsValue, comFlowcontrolValue, timeout);
                    break;
                case 6: //KERN_CK_EC_DS_UNSTABLE
                    scale = new KernCKECDSUnstableScale(comPortFullName, comBaudValue, comParityValue, comBitsValue, comStopBitsValue, comFlowcontrolValue, timeout);
                    break;
                case 7: //KERN_KFN_KB_KFB
                    scale = new KernKFBKFNScale(comPortFullName, comBaudValue, comParityValue, comBitsValue, comStopBitsValue, comFlowcontrolValue, timeout);
                    break;
                case 8: //SARTORIUS_MIDRICS1_TCP
                    // IPAddress.Parse throws on a null or malformed address before any driver is
                    // created.
                    scale = new SartoriusMidrics1(IPAddress.Parse(ipAddress), ipPort, timeout);
                    break;
                case 9: //AVERY_WEIGHTRONIX_TCP
                    scale = new AveryWeighTronix(IPAddress.Parse(ipAddress), ipPort, timeout);
                    break;
                case 10: //KERN_DE_35K235K5DL
                    scale = new KernDE35K5DLScale(comPortFullName, comBaudValue, comParityValue, comBitsValue, comStopBitsValue, comFlowcontrolValue, timeout);
                    break;
                case 11: //SYSTEC_IT3100A
                    scale = new SysTecIT3100A(comPortFullName, comBaudValue, comParityValue, comBitsValue, comStopBitsValue, comFlowcontrolValue, timeout);
                    break;
                case 12: //OHAUS_T31P
                    scale = new OhausT31PScale(comPortFullName, comBaudValue, comParityValue, comBitsValue, comStopBitsValue, comFlowcontrolValue, timeout);
                    break;
                case 13: //BIZERBA_CM2001_TCP
                    scale = new BizerbaScale(IPAddress.Parse(ipAddress), ipPort, timeout);
                    break;
                case 14: //MET_TOLEDO_TCP
                    scale = new MettlerToledoTCPScale(IPAddress.Parse(ipAddress), ipPort, timeout);
                    break;
                case 15: //MET_TOLEDO_TCP_STABLE
                    scale = new MettlerToledoTCPScaleStableWeight(IPAddress.Parse(ipAddress), ipPort, timeout);
                    break;
                case 16: //MET_TOLEDO_SPIDER_STABLE
                    scale = new MettlerToledoSpiderStableScale(comPortFullName, comBaudValue, comParityValue, comBitsValue, comStopBitsValue, comFlowcontrolValue, timeout);
                    break;
                case 17: //RHEWA_83
                    scale = new Rhewa83NScale(comPortFullName, comBaudValue, comParityValue, comBitsValue, comStopBitsValue, comFlowcontrolValue, timeout);
                    break;
                case 18: //KERN_KFN_KB_KFB_TCP
                    scale = new KernKFBKFNTCPScale(IPAddress.Parse(ipAddress), ipPort, timeout);
                    break;
                case 19: //BLODERER_DFWL
                    scale = new BlodererDFWLScale(comPortFullName, comBaudValue, comParityValue, comBitsValue, comStopBitsValue, comFlowcontrolValue, timeout);
                    break;
                case 20: //RHEWA_82C
                    scale = new Rhewa82CScale(comPortFullName, comBaudValue, comParityValue, comBitsValue, comStopBitsValue, comFlowcontrolValue, timeout);
                    break;
                // Only the exact, case-sensitive text "TCPIP" selects the network test scale. Any
                // other value, null included, uses the serial test scale.
                case -1: //TEST_TCP
                    if (connectionType == "TCPIP")
                    {
                        // The network test scale takes no address or timeout, because it opens no
                        // connection.
                        scale = new TestTCPIPScale();
                    }
                    else
                    {
                        scale = new TestComScale(comPortFullName, comBaudValue, comParityValue, comBitsValue, comStopBitsValue, comFlowcontrolValue, timeout);
                    }
                    break;
            }

            // The driver is asked for a weight only when an ID matched.
            if (scale != null)
            {
                grossWeightKg = scale.Scale();
            }

            return grossWeightKg;
        }


        #region IObjectSafety Members

        /// <summary>
        /// The getter ORs these two flags into 0x3.
        /// </summary>
        private const int INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x00000001;
        private const int INTERFACESAFE_FOR_UNTRUSTED_DATA = 0x00000002;
        private const int S_OK = 0;

        /// <summary>
        /// Reports both flags as supported and enabled for any interface ID and returns S_OK.
        /// </summary>
        public int GetInterfaceSafetyOptions(ref Guid riid, out int pdwSupportedOptions, out int pdwEnabledOptions)
        {
            pdwSupportedOptions = INTERFACESAFE_FOR_UNTRUSTED_CALLER | INTERFACESAFE_FOR_UNTRUSTED_DATA;
            pdwEnabledOptions = INTERFACESAFE_FOR_UNTRUSTED_CALLER | INTERFACESAFE_FOR_UNTRUSTED_DATA;
            return S_OK;
        }

        /// <summary>
        /// Accepts any requested options and returns S_OK without storing or checking them.
        /// </summary>
        public int SetInterfaceSafetyOptions(ref Guid riid, int dwOptionSetMask, int dwEnabledOptions)
        {
            return S_OK;
        }

        #endregion
    }

    /// <summary>
    /// COM import of IObjectSafety by its interface ID. Because it derives from IUnknown only, the
    /// methods must stay in this declared order to match the vtable.
    /// </summary>
    [ComImport, Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IObjectSafety
    {
        /// <summary>
        /// PreserveSig hands the HRESULT back as an int instead of turning failures into
        /// exceptions.
        /// </summary>
        [PreserveSig]
        int GetInterfaceSafetyOptions(ref Guid riid, out int pdwSupportedOptions, out int pdwEnabledOptions);
        /// <summary>
        /// The masks are marshalled as unsigned 32-bit values.
        /// </summary>
        [PreserveSig]
        int SetInterfaceSafetyOptions(ref Guid riid, [MarshalAs(UnmanagedType.U4)]int dwOptionSetMask, [MarshalAs(UnmanagedType.U4)]int dwEnabledOptions);
    }
}

/*
 * One-call contract: model, serial and network settings go in, and an optional weight comes out.
 */
namespace ShippingNETScale
{
    public interface IShippingNETScale
    {
        decimal? Scale(int scaleLanguageID, string connectionType, string ipAddress, int ipPort, int comPort, int comBaud, int comBits, string comParity, int comStopBits, string comFlowcontrol, bool isCalibrated, int timeout);
    }
}

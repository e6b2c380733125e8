/*
 * Declares a readable and writable integer Timeout for every IScale.
 */
namespace ShippingNETScale
{
    public partial interface IScale
    {
        int Timeout
        {
            get;
            set;
        }
    }
}

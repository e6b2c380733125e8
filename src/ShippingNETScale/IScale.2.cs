namespace ShippingNETScale
{
    public interface IScale
    {
        int Timeout
        {
            get;
            set;
        }

        decimal? Scale();
    }
}

namespace ShippingNETScale
{
    public partial interface IScale
    {
        /// <summary>
        /// Read weight of item from scale
        /// </summary>
        /// <returns>Weight of item, in KG</returns>
        decimal? Scale();
    }
}

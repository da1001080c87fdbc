namespace ChannelProfileConfig
{
    // The unit-dependent number format, kept free of WPF.
    public partial class FX_ChannelProfilePage_ViewModel
    {
        /// <summary>
        /// Decimals depend on the unit: 12.345 gives "12.3" in mm and cm, "12.35" in in, "12.345"
        /// in ft, and "12.3450" in m. Other units use the default format. The current culture
        /// supplies the decimal separator.
        /// </summary>
        public static string FormatAxisValue(double val, string? unit)
        {
            string newVal = val.ToString();
            switch (unit)
            {
                case "mm":
                case "cm":
                    newVal = val.ToString("0.0"); // one decimal point for mm and cm
                    break;
                case "in":
                    newVal = val.ToString("0.00"); // two decimal points for in
                    break;
                case "ft":
                    newVal = val.ToString("0.000"); // three decimal points for ft
                    break;
                case "m":
                    newVal = val.ToString("0.0000"); // four decimal points for m
                    break;
                default:
                    break;
            }
            return newVal;
        }
    }
}

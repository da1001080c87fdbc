/*
 * Holds a pair of double values, one for each of two columns.
 */
using CsvHelper.TypeConversion;
namespace ChannelProfileConfig
{
    public class TableData
    {
        public double FirstColumn { get; set; }
        public double SecondColumn { get; set; }
    }

}

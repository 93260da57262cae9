/*
 * Converts an 18-character timestamp to a 15-character one by subtracting 1911 from the leading
 * four-digit year and dropping the last three characters. It converts back by adding 1911 and
 * appending "000". Other lengths, or a non-numeric year, come back unchanged.
 */
namespace Dornerel.API.Library.Helper
{
    public static class CTHelper
    {

        public static string ToTransactionTime(string s)
        {
            if (s.Length == 18)
            {

                if (int.TryParse(s.Substring(0, 4), out int year))
                {
                    year -= 1911;
                    s = year.ToString("0000") + s.Substring(4, 11);
                }
            }
            return s;
        }

        public static string ToCT_TransactionTime(string s)
        {
            if (s.Length == 15)
            {
                if (int.TryParse(s.Substring(0, 4), out int year))
                {
                    year += 1911;

                    s = year.ToString("0000") + s.Substring(4) + "000";
                }
            }
            return s;
        }
    }
}

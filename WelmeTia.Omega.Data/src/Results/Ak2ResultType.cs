/*
 * Maps AK2's numeric result-type codes 1 to 4 to the labels DNS, DNF, DQ and NM, which are used
 * both as the displayed result and as a status.
 */
namespace WelmeTia.Omega.Data.Results
{
    public class Ak2ResultType
    {
        public const int DNS = 1;
        public const int DNF = 2;
        public const int DQ = 3;
        public const int NM = 4;

        /// <summary>
        /// A known code takes precedence over the mark, so ("10.52", 3) gives "DQ". Without one,
        /// "00.00" and "0.00" become empty, and any other value, including null, is returned
        /// unchanged: ("10.52", null) gives "10.52".
        /// </summary>
        public static string ConvertToRealResult(string bestResult, int? resultType)
        {
            switch (resultType)
            {
                case DNS:
                    return "DNS";
                case DNF:
                    return "DNF";
                case DQ:
                    return "DQ";
                case NM:
                    return "NM";
                default:
                    break;
            }

            if (bestResult == "00.00" || bestResult == "0.00")
            {
                return string.Empty;
            }

            return bestResult;
        }

        internal static string ConvertToStatus(int? resultType)
        {
            switch (resultType)
            {
                case DNS:
                    return "DNS";
                case DNF:
                    return "DNF";
                case DQ:
                    return "DQ";
                case NM:
                    return "NM";
                default:
                    break;
            }

            // Null, or any code other than 1 to 4, gives no status.
            return null;
        }
    }
}

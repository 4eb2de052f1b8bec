namespace MELTARO.DALDEVEX.Common
{
    /// <summary>
    /// Mapping of detailtype which represents the output of a few protocol output information of a detailed register entity
    /// and to get the out.
    /// </summary>
    public static class DetailTypeExtensions
    {
        /// <summary>
        /// ToString extension method
        /// </summary>
        /// <param name="detailType">Detailtype which will be converted to an abbreviation as stiring</param>
        /// <returns>Detail Type</returns>
        public static string ToVerboseString(this DetailType detailType)
        {
            // Every listed value maps to a three-letter code except InitCertificate, which returns
            // its full name, so callers cannot assume a fixed width.
            switch (detailType)
            {
                case DetailType.Nothing:
                    return "---";
                case DetailType.RegisterTransaction:
                    return "TRA";
                case DetailType.ReferenceTransaction:
                    // Reference function
                    return "REF";
                case DetailType.RegisterAttachment:
                    return "ATT";
                case DetailType.OperationLog:
                    return "LOG";
                case DetailType.InitCertificate:
                    return "InitCertificate";
                case DetailType.PeriodKey:
                    return "PER";
            }
            // Any value not listed, including an integer cast to DetailType, returns "???" rather
            // than throwing.
            return "???";
        }
    }
}

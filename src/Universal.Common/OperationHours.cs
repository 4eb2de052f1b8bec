namespace Universal.Common
{
    using System;
    using System.Xml;
    using System.Xml.Serialization;

    /// <summary>
    /// Regular operation hours of one day of the week
    /// </summary>
    public class OperationHours
    {
        public DayOfWeek DayOfWeek { get; set; }

        /// <summary>
        /// Not serialized directly; FromTimeXml carries this value as an xs:duration string.
        /// </summary>
        [XmlIgnore]
        public TimeSpan FromTime { get; set; }

        [XmlIgnore]
        public TimeSpan ToTime { get; set; }

        // XmlSerializer of the .NET Framework writes TimeSpan as an empty element: use xs:duration
        [XmlElement( "FromTime" )]
        public string FromTimeXml
        {
            get { return XmlConvert.ToString( FromTime ); }
            // Expects xs:duration text, e.g. "PT8H30M" for 08:30; other text makes XmlConvert
            // throw FormatException.
            set { FromTime = XmlConvert.ToTimeSpan( value ); }
        }

        [XmlElement( "ToTime" )]
        public string ToTimeXml
        {
            get { return XmlConvert.ToString( ToTime ); }
            set { ToTime = XmlConvert.ToTimeSpan( value ); }
        }
    }

    /// <summary>
    /// A period that refines the regular operation hours (opened or closed)
    /// </summary>
    public class OperationHoursRefining
    {
        public DateTime FromTime { get; set; }

        public DateTime ToTime { get; set; }
    }
}

namespace Universal.Common
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using System.Xml.Serialization;

    /// <summary>
    /// Schedule of types of operation hours (normal operations to closed)
    /// </summary>
    [XmlRoot( "OperationHoursCalendar" )]
    public class OperationHoursCalendar
    {
        /// <summary>
        /// Leaves all three arrays null; IsWithinOperationHours needs them non-null, which the
        /// public constructor guarantees.
        /// </summary>
        protected OperationHoursCalendar()
        {
        }

        public OperationHoursCalendar(
            OperationHours[] baseOperationHours,
            OperationHoursRefining[] closedTimes,
            OperationHoursRefining[] openTimes )
        {
            // Null arguments become empty arrays, so the Any calls never see null.
            this.OperationHours = baseOperationHours ?? new OperationHours[0];
            this.ClosedTimes = closedTimes ?? new OperationHoursRefining[0];
            this.OpenTimes = openTimes ?? new OperationHoursRefining[0];
        }

        /// <summary>
        /// Default values of operation hours (unless refined by individual days)
        /// </summary>
        [XmlElement( "OperationHours" )]
        public OperationHours[] OperationHours
        { get; set; }

        /// <summary>
        /// Closed times override the OperationHours (like an exception)
        /// </summary>
        [XmlElement( "ClosedTimes" )]
        public OperationHoursRefining[] ClosedTimes
        { get; set; }

        /// <summary>
        /// Open times don't override the OperationHours, but function more like a new schedule unit.
        /// </summary>
        [XmlElement( "OpenTimes" )]
        public OperationHoursRefining[] OpenTimes
        { get; set; }

        /// <summary>
        /// Determines whether the specified date moment is within operation hours.
        /// </summary>
        /// <param name="moment">The date moment.</param>
        /// <returns>
        /// 	<c>true</c> if the specified date moment is within operation hours; otherwise, <c>false</c>.
        /// </returns>
        public bool IsWithinOperationHours( DateTime moment )
        {
            // Check for the non-overlapping values first in order to
            // allow both OpenTimes and ClosedTimes and where OpenTimes
            // would override values declared in ClosedTimes.

            // Check OpenTimes
            if( OpenTimes.Any( x => moment >= x.FromTime && moment <= x.ToTime ) )
            {
                // Open times win over closed times and over the weekly hours; both bounds are
                // inclusive.
                return true;
            }

            // Check ClosedTimes
            if( ClosedTimes.Any( x => moment >= x.FromTime && moment <= x.ToTime ) )
            {
                // Past this point only the weekly hours decide, matching day and time of day
                // inclusively, so an entry whose FromTime is after its ToTime never matches.
                return false;
            }

            // OperationHours
            return OperationHours.Any( x => { return moment.DayOfWeek == x.DayOfWeek && moment.TimeOfDay >= x.FromTime && moment.TimeOfDay <= x.ToTime; } );

        }

        /// <summary>
        /// Returns a <see cref="T:System.String"/> containing the XML representation of the current calendar.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.String"/> containing the XML representation of the current calendar.
        /// </returns>
        public string ToXmlString()
        {
            XmlSerializer serializer = new XmlSerializer( typeof( OperationHoursCalendar ) );

            using( StringWriter writer = new StringWriter() )
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                // No indentation or new lines, so the whole calendar comes out as one line of XML.
                settings.Indent = false;
                settings.NewLineHandling = NewLineHandling.None;

                // Writing through a StringWriter makes the XML declaration name utf-16, the
                // StringWriter's encoding.
                using( XmlWriter xmlWriter = XmlWriter.Create( writer, settings ) )
                {
                    serializer.Serialize( xmlWriter, this );
                }

                return writer.ToString();
            }
        }

        /// <summary>
        /// Returns a Operation hours calendar from a XML string.
        /// </summary>
        /// <param name="s">The string containing XML.</param>
        /// <returns></returns>
        public static OperationHoursCalendar FromXmlString( string s )
        {
            if( s == null )
            {
                return null;
            }

            XmlSerializer serializer = new XmlSerializer( typeof( OperationHoursCalendar ) );
            TextReader reader = new StringReader( s );
            // Malformed XML makes Deserialize throw InvalidOperationException.
            var calendar = (OperationHoursCalendar)serializer.Deserialize( reader );

            // XmlSerializer gives null for empty arrays
            return new OperationHoursCalendar( calendar.OperationHours, calendar.ClosedTimes, calendar.OpenTimes );
        }
    }
}

using System;
using System.Globalization;
using MELTARO.DALDEVEX.Common.Protocol;
using Universal.Common;

namespace MELTARO.DALDEVEX.Common
{
    /// <summary>
    /// Class that models the fiscal number and gives access to its subparts
    /// </summary>
    [CLSCompliant(false)]
    public class FiscalNumber
    {
        /// <summary>
        /// Contructs a FiscalNumber. If the fiscalnumber is ill formed, an exception is thrown.
        /// </summary>
        /// <param name="fiscalNumber">The iiscal number string</param>
        public FiscalNumber(string fiscalNumber)
        {
            if (fiscalNumber == null)
            {
                throw new ArgumentNullException("fiscalNumber");
            }
            // The last character is taken as the checksum as given. An empty string throws
            // ArgumentOutOfRangeException here, before any split.
            string fiscalnumberWithoutChecksum = fiscalNumber.Substring(0, fiscalNumber.Length - 1);
            // split it
            string[] fnparts = fiscalnumberWithoutChecksum.Split(SeperatorChars);

            if (fnparts == null)
            {
                throw new ArgumentException("Not a fiscalnumber");
            }

            // Zero, or two or more, hyphens before the checksum are rejected; SubNumber then
            // checks the length of the second part.
            if (fnparts.Length != 2)
            {
                throw new ArgumentException("Not a fiscalnumber 2");
            }
            // Initialise object for register number
            _registerNumberWithoutHyphen = fnparts[0];
            // Initialise object for subnumber
            _subNumber = new SubNumber(fnparts[1]);
            _checkSum = fiscalNumber.Substring(fiscalNumber.Length - 1);
        }

        /// <summary>
        /// Constructs a new fiscal number from parts (register number + subnumber)
        /// </summary>
        /// <param name="registerNumber">the 11 digit register number</param>
        /// <param name="year">the year</param>
        /// <param name="month">the month</param>
        /// <param name="day">the day</param>
        /// <param name="serialNumber">the serial number on that day</param>
        public FiscalNumber(string registerNumber, int year, int month, int day, int serialNumber)
        {
            _registerNumberWithoutHyphen = registerNumber;
            _subNumber = new SubNumber(year, month, day, serialNumber);
            // GenerateChecksum needs exactly 19 characters: register number, hyphen and subnumber.
            // Any other length makes it return '\0', and that character becomes the checksum.
            _checkSum = GenerateChecksum(FiscalNumberWithoutCheckSum).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Constructs a new fiscal number from parts (register number + subnumber)
        /// </summary>
        /// <param name="registerNumber">the 11 digit register number</param>
        /// <param name="dayCode">the day code</param>
        /// <param name="serialNumber">the serial number on that day</param>
        public FiscalNumber(string registerNumber, int dayCode, int serialNumber)
        {
            _registerNumberWithoutHyphen = registerNumber;
            _subNumber = new SubNumber(dayCode, serialNumber);
            _checkSum = GenerateChecksum(FiscalNumberWithoutCheckSum).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Leaves every field null. ToString then returns just "-", and the properties that read
        /// the subnumber throw NullReferenceException.
        /// </summary>
        public FiscalNumber()
        {
        }

        private string FiscalNumberWithoutCheckSum
        {
            get
            {
                return _registerNumberWithoutHyphen + SeperatorChar + _subNumber;
            }
        }

        /// <summary>
        /// The null object string representation
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // No use of stringbuilder here as conversion problems
            // in combination of string from index 0 to the end and the checksum cost cpu time
            // than only convert the days and serial to string and append it to the string
            return FiscalNumberWithoutCheckSum + _checkSum;
        }

        /// <summary>
        /// The register number
        /// </summary>
        public string RegisterNumber
        {
            get { return _registerNumberWithoutHyphen; }
        }

        /// <summary>
        /// The day number
        /// </summary>
        public uint DayCode
        {
            get { return (uint) _subNumber.DayCode; }
        }

        /// <summary>
        /// The serial number on that day
        /// </summary>
        public int Serial
        {
            get { return _subNumber.Serial; }
        }

        /// <summary>
        /// The year number
        /// </summary>
        public int YearOffset
        {
            get { return _subNumber.YearOffset; }
        }

        /// <summary>
        /// The month number
        /// </summary>
        public int Month
        {
            get { return _subNumber.Month; }
        }

        /// <summary>
        /// The day number
        /// </summary>
        public int Day
        {
            get { return _subNumber.Day; }
        }


        /// <summary>
        /// Check for valid register number ( len 11 so far)
        /// </summary>
        /// <param name="registerNumber"></param>
        /// <returns>return true if string is a register number</returns>
        public static bool IsValidRegisterNumber(string registerNumber)
        {
            if (String.IsNullOrWhiteSpace(registerNumber))
            {
                return false;
            }

            // Leading or trailing whitespace fails. The characters themselves are not checked,
            // only the length of 11.
            if (registerNumber != registerNumber.Trim())
            {
                return false;
            }

            if (registerNumber.Length != 11)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Generates the checksum for a 19 digit fiscalnumber.
        /// </summary>
        /// <param name="potentialFiscalNumber"></param>
        /// <returns></returns>
        public static char GenerateChecksum(string potentialFiscalNumber)
        {
            if (potentialFiscalNumber == null)
            {
                return '\0';
            }
            if (potentialFiscalNumber.Length != 19)
            {
                return '\0';
            }
            // Just working with ints
            int sum = 0;
            int index;
            for (index = 0; index < 19; index++)
            {
                // Multiplies the character codes, not digit values, by weights cycling 2, 3, 4, 5:
                // index 0 and index 4 both get weight 2.
                sum += potentialFiscalNumber[index] * (2 + (index % 4));
            }
            sum += 240;
            int i = 0;
            // Adds 5 until the sum divides by 11. Since 5 and 11 are coprime this takes 0 to 10
            // steps, so the result is one of the 11 characters from '0' upward. Example: a sum of
            // 12 reaches 22 after two steps, giving '2'.
            while (sum % 11 != 0)
            {
                sum += 5;
                i++;
            }
            return (char) ('0' + i);
        }

        /// <summary>
        /// Split the output in its components register number and fn number
        /// </summary>
        /// <example>REGNO111-111
        /// </example>
        /// <remarks>if its necessary to know if the string element is valid then use another overloaded method.</remarks>
        /// <remarks>This method is mainly used to avoid many if-elses in the code</remarks>
        /// <param name="fn">the fiscal number or register number</param>
        /// <param name="registerNumber">the register number part</param>
        /// <param name="subNumber">the sub number part or null if there is none</param>
        [Obsolete]
        public static void SplitFiscalNumberOrRegisterNumber(string fn, out string registerNumber, out string subNumber)
        {
            if (fn == null)
            {
                throw new ArgumentNullException("fn");
            }
            // Split by common first character
            string[] output = fn.Split(SeperatorChars, 2);
            // For example register number does not produce a valid fnNumber otherwise
            registerNumber = output[0];
            // Only the first hyphen splits: "REGNO111-111-2" gives "REGNO111" and "111-2". Without
            // a hyphen the subnumber is null.
            subNumber = output.Length > 1 ? output[1] : null;
        }

        /// <summary>
        /// Method copied from pure FN encapsulation and as static method in this class to avoid multiple reallocations
        /// because of instantiation of subclass
        /// </summary>
        /// <param name="fn"></param>
        /// <param name="registerNumber"></param>
        /// <param name="subNumber"></param>
        [Obsolete()]
        public static void SplitFiscalNumber(string fn, out string registerNumber, out string subNumber)
        {
            if (fn == null)
            {
                throw new ArgumentNullException("fn");
            }
            string[] output = fn.Split(SeperatorChars, 2);
            // A string without a hyphen throws here, unlike SplitFiscalNumberOrRegisterNumber.
            if (output.Length < 2)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Invalid format of fn \"{0}\". Expected: At least two parts seperated by '{1}'.", fn, SeperatorChar));
            }
            registerNumber = output[0];
            subNumber = output[1];
        }

        /// <summary>
        /// Checks if a string passes the fiscal number format test and returns true if so.
        /// </summary>
        /// <param name="fiscalNumber"></param>
        /// <param name="reason"></param>
        /// <returns></returns>
        public static bool IsValidFiscalNumber(string fiscalNumber, out string reason)
        {
            int index = 0;
            // The parser starts at index 0 and signals failure with a null result and a reason.
            string result = Parser.ParseFiscalNumber(fiscalNumber, ref index, out reason);

            return (result != null);
        }

        #region Control constants

        private const char SeperatorChar = '-';
        /// <summary>
        /// One shared array for every Split call in this class.
        /// </summary>
        private static readonly char[] SeperatorChars = new char[] {SeperatorChar};

        /// <summary>
        /// The register number
        /// </summary>
        private readonly string _registerNumberWithoutHyphen;

        private readonly SubNumber _subNumber;

        #endregion

        /// <summary>
        /// The checksum character
        /// </summary>
        private readonly string _checkSum;
    }

    /// <summary>
    /// Model of the invisiblestring within an efractfn succedent the 11 byte regitsernumber (alha numeric 0-9A-Z - hyphen)
    /// </summary>
    public class SubNumber
    {
        #region Offset parameter for fiscal number

        public const int SerialNumberMinValue = 0;
        /// <summary>
        /// Equals 34*10*34*34 - 1: the serial fills four places of bases 34, 10, 34 and 34, which
        /// gives 393040 values from 0.
        /// </summary>
        public const int SerialNumberMaxValue = 393039;
        /// <summary>
        /// Split reads only the first seven characters, so an eighth character passes the length
        /// check but is ignored.
        /// </summary>
        public const int ExpectedLengthMin = 7;
        public const int ExpectedLengthMax = 8;
        public const int MaxDay = 31;
        public const int MinDay = 1;
        public const int MaxMonth = 12;
        public const int MinMonth = 1;
        public const int MaxYear = 9;
        public const int MinYear = 0;
        
        #endregion

        #region Object access control
        /// <summary>
        /// Computed through Split from coded strings. As static readonly fields they are set in
        /// declaration order on first use of the type, before AddPrivate divides by OneYear,
        /// OneMonth and OneDay.
        /// </summary>
        public static readonly int MinValue = SubNumberToInt32("0110000");
        public static readonly int MaxValue = SubNumberToInt32("9CXZ9ZZ");
        public static readonly int OneYear = SubNumberToInt32("1110000");
        public static readonly int OneMonth = SubNumberToInt32("0210000");
        public static readonly int OneDay = SubNumberToInt32("0120000");
        #endregion
        #region Object

        /// <summary>
        /// Default constructor with initial integer numbers
        /// </summary>
        /// <param name="year"></param>
        /// <param name="month"></param>
        /// <param name="day"></param>
        /// <param name="serialNumber"></param>
        public SubNumber(int year, int month, int day, int serialNumber)
        {
            // Only the last decimal digit of the year is kept: 2024 becomes 4. Month, day and
            // serial are stored without range checks.
            _year = year % 10;
            Month = month;
            Day = day;
            Serial = serialNumber;
        }

        /// <summary>
        /// Constructor for conversion with initial integer numbers
        /// </summary>
        /// <param name="dayCode"></param>
        /// <param name="serialNumber"></param>
        public SubNumber(int dayCode, int serialNumber)
        {
            // Inverse of DayCode by decimal fields: 30714 gives year 3, month 7, day 14. Here the
            // year is not reduced modulo 10.
            _year = dayCode / 10000;
            dayCode -= _year * 10000;

            _month = dayCode / 100;
            dayCode -= _month * 100;

            _day = dayCode;
            Serial = serialNumber;
        }

        /// <summary>
        /// Constructor with initial integer numbers
        /// </summary>
        /// <param name="subNumber">the subnumber parameter</param>
        public SubNumber(string subNumber)
        {
            int year;
            int month;
            int day;
            int serial;
            Split(subNumber, out year, out month, out day, out serial);
            _year = year % 10;
            Month = month;
            Day = day;
            Serial = serial;
        }

        #endregion

        #region Properties

        public int YearOffset
        {
            get { return _year; }
            set { _year = value % 10; }
        }

        public int Month
        {
            get { return _month; }
            set { _month = value; }
        }

        public int DayCode
        {
            // Decimal packing: year 3, month 7, day 14 gives 30714.
            get { return ((_year % 10) * 10000) + (_month * 100) + _day; }
        }

        public int Day
        {
            get { return _day; }
            set { _day = value; }
        }

        public int Serial
        {
            get { return _serial; }
            set { _serial = value; }
        }
        #endregion

        /// <summary>
        /// To string method for the efract format.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return String.Format(CultureInfo.InvariantCulture, "{0}{1}{2}{3}",
                AlphaNumericFormatting.CodeChar(_year),
                AlphaNumericFormatting.CodeChar(_month),
                AlphaNumericFormatting.CodeChar(_day),
                SerialNumberToString(_serial));
        }

        /// <summary>
        /// getter method for serial number
        /// </summary>
        /// <param name="serialNumber">serial number</param>
        private static string SerialNumberToString(int serialNumber)
        {
            // Lowest place first, then written in reverse so the highest place leads. Example: 35
            // yields place values 1, 1, 0, 0, written as 0, 0, 1, 1. Split reads the same places
            // back from positions 3 to 6.
            int numChar1 = ExtractLastDigit(ref serialNumber, 34);
            int numChar2 = ExtractLastDigit(ref serialNumber, 34);
            int numChar3 = ExtractLastDigit(ref serialNumber, 10);
            int numChar4 = ExtractLastDigit(ref serialNumber, 34);
            var sb = new System.Text.StringBuilder(4);
            sb.Append(AlphaNumericFormatting.CodeChar(numChar4));
            sb.Append(AlphaNumericFormatting.CodeChar(numChar3));
            sb.Append(AlphaNumericFormatting.CodeChar(numChar2));
            sb.Append(AlphaNumericFormatting.CodeChar(numChar1));
            return sb.ToString();
        }

        /// <summary>
        /// Extracts a single 'digit' of a number and truncates the number according to bit base.
        /// </summary>
        private static int ExtractLastDigit(ref int number, int codeBase)
        {
            int singleDigit = number % codeBase;
            number = number - singleDigit;
            number = number / codeBase;
            return singleDigit;
        }

        public int ToInt32()
        {
            return ToInt32(_year, _month, _day, _serial);
        }

        private static int ToInt32(int year, int month, int day, int serialNumber)
        {
            // Mixed radix over months of 31 days and 393040 serials per day. Year 0, month 2, day
            // 1, serial 0 gives 31 * 393040 = 12184240. Year 9, month 12, day 31 with the largest
            // serial gives 1462108799, still below int.MaxValue.
            int tmp = (((year*MaxMonth) + month) - 1);
            tmp = (tmp*MaxDay) + day - 1;
            tmp = tmp*34*10*34*34 + serialNumber;
            return tmp;
        }

        /// <summary>
        /// Performs the split operation on constructor level in a static split object handling.
        /// </summary>
        /// <param name="subNumber"></param>
        /// <param name="year"></param>
        /// <param name="month"></param>
        /// <param name="day"></param>
        /// <param name="serial"></param>
        private static void Split(string subNumber, out int year, out int month, out int day, out int serial)
        {
            ValidateSubNumberLength(subNumber);
            // Positions 0 to 2 are year, month and day. The serial builds from positions 3 to 6,
            // scaled by 10 before position 4 and by 34 before positions 5 and 6.
            year = AlphaNumericFormatting.CodedAlphaNumCharToInt(subNumber[0]);
            month = AlphaNumericFormatting.CodedAlphaNumCharToInt(subNumber[1]);
            day = AlphaNumericFormatting.CodedAlphaNumCharToInt(subNumber[2]);
            serial = AlphaNumericFormatting.CodedAlphaNumCharToInt(subNumber[3]);
            serial = (serial*10) + AlphaNumericFormatting.CodedNumCharToInt(subNumber[4]);
            serial = (serial*34) + AlphaNumericFormatting.CodedAlphaNumCharToInt(subNumber[5]);
            serial = (serial*34) + AlphaNumericFormatting.CodedAlphaNumCharToInt(subNumber[6]);

        }

        #region Utility methods
        public static int SubNumberToInt32(string subNumber)
        {
            int year;
            int month;
            int day;
            int serial;
            Split(subNumber, out year, out month, out day, out serial);
            // Same formula as ToInt32; both must change together, because the One* place values
            // come from here while AddPrivate splits by them.
            int tmp = (((year*MaxMonth) + month) - 1);
            tmp = (tmp*MaxDay) + day - 1;
            tmp = tmp*34*10*34*34 + serial;
            return tmp;
        }

        public static string GetYear(string subNumber)
        {
            ValidateSubNumberLength(subNumber);
            return subNumber.Substring(0, 1);
        }

        public static string GetMonth(string subNumber)
        {
            ValidateSubNumberLength(subNumber);
            return subNumber.Substring(1, 1);
        }

        public static string GetDay(string subNumber)
        {
            ValidateSubNumberLength(subNumber);
            return subNumber.Substring(2, 1);
        }


        internal static void ValidateSubNumberLength(string subNumber)
        {
            if (subNumber == null)
            {
                throw new ArgumentNullException("subNumber");
            }
            // Null throws ArgumentNullException; a length outside 7 to 8 throws
            // ArgumentOutOfRangeException.
            if (subNumber.Length < ExpectedLengthMin || subNumber.Length > ExpectedLengthMax)
            {
                throw new ArgumentOutOfRangeException("subNumber", subNumber,
                                                      String.Format(CultureInfo.InvariantCulture,
                                                                    "Length must be between {0} and {1}!",
                                                                    ExpectedLengthMin, ExpectedLengthMax));
            }
        }
        #endregion

        #region Control 
        /// <summary>
        /// Increment serial number up to the maximum allowed for a day.
        /// </summary>
        public void Inc()
        {
            // At the last serial of a day it restarts at 0 and moves to the next day, wrapping the
            // year within 0 to 9.
            if (_serial < SubNumber.SerialNumberMaxValue)
            {
                _serial ++;
            }
            else
            {
                _serial = 0;
                this.IncDate(true);

            }
        }

        private void AddPrivate(int value)
        {
            // Splits by place value, highest first. C#'s % keeps the sign, so a negative value
            // leaves negative parts for RemoveOverflow to borrow from.
            _year += value / OneYear;
            value = value % OneYear;
            _month += value / OneMonth;
            value = value % OneMonth;
            _day += value / OneDay;
            value = value % OneDay;
            _serial += value;
            RemoveOverflow();
        }

        private void RemoveOverflow()
        {
            // Carries run from serial up to year in this order, so each loop normalises what the
            // previous one carried. Months count 31 days each with no calendar: day 33 becomes day
            // 2 of the next month.
            while (_serial > SerialNumberMaxValue)
            {
                _serial -= SerialNumberMaxValue + 1;
                _day += 1;
            }

            while (_serial < 0)
            {
                _serial += SerialNumberMaxValue + 1;
                _day -= 1;
            }

            while (_day > MaxDay)
            {
                _day -= MaxDay;
                _month += 1;
            }

            while (_day < 1)
            {
                _day += MaxDay;
                _month -= 1;
            }

            // The year is not wrapped here and can leave the range 0 to 9.
            while (_month > MaxMonth)
            {
                _month -= MaxMonth;
                _year += 1;
            }

            while (_month < 1)
            {
                _month += MaxMonth;
                _year -= 1;
            }
        }

        /// <summary>
        /// This static method increases a fiscal number serial number.
        /// If there are errors, false is returned.
        /// That means, if a serial number of A=34*34*10*34*34 is exceeded,
        /// the date is increased by 1 day. This is only done if the property of IsOverflowRegarded is true.
        /// </summary>
        /// <param name="fn">The subnumber string parameter of the constructor</param>
        /// <param name="regardDateOverflow">If true the day overflow is regarded and week and month overflow follows to next year</param>
        /// <returns>a new SubNumber object is returned. If errors, exceptions apply.</returns>
        public static SubNumber IncDate(SubNumber fn, bool regardDateOverflow)
        {
            if (fn == null)
            {
                throw new ArgumentNullException("fn");
            }

            // Works on a copy, so fn stays unchanged; the copy's year is reduced modulo 10 again.
            var other = new SubNumber(fn.YearOffset, fn.Month, fn.Day, fn.Serial);
            other.IncDate(regardDateOverflow);
            return other;

        }

        private void IncDate(bool regardDateOverflow)
        {
            if (_day < MaxDay)
            {
                _day++;
            }
            else
            {
                // Every month has 31 days, so day 31 of month 12 rolls to day 1 of month 1.
                _day = 1;
                if (_month < MaxMonth)
                {
                    _month ++;
                }
                else
                {
                    _month = 1;
                    if (regardDateOverflow)
                    {
                        _year = (_year + 1)%10;
                    }
                    else
                    {
                        // Without date overflow the year is not wrapped and can exceed 9.
                        _year ++;
                    }
                }
            }
        }

        /// <summary>
        /// Takes number and fills in into first serial number and adds the rest
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static SubNumber FromInt(int value)
        {
            // Starts from the subnumber whose ToInt32 is 0 (year 0, month 1, day 1, serial 0), and
            // the value is laid out on top of it.
            var sn = new SubNumber(0, 1, 1, 0);
            sn.AddPrivate(value);
            return sn;
        }

        public static SubNumber operator +(SubNumber a, int b)
        {
            if (a == null)
            {
                throw new ArgumentNullException("a");
            }
            // Goes through the integer form and returns a new object, so adding past the last
            // serial carries into the next day and a stays unchanged.
            return SubNumber.FromInt(a.ToInt32() + b);
        }

        public static SubNumber operator -(SubNumber a, int b)
        {
            if (a == null)
            {
                throw new ArgumentNullException("a");
            }
            return SubNumber.FromInt(a.ToInt32() - b);
        }

        public SubNumber Subtract(int b)
        {
            return SubNumber.FromInt(ToInt32() - b);
        }

        public SubNumber Add(int b)
        {
            return SubNumber.FromInt(ToInt32() + b);
        }
        #endregion

        private int _year;
        private int _month;
        private int _day;
        private int _serial;
    }
}

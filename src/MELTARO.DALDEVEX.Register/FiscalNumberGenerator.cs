using System;
using System.Collections.Generic;
using System.Linq;
using Universal.Common.Collections;
using MELTARO.DALDEVEX.Common;

namespace MELTARO.DALDEVEX.Register
{
    /// <summary>
    /// Generates the unique individual fiscal numbers
    /// </summary>
    /// <remarks>
    /// serial #: A unique number per day in the range 0 to 393039.
    /// </remarks>
    public class FiscalNumberGenerator
    {
        #region member
        private readonly object _mutex = new object();
        /// <summary>
        /// Keyed by day code. In normal mode a set bit marks a used serial; in pool mode a set bit
        /// marks a serial still available.
        /// </summary>
        private readonly Dictionary<uint, BitArrayEx> _historyStore = new Dictionary<uint, BitArrayEx>();
        private readonly bool _poolMode;
        private readonly int _maxDaysBack;
        private readonly Random _rnd;
        private readonly Func<int> _serialNumberGenerator;
        private readonly Func<int> _serialNumberCounter;
        #endregion

        /// <summary>
        /// Creates a new instance of the FiscalNumberGenerator
        /// </summary>
        /// <param name="maxDaysBack">
        /// The number of maximum days to date back older than the most recent generation date.
        /// </param>
        /// <param name="history">Serealized hostry to fuild up existing generator parts. May be null</param>
        public FiscalNumberGenerator(int maxDaysBack, IDictionary<uint, BitArrayEx> history)
            : this(false, maxDaysBack, history, null, null)
        {
            // empty
        }
        
        /// <summary>
        /// Creates a new instance of the FiscalNumberGenerator
        /// </summary>
        /// <param name="poolMode">
        /// In poolmode fiscal numbers may not be generated consecutively includeding generation
        /// data that is older than [maxDaysBack]. The latter is not used with poolmode = true.
        /// </param>
        /// <param name="maxDaysBack">
        /// The number of maximum days to date back older than the most recent generation date.
        /// </param>
        /// <param name="history">Serealized hostry to fuild up existing generator parts. May be null</param>
        public FiscalNumberGenerator(bool poolMode, int maxDaysBack, IDictionary<uint, BitArrayEx> history, Func<int> serialNumberGenerator, Func<int> totalSerialNumberCounter)
        {
            _serialNumberGenerator = serialNumberGenerator;
            _serialNumberCounter = totalSerialNumberCounter;

            // Null delegates fall back to internal random serials over 393040 values per day.
            if (_serialNumberGenerator == null)
            {
                _serialNumberGenerator = InternalRandomSerialNumber;
            }
            if (_serialNumberCounter == null)
            {
                _serialNumberCounter = InternalSerialNumberCount;
            }

            _poolMode = poolMode;
            _maxDaysBack = maxDaysBack;
            _rnd = new Random();

            // recrete array from source elements
            if (history != null)
            {
                foreach (KeyValuePair<uint, BitArrayEx> kvp in history)
                {
                    // Each entry is rebuilt from its compact representation rather than stored as
                    // passed in.
                    _historyStore[kvp.Key] = new BitArrayEx(kvp.Value.CompactRepresentation);
                }
            }

            // A loaded history with more than maxDaysBack + 1 days is trimmed to the newest ones
            // here.
            RemoveOverStored();

        }

        private int InternalRandomSerialNumber()
        {
            // The upper bound is exclusive, so serials run 0 to 393039, matching the count below.
            return _rnd.Next(0, 393040);
        }

        private int InternalSerialNumberCount()
        {
            return 393040;
        }


        /// <summary>
        /// Creates a copy of the current history
        /// </summary>
        /// <returns>A copy of the current history bit arrays</returns>
        public Dictionary<uint, BitArrayEx> HistoryCopy()
        {
            lock (_mutex)
            {
                Dictionary<uint, BitArrayEx> result = new Dictionary<uint, BitArrayEx>();
                
                foreach (KeyValuePair<uint, BitArrayEx> kvp in _historyStore)
                {
                    result[kvp.Key] = new BitArrayEx(kvp.Value.CompactRepresentation);
                }
                return result;
            }
        }


        /// <summary>
        /// Generates a new and unique fiscal number
        /// </summary>
        /// <param name="registerNumber">RegisterNumber (ecr serialnumber) for the number</param>
        /// <param name="year">full year number (not YearOffset!)</param>
        /// <param name="month">Month number</param>
        /// <param name="day">Day number</param>
        /// <returns>a new fiscal number with its waiting time, or null if no number is free any more.</returns>
        public FiscalNumberResponse Generate(string registerNumber, int year, int month, int day)
        {
            FiscalNumberResponse result = new FiscalNumberResponse { Throttle = TimeSpan.Zero };

            lock (_mutex)
            {
                // Only the last year digit is kept; e.g. 2024-12-31 gives 4*10000 + 12*100 + 31 =
                // 41231.
                uint dayCode = (uint)(year % 10 * 10000 + month * 100 + day);
                string szFiscalNumber;

                #region pool mode
                if (_poolMode)
                {
                    // Pool mode only hands out numbers for days already added to the pool; an
                    // unknown day yields null.
                    if (!_historyStore.TryGetValue(dayCode, out var passiveHistory))
                    {
                        return null;
                    }

                    string szReason = null;

                    int serial = _serialNumberGenerator();

                    szFiscalNumber = new FiscalNumber(registerNumber, year, month, day, serial).ToString();

                    // A set bit means available here, so keep drawing while the serial is not in
                    // the pool or the number fails validation.
                    while (!passiveHistory.Get(serial) || !FiscalNumber.IsValidFiscalNumber(szFiscalNumber, out szReason))
                    {
                        // the generated number is invalid
                        if (szReason != null)
                        {
                            // An invalid serial leaves the pool so it is not drawn again.
                            passiveHistory.Set(serial, false);
                        }

                        // and we try a new serial
                        serial = _rnd.Next(0, 393040);

                        // Bits still set are the serials left; zero means this day's pool is
                        // exhausted.
                        int freeSlots = passiveHistory.CountSet();

                        if (freeSlots == 0)
                        {
                            return null;
                        }

                        if (freeSlots == 1)
                        {
                            // With one slot left, take it directly instead of waiting for a random
                            // draw to hit it.
                            serial = passiveHistory.DetermineAnySetIndex();
                        }

                        szFiscalNumber = new FiscalNumber(registerNumber, year, month, day, serial).ToString();
                    }

                    // Take the serial out of the pool so it is not issued twice.
                    passiveHistory.Set(serial, false);

                    RemoveOverStored();
                }
                #endregion

                #region normal mode
                else
                {
                    // find newest day code
                    if (_historyStore.Count > 0)
                    {
                        // Ordered by decoded date, not key value: across a decade 91231
                        // (2019-12-31) is older than 101 (2020-01-01).
                        uint newest = _historyStore.Keys.OrderBy(k => FromDayCode(k, DateTimeKind.Utc)).Last();
                        DateTime oldestDateTime = FromDayCode(newest, DateTimeKind.Utc).AddDays(-_maxDaysBack);
                        DateTime dateTime = new DateTime(year, month, day, 0, 0, 0, 0, DateTimeKind.Utc);

                        // Days more than maxDaysBack before the newest stored day are rejected, as
                        // RemoveOverStored may already have dropped their history.
                        if (dateTime < oldestDateTime)
                        {
                            throw new InvalidOperationException("no FN Generation for this old daycode possible");
                        }
                    }

                    if (!_historyStore.TryGetValue(dayCode, out BitArrayEx recentHistory))
                    {
                        recentHistory = new BitArrayEx();
                        _historyStore.Add(dayCode, recentHistory);
                    }

                    // check always the first one
                    string szReason = null;

                    int serial = _serialNumberGenerator();

                    szFiscalNumber = new FiscalNumber(registerNumber, year, month, day, serial).ToString();
                    // A set bit means used here, so keep drawing while the serial is taken or the
                    // number fails validation.
                    while (recentHistory.Get(serial) || !FiscalNumber.IsValidFiscalNumber(szFiscalNumber, out szReason))
                    {
                        // the generated number is invalid
                        if (szReason != null)
                        {
                            // Invalid serials are marked used so the free count below excludes
                            // them.
                            recentHistory.Set(serial, true);
                        }

                        // and we try a new serial
                        serial = _serialNumberGenerator();
                        // Free = all possible serials minus used ones, invalid ones included.
                        int freeSlots = _serialNumberCounter() - recentHistory.CountSet();

                        if (freeSlots == 0)
                        {
                            return null;
                        }

                        if (freeSlots == 1)
                        {
                            // With one slot left, take it directly instead of waiting for a random
                            // draw to hit it.
                            serial = recentHistory.DetermineAnyFreeIndex();
                        }

                        szFiscalNumber = new FiscalNumber(registerNumber, year, month, day, serial).ToString();
                    }

                    // success :~) a new serial could be generated. 
                    recentHistory.Set(serial, true);
                    // A new day may push the store past maxDaysBack + 1 days; the oldest are then
                    // dropped.
                    RemoveOverStored();

                    // check whether we have to cool down
                    // How many time slots are already taken?
                    int usedSlots = recentHistory.CountSet();

                    // Throttling starts only once over a third of the day's serials are used, e.g.
                    // more than 131013 of 393040.
                    if (usedSlots > _serialNumberCounter() / 3)
                    {
                        // how far do we have to look at the latency to take the rise in the number 
                        // of generated transaction numbers into account?
                        DateTimeOffset dateTimeNow = DateTimeOffset.Now;
                        int secondsToday = dateTimeNow.Hour * 3600 + dateTimeNow.Minute * 60 + dateTimeNow.Second;


                        // Expected use at an even pace over the local wall-clock day; e.g. at
                        // 12:00 (43200 s) that is 196520 of 393040.
                        int expectedSlots = (int)(secondsToday / 86400.0 * _serialNumberCounter());

                        if (usedSlots > expectedSlots)
                        {
                            // One second per 30 numbers ahead of pace, capped at 2 s; e.g. 45
                            // ahead gives 1.5 s.
                            double remainingSeconds = (usedSlots - expectedSlots) / 30.0;
                            if (remainingSeconds > 2)
                                remainingSeconds = 2;

                            result.Throttle = TimeSpan.FromSeconds(remainingSeconds);
                        }
                    }

                }
                #endregion
                result.FiscalNumber = szFiscalNumber;
                return result;
            }
        }


        /// <summary>
        /// Creates a new and unique fiscal number
        /// </summary>
        /// <param name="registerNumber">RegisterNumber (ecr serialnumber) for the number</param>
        /// <param name="year">full year number (not YearOffset!)</param>
        /// <param name="month">Month number</param>
        /// <param name="day">Day number</param>
        /// <param name="throttle">output parameter: !~ the waiting time that generating the fiscal number asks of the caller</param>
        /// <returns>a new fiscal number, or null if no number is free any more.</returns>
        [Obsolete]
        public string Generate(string registerNumber, int year, int month, int day, out TimeSpan throttle)
        {
            // A null response means no free serial; it maps to a null number with zero throttle.
            FiscalNumberResponse response = Generate(registerNumber, year, month, day);

            if (response == null)
            {
                throttle = TimeSpan.Zero;
                return null;
            }

            throttle = response.Throttle;

            return response.FiscalNumber;
        }

        /// <summary>
        /// No chance should be kept in reserve when there is no communication with the server for a longer time
        /// In the worst case we want to use up existing fiscal numbers again
        /// </summary>
        private void RemoveOverStored()
        {
            if (!_poolMode)
            {
                // Keeps the newest day plus maxDaysBack older ones. Dropped days lose their
                // used-serial record, so their numbers can be issued again.
                while (_historyStore.Count > _maxDaysBack + 1)
                {
                    uint oldest = _historyStore.Keys.OrderBy(k => FromDayCode(k, DateTimeKind.Utc)).First();

                    _historyStore.Remove(oldest);
                }
            }

            // FNs can then be used up from the reservoir until all are used up.
        }

        private DateTime FromDayCode(uint dayCode, DateTimeKind dtk)
        {
            uint year = dayCode / 10000;
            uint month = (dayCode % 10000) / 100;
            uint day = dayCode % 100;

            // the day code holds the last digit of the year: take the latest such year not after tomorrow's (a local date may be ahead of UTC)
            int thisYear = DateTime.UtcNow.AddDays(1).Year;
            // E.g. with thisYear 2024, digit 7 gives 2027, which is later, so 2017; digit 3 gives
            // 2023.
            int fullYear = thisYear / 10 * 10 + (int)year;
            if (fullYear > thisYear)
            {
                fullYear -= 10;
            }
            return new DateTime(fullYear, (int)month, (int)day, 0, 0, 0, 0, dtk);
        }

        /// <summary>
        /// Puts a fiscal number back into the pool where that applies
        /// </summary>
        /// <param name="realfiscalNumber">the fiscal number without external prefix</param>
        public void UndoGeneration(string realfiscalNumber)
        {
            lock (_mutex)
            {
                FiscalNumber fn = new FiscalNumber(realfiscalNumber);

                // a prefix is ignored
                uint dayCode = (uint)fn.YearOffset * 10000 + (uint)fn.Month * 100 + (uint)fn.Day;

                // Only normal mode undoes: clearing the used bit frees the serial. In pool mode
                // nothing is put back.
                if (!_poolMode)
                {
                    if (_historyStore.TryGetValue(dayCode, out var history))
                    {
                        if (history.Get(fn.Serial))
                        {
                            history.Set(fn.Serial, false);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Just returns all fiscal numers not already killed with us
        /// </summary>
        /// <param name="registerNumber">register serial (ecr-serial)</param>
        /// <param name="markAsDone">kills this numbers if set</param>
        /// <returns>all fiscal numbers still available in the pool</returns>
        public System.Collections.ObjectModel.Collection<string> GenerateAll(string registerNumber, bool markAsDone)
        {
            lock (_mutex)
            {
                if (!_poolMode)
                {
                    throw new InvalidOperationException("not in pool mode");
                }

                System.Collections.ObjectModel.Collection<string> result = new System.Collections.ObjectModel.Collection<string>();

                foreach (KeyValuePair<uint, BitArrayEx> kvp in _historyStore)
                {
                    BitArrayEx theBits = kvp.Value;

                    // Scans every serial up to SerialNumberMaxValue inclusive; set bits are the
                    // available ones.
                    for (int serial = 0; serial <= SubNumber.SerialNumberMaxValue; serial++)
                    {
                        if (theBits.Get(serial))
                        {
                            FiscalNumber fn = new FiscalNumber(registerNumber, (int)kvp.Key, serial);

                            result.Add(fn.ToString());

                            if (markAsDone)
                            {
                                // With markAsDone the pool is emptied as it is listed, so a later
                                // call returns only numbers added since.
                                theBits.Set(serial, false);
                            }
                        }
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Removes a fiscal number from the pool
        /// </summary>
        /// <param name="fiscalNumber">The fiscal number to remove</param>
        public void RemoveFromPool(string fiscalNumber)
        {
            lock (_mutex)
            {
                if (!_poolMode)
                {
                    throw new InvalidOperationException("not in pool mode");
                }

                FiscalNumber fn = new FiscalNumber(fiscalNumber);

                // A day not in the store has nothing to remove.
                if (_historyStore.TryGetValue(fn.DayCode, out BitArrayEx history))
                {
                    history.Set(fn.Serial, false);
                }
            }
        }

        /// <summary>
        /// A fiscal service number used in another instance is added to this instance
        /// </summary>
        /// <param name="fiscalNumber"></param>
        public void AddToPool(string fiscalNumber)
        {
            lock (_mutex)
            {
                FiscalNumber fn = new FiscalNumber(fiscalNumber);

                if (_poolMode)
                {
                    // Pool mode: create the day if needed, then set the bit so the serial becomes
                    // available.
                    if (!_historyStore.TryGetValue(fn.DayCode, out BitArrayEx history))
                    {
                        history = new BitArrayEx();
                        _historyStore[fn.DayCode] = history;
                    }

                    // so the number is available in the pool
                    history.Set(fn.Serial, true);
                }
                // a service number for an instance without pool mode
                else
                {
                    // permitted by the implicitly present bits
                    if (_historyStore.TryGetValue(fn.DayCode, out BitArrayEx history))
                    {
                        // Clearing the used bit frees the serial in normal mode; for an unknown
                        // day every bit is already clear.
                        history.Set(fn.Serial, false);
                    }
                }
            }
        }
    }
}

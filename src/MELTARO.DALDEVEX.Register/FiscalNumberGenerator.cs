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
        private readonly Dictionary<uint, BitArrayEx> _historyStore = new Dictionary<uint, BitArrayEx>();
        private readonly bool _poolMode;
        private readonly int _maxDaysBack;
        private readonly Random _rnd;
        private readonly Func<int> _serialNumberGenerator;
        private readonly Func<int> _serialNumberCounter;
        #endregion

        /// <summary>
        /// Erstellt eine neue Instanz des FiscalNumberGenerators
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
        /// Erstellt eine neue Instanz des FiscalNumberGenerators
        /// </summary>
        /// <param name="poolMode">
        /// In poolmode fiscal numbers may not be generated consecutively includeding generation
        /// data that is older than [maxDaysBack]. Letzerer wird bei poolmode = true nicht verwendet.
        /// </param>
        /// <param name="maxDaysBack">
        /// The number of maximum days to date back older than the most recent generation date.
        /// </param>
        /// <param name="history">Serealized hostry to fuild up existing generator parts. May be null</param>
        public FiscalNumberGenerator(bool poolMode, int maxDaysBack, IDictionary<uint, BitArrayEx> history, Func<int> serialNumberGenerator, Func<int> totalSerialNumberCounter)
        {
            _serialNumberGenerator = serialNumberGenerator;
            _serialNumberCounter = totalSerialNumberCounter;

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
                    _historyStore[kvp.Key] = new BitArrayEx(kvp.Value.CompactRepresentation);
                }
            }

            RemoveOverStored();

        }

        private int InternalRandomSerialNumber()
        {
            return _rnd.Next(0, 393040);
        }

        private int InternalSerialNumberCount()
        {
            return 393040;
        }


        /// <summary>
        /// Erstellt eine Kopie der aktuellen Historie
        /// </summary>
        /// <returns>Eine Kopie der aktuellen historischen Bitarrays</returns>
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
        /// Generiert eine neue und eindeutige Fiskalnummer
        /// </summary>
        /// <param name="registerNumber">RegisterNumber (ecr serialnumber) for the number</param>
        /// <param name="year">full year number (not YearOffset!)</param>
        /// <param name="month">Month number</param>
        /// <param name="day">Day number</param>
        /// <returns>eine neue Fiscal Number samt Wartezeit, oder null wenn keine Nummer mehr frei ist.</returns>
        public FiscalNumberResponse Generate(string registerNumber, int year, int month, int day)
        {
            FiscalNumberResponse result = new FiscalNumberResponse { Throttle = TimeSpan.Zero };

            lock (_mutex)
            {
                uint yemoda = (uint)(year % 10 * 10000 + month * 100 + day);
                string szFiscalNumber;

                #region pool mode
                if (_poolMode)
                {
                    if (!_historyStore.TryGetValue(yemoda, out var passiveHistory))
                    {
                        return null;
                    }

                    string szReason = null;

                    int seriell = _serialNumberGenerator();

                    szFiscalNumber = new FiscalNumber(registerNumber, year, month, day, seriell).ToString();

                    while (!passiveHistory.Get(seriell) || !FiscalNumber.IsValidFiscalNumber(szFiscalNumber, out szReason))
                    {
                        // die generierte nummer ist ungültig
                        if (szReason != null)
                        {
                            passiveHistory.Set(seriell, false);
                        }

                        // und wir versuchen ein neues serial
                        seriell = _rnd.Next(0, 393040);

                        int freiePlatzV = passiveHistory.CountSet();

                        if (freiePlatzV == 0)
                        {
                            return null;
                        }

                        if (freiePlatzV == 1)
                        {
                            seriell = passiveHistory.DetermineAnySetIndex();
                        }

                        szFiscalNumber = new FiscalNumber(registerNumber, year, month, day, seriell).ToString();
                    }

                    passiveHistory.Set(seriell, false);

                    RemoveOverStored();
                }
                #endregion

                #region normal mode
                else
                {
                    // find newest day code
                    if (_historyStore.Count > 0)
                    {
                        uint newest = _historyStore.Keys.OrderBy(k => FromDayCode(k, DateTimeKind.Utc)).Last();
                        DateTime oldestDateTime = FromDayCode(newest, DateTimeKind.Utc).AddDays(-_maxDaysBack);
                        DateTime dateTime = new DateTime(year, month, day, 0, 0, 0, 0, DateTimeKind.Utc);

                        if (dateTime < oldestDateTime)
                        {
                            throw new InvalidOperationException("no FN Generation for this old daycode possible");
                        }
                    }

                    if (!_historyStore.TryGetValue(yemoda, out BitArrayEx recentHistory))
                    {
                        recentHistory = new BitArrayEx();
                        _historyStore.Add(yemoda, recentHistory);
                    }

                    // check always the first one
                    string szReason = null;

                    int seriell = _serialNumberGenerator();

                    szFiscalNumber = new FiscalNumber(registerNumber, year, month, day, seriell).ToString();
                    while (recentHistory.Get(seriell) || !FiscalNumber.IsValidFiscalNumber(szFiscalNumber, out szReason))
                    {
                        // die generierte nummer ist ungültig
                        if (szReason != null)
                        {
                            recentHistory.Set(seriell, true);
                        }

                        // und wir versuchen ein neues serial
                        seriell = _serialNumberGenerator();
                        int freiePlatzV = _serialNumberCounter() - recentHistory.CountSet();

                        if (freiePlatzV == 0)
                        {
                            return null;
                        }

                        if (freiePlatzV == 1)
                        {
                            seriell = recentHistory.DetermineAnyFreeIndex();
                        }

                        szFiscalNumber = new FiscalNumber(registerNumber, year, month, day, seriell).ToString();
                    }

                    // erfolg :~) ein neues serial konnte erzeugt werden. 
                    recentHistory.Set(seriell, true);
                    RemoveOverStored();

                    // schaue ob wir etwas auf Abkühlung schalten müssen
                    // Wie viele Zeitslots sind schon belegt?
                    int usedSlots = recentHistory.CountSet();

                    if (usedSlots > _serialNumberCounter() / 3)
                    {
                        // wie weit müssen wir auf die latenz gucken, um den Anstieg in der Anzahl 
                        // erzeugter Transactionsnummern zu berücksichtigen?
                        DateTimeOffset dateTimeNow = DateTimeOffset.Now;
                        int secondsToday = dateTimeNow.Hour * 3600 + dateTimeNow.Minute * 60 + dateTimeNow.Second;


                        int logisch = (int)(secondsToday / 86400.0 * _serialNumberCounter());

                        if (usedSlots > logisch)
                        {
                            double remainingSeconds = (usedSlots - logisch) / 30.0;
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
        /// Erstellt eine neue und eindeutige Fiskalnummer
        /// </summary>
        /// <param name="registerNumber">RegisterNumber (ecr serialnumber) for the number</param>
        /// <param name="year">full year number (not YearOffset!)</param>
        /// <param name="month">Month number</param>
        /// <param name="day">Day number</param>
        /// <param name="throttle">Ausgabeparameter: !~ Anforderung der für die Erzeugung der Fiscalnummer notwendingen Wartezeit an den Aufrufer</param>
        /// <returns>eine neue Fiscal Number, oder null wenn keine Nummer mehr frei ist.</returns>
        [Obsolete]
        public string Generate(string registerNumber, int year, int month, int day, out TimeSpan throttle)
        {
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
        /// Es sollte keine Möglichkeit in Reserve stehen bleiben wenn über längere Zeit keine Kommunikation mit dem Server ist
        /// Wir wollen im dümmsten Fall vorhandene Fiscal Nummern wieder aufbrauchen
        /// </summary>
        private void RemoveOverStored()
        {
            if (!_poolMode)
            {
                while (_historyStore.Count > _maxDaysBack + 1)
                {
                    uint oldest = _historyStore.Keys.OrderBy(k => FromDayCode(k, DateTimeKind.Utc)).First();

                    _historyStore.Remove(oldest);
                }
            }

            // m Reservoir kann man dann so lange FNs aufbrauchen, bis alle aufgebraucht sind.
        }

        private DateTime FromDayCode(uint dayCode, DateTimeKind dtk)
        {
            uint year = dayCode / 10000;
            uint month = (dayCode % 10000) / 100;
            uint day = dayCode % 100;

            // the day code holds the last digit of the year: take the latest such year not after tomorrow's (a local date may be ahead of UTC)
            int thisYear = DateTime.UtcNow.AddDays(1).Year;
            int fullYear = thisYear / 10 * 10 + (int)year;
            if (fullYear > thisYear)
            {
                fullYear -= 10;
            }
            return new DateTime(fullYear, (int)month, (int)day, 0, 0, 0, 0, dtk);
        }

        /// <summary>
        /// Fügt eine Fiskalnummer eventuell wieder in den Pool zurück
        /// </summary>
        /// <param name="realfiscalNumber">die fiskalnummer ohne externe Vorspanne</param>
        public void UndoGeneration(string realfiscalNumber)
        {
            lock (_mutex)
            {
                FiscalNumber fn = new FiscalNumber(realfiscalNumber);

                // vorausklatzusatz wird ignoriert
                uint dayCode = (uint)fn.YearOffset * 10000 + (uint)fn.Month * 100 + (uint)fn.Day;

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

                    for (int serial = 0; serial <= SubNumber.SerialNumberMaxValue; serial++)
                    {
                        if (theBits.Get(serial))
                        {
                            FiscalNumber fn = new FiscalNumber(registerNumber, (int)kvp.Key, serial);

                            result.Add(fn.ToString());

                            if (markAsDone)
                            {
                                theBits.Set(serial, false);
                            }
                        }
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Entfernt eine Fiskalnummer aus dem Pool
        /// </summary>
        /// <param name="fiscalNumber">Die zu entfernende Fiskalnummer</param>
        public void RemoveFromPool(string fiscalNumber)
        {
            lock (_mutex)
            {
                if (!_poolMode)
                {
                    throw new InvalidOperationException("not in pool mode");
                }

                FiscalNumber fn = new FiscalNumber(fiscalNumber);

                if (_historyStore.TryGetValue(fn.DayCode, out BitArrayEx history))
                {
                    history.Set(fn.Serial, false);
                }
            }
        }

        /// <summary>
        /// Eine in einer anderen Instanz verwendete FiskalServiceNummer wird der Instanz hinzugrechnet
        /// </summary>
        /// <param name="fiscalNumber"></param>
        public void AddToPool(string fiscalNumber)
        {
            lock (_mutex)
            {
                FiscalNumber fn = new FiscalNumber(fiscalNumber);

                if (_poolMode)
                {
                    if (!_historyStore.TryGetValue(fn.DayCode, out BitArrayEx history))
                    {
                        history = new BitArrayEx();
                        _historyStore[fn.DayCode] = history;
                    }

                    // damit steht die Nummer im Pool zur Verfügung
                    history.Set(fn.Serial, true);
                }
                // eine servicenummer zu einer Instanz ohne poolmodus
                else
                {
                    // zulässigkeit per implizit vorhandenen Bits
                    if (_historyStore.TryGetValue(fn.DayCode, out BitArrayEx history))
                    {
                        history.Set(fn.Serial, false);
                    }
                }
            }
        }
    }
}

/*
 * Gives the current time truncated to whole seconds and expressed in a chosen time zone. Before
 * SetReferenceTime it reads the clock's Now. Afterwards it advances the given reference by the
 * milliseconds counted on the clock's tick counter, so wall-clock changes don't move it. The
 * reference fields are read and written under _mutex.
 */
using System;
using Universal.Common.Interfaces;

namespace Universal.Common
{
    public class ReferencedTime
    {
        private class EnvironmentClock : IClock
        {
            public int SystemStartupTicks
            {
                get
                {
                    // Milliseconds since startup. It wraps from Int32.MaxValue to Int32.MinValue
                    // after about 24.9 days.
                    return Environment.TickCount;
                }
            }

            public DateTimeOffset Now
            {
                get
                {
                    return DateTimeOffset.Now;
                }
            }

            public void Stop()
            {
                throw new InvalidOperationException("can´t stop the system clock");
            }
        }

        public ReferencedTime()
        {
            _localSystem = new EnvironmentClock();
            try
            {
                // This is a Windows zone id. Where it isn't known, the IANA id below is used
                // instead.
                _activeTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Central European Standard Time");
            }
            catch (TimeZoneNotFoundException)
            {
                _activeTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Vienna");
            }
            _coordinated = false;
        }

        private readonly object _mutex = new object();

        private IClock _localSystem;
       
        private TimeZoneInfo _activeTimeZone;
        private DateTimeOffset _coordinatedTime;
        private int _coordinatedTicks;
        private bool _coordinated;

        public bool Coordinated
        {
            get
            {
                lock (_mutex)
                {
                    return _coordinated;
                }
            }
        }

        public DateTimeOffset RoundedNow
        {
            get
            {
                lock (_mutex)
                {
                    if (_coordinated)
                    {
                        long endTicks = _localSystem.SystemStartupTicks;
                        long diff = endTicks - _coordinatedTicks;
                        // Wrap example: reference ticks 2147483000 and current ticks -2147483000
                        // give 647 + 648 + 1 = 1296 ms. Plain subtraction would give about -4.29
                        // billion.
                        if (endTicks < 0 && _coordinatedTicks > 0)
                        {
                            // calculation safe against the int32 overflow (24 days after the computer started)
                            diff = (Int32.MaxValue - _coordinatedTicks) + (endTicks - Int32.MinValue) + 1;
                        }
                        TimeSpan ts = TimeSpan.FromMilliseconds(diff);
                        DateTimeOffset c = _coordinatedTime.ToUniversalTime();
                        DateTimeOffset p = c.Add(ts);

                        // Rebases the reference to this reading, so the next call measures only
                        // the ticks elapsed since now.
                        _coordinatedTicks = (int)endTicks;
                        _coordinatedTime = _coordinatedTime.AddMilliseconds(diff);

                        // Drops the milliseconds, so 10:15:30.870 UTC becomes 10:15:30.
                        var dtc = new DateTime(p.Year, p.Month, p.Day, p.Hour, p.Minute, p.Second, 0,
                                               DateTimeKind.Utc);
                        var dtr = TimeZoneInfo.ConvertTimeFromUtc(dtc, _activeTimeZone);
                        // The offset is taken for the converted local time, so daylight saving
                        // time is reflected.
                        return new DateTimeOffset(dtr, _activeTimeZone.GetUtcOffset(dtr));
                    }
                    DateTime dt = _localSystem.Now.UtcDateTime;
                    dt = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, 0,
                                      DateTimeKind.Utc);

                    DateTime exportDate = TimeZoneInfo.ConvertTimeFromUtc(dt, _activeTimeZone);
                    return new DateTimeOffset(exportDate, _activeTimeZone.GetUtcOffset(exportDate));
                }
            }
        }

        public TimeSpan SetReferenceTime(DateTimeOffset coordinatedTime)
        {
            lock (_mutex)
            {
                _coordinatedTime = coordinatedTime;
                _coordinatedTicks = _localSystem.SystemStartupTicks;
                _coordinated = true;
                // The result is local clock minus reference. A local 12:00:05 against a reference
                // of 12:00:00 returns +5 s.
                return _localSystem.Now.Subtract(coordinatedTime);
            }
        }

        public void SetRegisterTimezone(string timeZoneName)
        {
            TimeZoneInfo idt = null;
            foreach (TimeZoneInfo info in TimeZoneInfo.GetSystemTimeZones())
            {
                // The Id must match exactly, including case.
                if (info.Id == timeZoneName)
                {
                    idt = info;
                }
            }
            if (idt == null)
            {
                throw new ArgumentException("invalidtimezone");
            }
            _activeTimeZone = idt;
        }

        public void SetLocalClock(IClock clock)
        {
            if (clock == null)
            {
                throw new ArgumentNullException("clock");
            }
            // _coordinatedTicks keeps the value read from the previous clock. The next RoundedNow
            // measures the new clock's ticks against it.
            _localSystem = clock;
        }
    }
}

/*
 * Checks the shared building blocks one at a time: fiscal numbers and their checksum, sub-number
 * carry arithmetic, pre-key hashing and data-key masking, UID and e-mail validation, timeout
 * controls, the log line format, and FRException text and serialization. The tests share no state.
 * Register number and fiscal number values come from ParserTests.Rn and ParserTests.Fn.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MELTARO.DALDEVEX.Common;
using MELTARO.DALDEVEX.Common.Contracts;
using MELTARO.DALDEVEX.Common.Protocol;
using MELTARO.DALDEVEX.Common.Validation;
using Xunit;

namespace DALDEVEX.Tests.Common
{
    public class CommonTests
    {
        [Fact]
        public void FiscalNumberIsCreatedCheckedAndDecomposed()
        {
            // The arguments are register number, year offset 4, month 1, day 5 and serial 17,
            // which is the order they are read back in below.
            var fn = new FiscalNumber(ParserTests.Rn, 4, 1, 5, 17).ToString();

            Assert.Equal(20, fn.Length);
            // The fiscal number is 20 characters: a checksum character over the first 19 makes up
            // the last one.
            Assert.Equal(fn[19], FiscalNumber.GenerateChecksum(fn.Substring(0, 19)));
            Assert.True(FiscalNumber.IsValidFiscalNumber(fn, out _));
            // Replacing the last character with a different digit ('1' if it was '0', else '0')
            // must fail with exactly this reason.
            Assert.False(FiscalNumber.IsValidFiscalNumber(fn.Substring(0, 19) + (fn[19] == '0' ? '1' : '0'), out var reason));
            Assert.Equal("checksum failure", reason);
            var back = new FiscalNumber(fn);
            // Day code 40105 packs year offset 4, month 01 and day 05 as digits: 4*10000 + 1*100 +
            // 5.
            Assert.Equal(new object[] { ParserTests.Rn, 4, 1, 5, 17, 40105u }, new object[] { back.RegisterNumber, back.YearOffset, back.Month, back.Day, back.Serial, back.DayCode });
            // Building from day code and serial gives the same string as building from the
            // separate date parts.
            Assert.Equal(fn, new FiscalNumber(ParserTests.Rn, 40105, 17).ToString());
        }

        [Fact]
        public void SubNumberArithmeticCarriesIntoDayMonthAndYear()
        {
            // The highest serial on the last day of the year is the point where one more step must
            // carry through day, month and year.
            var lastOfYear = new SubNumber(4, 12, 31, SubNumber.SerialNumberMaxValue);

            var next = lastOfYear + 1;

            // Adding one rolls over to year offset 5, January 1, serial 0.
            Assert.Equal(new SubNumber(5, 1, 1, 0).ToString(), next.ToString());
            // Subtract undoes the carry, and + left lastOfYear unchanged, because the two still
            // compare equal here.
            Assert.Equal(lastOfYear.ToString(), next.Subtract(1).ToString());
            Assert.Equal(next.ToInt32(), SubNumber.SubNumberToInt32(next.ToString()));
            // OneDay is the integer step between two consecutive days at serial 0.
            Assert.Equal(SubNumber.OneDay, new SubNumber(4, 1, 2, 0).ToInt32() - new SubNumber(4, 1, 1, 0).ToInt32());
            // Inc changes the variable in place and reaches the same value as + 1.
            lastOfYear.Inc();
            Assert.Equal(next.ToString(), lastOfYear.ToString());
        }

        [Fact]
        public void PreKeyHashesFiscalNumberAndStrippedAbsoluteTotal()
        {
            var fn = ParserTests.Fn(3);
            // Expected hashes the UTF-8 bytes with SHA-256 and encodes them as base64url without
            // padding.
            string Expected(string s)
            {
                using (var sha = SHA256.Create())
                {
                    return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                }
            }

            // The total enters the hash as its absolute value with trailing zeros dropped: -12.50
            // becomes "12.5".
            Assert.Equal(Expected(fn + "12.5"), PreKeyCalculations.CreatePreKey(fn, -12.50m));
            // A null total hashes as "0", while the overload with no total hashes the fiscal
            // number alone.
            Assert.Equal(Expected(fn + "0"), PreKeyCalculations.CreatePreKey(fn, null));
            Assert.Equal(Expected(fn), PreKeyCalculations.CreatePreKey(fn));
        }

        [Fact]
        public void DataKeyIsMaskedForTheTargetFiscalNumber()
        {
            var key = new byte[32];
            // A fixed seed gives the same key on every run.
            new Random(1).NextBytes(key);

            var masked = PreKeyCalculations.EncryptDataKey(key, ParserTests.Fn(3));

            Assert.NotEqual(key, masked);
            Assert.NotEqual(masked, PreKeyCalculations.EncryptDataKey(key, ParserTests.Fn(4)));
            // Masking twice with the same fiscal number gives back the original key, so the same
            // call both masks and unmasks.
            Assert.Equal(key, PreKeyCalculations.EncryptDataKey(masked, ParserTests.Fn(3)));
            // A 16-byte key gives null rather than an exception, but a null key throws.
            Assert.Null(PreKeyCalculations.EncryptDataKey(new byte[16], ParserTests.Fn(3)));
            Assert.Throws<ArgumentNullException>(() => PreKeyCalculations.EncryptDataKey(null, ParserTests.Fn(3)));
        }

        [Theory]
        [InlineData("ATU13585627", true)]
        [InlineData("atu13585627", true)]
        [InlineData("ATU13585628", false)]
        [InlineData("ATX13585627", false)]
        [InlineData("AT", false)]
        public void ValidatesAustrianUid(string uid, bool valid)
        {
            // Validator and attribute must agree: case is ignored, while a changed final digit, a
            // wrong prefix or a too-short value all fail.
            Assert.Equal(valid, new UidValidator().Validate(uid).HasFlag(UidValidationStates.FormallyValid));
            Assert.Equal(valid, new UidAttribute().IsValid(uid));
        }

        [Fact]
        public void ValidatesEmail()
        {
            Assert.True(new EmailAttribute().IsValid("john.doe@example.com"));
            Assert.False(new EmailAttribute().IsValid("john.doe.example.com"));
            Assert.False(new EmailAttribute().IsValid("mail to john.doe@example.com"));
            Assert.True(new EmailAttribute().IsValid("John.Doe@Example.com"));
            Assert.False(new EmailAttribute().IsValid(null));
            // With true passed to the constructor a blank value is accepted, whereas the default
            // attribute rejects null.
            Assert.True(new EmailAttribute(true).IsValid(" "));
        }

        [Fact]
        public void TimeoutControlTimesOutAndAborts()
        {
            var control = new TimeoutControl("t", new object(), TimeSpan.FromMilliseconds(100));
            control.Start();
            Assert.False(control.TimedOut);

            var watch = System.Diagnostics.Stopwatch.StartNew();

            // WaitMax returns once the 100 ms timeout fires, well before its 5-second limit.
            control.WaitMax(TimeSpan.FromSeconds(5));

            Assert.InRange(watch.ElapsedMilliseconds, 80, 4000);
            // The short sleep gives slack before TimedOut is read.
            Thread.Sleep(10);
            Assert.True(control.TimedOut);
            var aborted = new TimeoutControl("a", control);
            aborted.Start();
            // Abort marks the control as timed out right away, without waiting for its timeout.
            aborted.Abort();
            Assert.True(aborted.TimedOut);
        }

        [Fact]
        public async Task MultiTimeoutControlAbortsAllOutstandingWaits()
        {
            var multi = new MultiTimeoutControl();
            var first = multi.AdhocTimeout("first", TimeSpan.FromSeconds(30));
            var second = multi.AdhocTimeout("second", TimeSpan.FromSeconds(30));
            Assert.False(first.TimedOut);
            // The loop repeats WaitMax, so the task ends only once first reports TimedOut and not
            // merely when a wait returns.
            var waiter = Task.Factory.StartNew(() =>
                                  {
                                      while (!first.TimedOut)
                                      {
                                          first.WaitMax(TimeSpan.FromSeconds(30));
                                      }
                                  }, TaskCreationOptions.LongRunning);
            // The pause lets the waiter block inside WaitMax before AbortAll runs.
            Thread.Sleep(100);

            multi.AbortAll();

            // The waiter has to finish before the 60-second guard task.
            Assert.Same(waiter, await Task.WhenAny(waiter, Task.Delay(60000)));
            Assert.True(first.TimedOut && second.TimedOut);
            // A timeout created after AbortAll starts fresh and is not already timed out.
            Assert.False(multi.AdhocTimeout("later", TimeSpan.FromSeconds(30)).TimedOut);
        }

        [Fact]
        public void LoggingEventArgsWritesFullLine()
        {
            var args = new LoggingEventArgs(LoggingEventSeverityType.Warning, "CODE", "message text");

            // The line ends with the current thread id, then severity, code and message.
            Assert.EndsWith(Thread.CurrentThread.ManagedThreadId + ": Warning CODE message text", args.CompleteLine);
        }

        [Fact]
        public void FRExceptionTextHoldsErrorAndParameters()
        {
            var ex = new FRException(FRError.RANLocked, "p1", "p2");

            Assert.Equal(FRError.RANLocked, ex.ErrorValue);
            var text = ex.ToString();
            Assert.Contains("Error: RAN locked.", text);
            Assert.Contains("Parameter 1: p1", text);
            Assert.Contains("Parameter 2: p2", text);
            // A BinaryFormatter round trip must keep the error value and the message array.
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, ex);
                stream.Position = 0;
                var back = (FRException)new BinaryFormatter().Deserialize(stream);
                Assert.Equal(FRError.RANLocked, back.ErrorValue);
                Assert.Equal(ex.MessageArray, back.MessageArray);
            }
        }
    }
}

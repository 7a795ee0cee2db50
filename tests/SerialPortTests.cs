using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace HYPLUGIN.Tests
{
    /// <summary>
    /// Runs the facts of a class in the order of their names, as Serial_Port's state is static.
    /// </summary>
    public class ByName : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
        {
            // The names Step1 to Step8 sort in step order; the three theory rows share one name,
            // and OrderBy is stable, so they keep the order they come in.
            return testCases.OrderBy(c => c.TestMethod.Method.Name);
        }
    }

    /// <summary>
    /// Each job through Serial_Port against the drive stand-in started by stubs/run.sh, which
    /// logs every frame the drive gets to $DRIVE_LOG.
    /// </summary>
    [TestCaseOrderer("HYPLUGIN.Tests.ByName", "HYPLUGIN.Tests")]
    public class SerialPortTests
    {
        const string Forward = "010301013188";

        static string[] Frames()
        {
            return File.ReadAllLines(Environment.GetEnvironmentVariable("DRIVE_LOG"));
        }

        /// <summary>Runs the job, waits, and returns the frames the drive got meanwhile.</summary>
        static string[] Sent(Action job, int wait = 300)
        {
            // Frames already in the log are skipped, so earlier steps' traffic never counts here.
            int before = Frames().Length;
            job();
            Thread.Sleep(wait);
            return Frames().Skip(before).ToArray();
        }

        [Fact]
        public void Step1_OpensFromSavedPortAndBaud()
        {
            Saveset.Port2 = Environment.GetEnvironmentVariable("DRIVE_PORT");
            Saveset.Baud2 = "fast";
            // "fast" is not a number, so Main throws FormatException; only the second call, with
            // 9600, is expected to open the link.
            Assert.Throws<FormatException>(() => Serial_Port.Main());
            Saveset.Baud2 = "9600";
            Serial_Port.Main();
        }

        [Fact]
        public void Step2_ConnectionTestSetsHYset()
        {
            // The longer wait gives the drive time to answer, and that answer is what sets HYset.
            Assert.Equal(new[] { "0101038e00005c65" }, Sent(Serial_Port.connectest, 1000));
            Assert.True(Saveset.HYset);
        }

        [Theory]
        [InlineData("CWsend", Forward)]
        [InlineData("CWWsend", "010301113044")]
        [InlineData("STOP", "01030108f18e")]
        public void Step3_CommandReachesDriveTwiceAndIsKept(string job, string frame)
        {
            Action send = () => typeof(Serial_Port).GetMethod(job).Invoke(null, null);
            // Each command frame must show up twice within the default 300 ms.
            Assert.Equal(new[] { frame, frame }, Sent(send));
            Assert.Equal(frame, Convert.ToHexString(Saveset.Fool).ToLower());
        }

        [Fact]
        public void Step4_SpeedReachesDriveWithItsCrc()
        {
            // Two hex digits give no frame, while four ("1F40") give one that ends in its CRC
            // bytes.
            Assert.Empty(Sent(() => Serial_Port.Freq("1F")));
            Assert.Equal("0105021f40b10c", Sent(() => Serial_Port.Freq("1F40"))[0]);
        }

        [Fact]
        public void Step5_PollingResendsCommandAndReadsCurrent()
        {
            Saveset.AmpCB = true;
            string[] sent = Sent(Serial_Port.CWsend, 1500);
            Assert.True(sent.Count(f => f == Forward) > 2);
            Assert.Contains("010403020000518e", sent);
            // Func must be 0x1F40 / 100 = 8000 / 100 = 80, the speed sent in Step4.
            Assert.Equal(0x1F40 / 100, Saveset.Func);
        }

        [Fact]
        public void Step6_PauseStopsResending()
        {
            // Pauses just after a re-send was answered, as any 6-byte answer turns polling back on.
            int before = Frames().Length;
            SpinWait.SpinUntil(() => Frames().Skip(before).Contains(Forward), 2000);
            Thread.Sleep(100);
            Assert.Empty(Sent(Serial_Port.xontinue, 1100));
        }

        [Fact]
        public void Step7_CloseWhilePollingEndsPolling()
        {
            Serial_Port.CWsend();
            Serial_Port.close();
            Assert.Empty(Sent(() => { }, 1100));
        }

        [Fact]
        public void Step8_ReopenedLinkPollsAgain()
        {
            // Reopens with the Port2 and Baud2 kept from Step1; polling should then resend the
            // Forward frame kept in Fool by Step7's CWsend.
            Serial_Port.Main();
            Assert.Contains(Forward, Sent(() => Serial_Port.Freq("1F40"), 1500));
            Serial_Port.close();
        }
    }
}

/*
 * Exercises the core task-notification, version-factory and licence-limit types directly, without
 * starting a server. The progress tests hand FoxCore a host runtime through SetContext before
 * calling NotifyProgress, so that call order is required. The factory tests map integer version
 * codes to wrapper types, and the licence tests drive LicenseInfo's daily counter through its
 * limit and through its 24-hour reset.
 */
using System;
using System.Threading.Tasks;
using CalreRen.FoxCore;
using Xunit;

namespace FoxServer.Tests
{
    public class FoxCoreTests
    {
        [Fact]
        public async Task NotifyProgressReachesTheHostRuntime()
        {
            var runtime = new Interop.vfp101.x64.FoxApplicationClass();
            var foxCore = new FoxCore();
            // SetContext must come before NotifyProgress, because the notification is expected to
            // be written into this runtime; it is read back below as variables whose names end in
            // the task id "t1".
            foxCore.SetContext(runtime, 5);

            await foxCore.NotifyProgress("t1", "Loading", 40);

            Assert.Equal("t1", runtime.Eval("taskIdt1"));
            Assert.Equal("Loading", runtime.Eval("messaget1"));
            // The percentage comes back as a double, so the integer 40 is compared as 40.0.
            Assert.Equal(40.0, runtime.Eval("percentaget1"));
        }

        [Fact]
        public void NotificationTheHostKeepsRejectingDoesNotHoldTheQueue()
        {
            var foxCore = new FoxCore();
            foxCore.SetContext(new RejectingRuntime(), 5);
            // Every DoCmd on this runtime throws, yet the returned task must still finish within
            // five seconds; Wait returns false on timeout, which fails the assert.
            Assert.True(foxCore.NotifyProgress("t1", "Loading", 40).Wait(5000));
        }

        /// <summary>
        /// A host runtime whose every command fails.
        /// </summary>
        private class RejectingRuntime : Interop.vfp101.x64.FoxApplication
        {
            public bool Visible { get; set; }
            public void DoCmd(string command) { throw new InvalidOperationException("rejected"); }
            /// <summary>
            /// SetVar discards its value and Eval returns null, so only DoCmd fails.
            /// </summary>
            public void SetVar(string name, ref object value) { }
            public object Eval(string expression) { return null; }
        }

        /// <summary>
        /// Codes 1 to 7 each pick one runtime wrapper, while codes outside that range (0 and 8
        /// here) fall back to the VFP9 wrapper.
        /// </summary>
        [Theory]
        [InlineData(1, typeof(VFP9Application))]
        [InlineData(2, typeof(VFP100x86Application))]
        [InlineData(3, typeof(VFP100x64Application))]
        [InlineData(4, typeof(VFP101x86Application))]
        [InlineData(5, typeof(VFP101x64Application))]
        [InlineData(6, typeof(VFP102x86Application))]
        [InlineData(7, typeof(VFP102x64Application))]
        [InlineData(0, typeof(VFP9Application))]
        [InlineData(8, typeof(VFP9Application))]
        public void FactoryGivesTheWrapperForEachVersionCode(int version, Type expected)
        {
            Assert.IsType(expected, VFPApplicationFactory.CreateApplication(version));
        }

        [Fact]
        public void VFP9WrapperReachesItsRuntime()
        {
            var runtime = new Interop.vfp9.FoxApplicationClass();
            // Passing an existing runtime makes the factory wrap it rather than create one, which
            // is why GetInstance must return the same object.
            var wrapper = VFPApplicationFactory.CreateApplication(1, runtime);

            wrapper.SetVar("Answer", 42);
            wrapper.DoCmd("PUBLIC other");

            Assert.Same(runtime, wrapper.GetInstance());
            // The variable is set as "Answer" and read back as "answer" and "ANSWER", so names are
            // expected to match regardless of case.
            Assert.Equal(42, runtime.Eval("answer"));
            Assert.Equal(42, wrapper.Eval("ANSWER"));
            // After Quit the wrapper is expected to drop its runtime, so GetInstance returns null.
            wrapper.Quit();
            Assert.Null(wrapper.GetInstance());
        }

        [Theory]
        [InlineData(CalreRen.FoxCore.PatreonTier.Free, 5)]
        [InlineData(CalreRen.FoxCore.PatreonTier.Symbolic, 10)]
        [InlineData(CalreRen.FoxCore.PatreonTier.Community, 25)]
        [InlineData(CalreRen.FoxCore.PatreonTier.Professional, 500)]
        [InlineData(CalreRen.FoxCore.PatreonTier.Enterprise, int.MaxValue)]
        public void DailyTaskLimitFollowsTheTier(CalreRen.FoxCore.PatreonTier tier, int limit)
        {
            // Starting one below the limit checks both sides of it: for Free, a count of 4 may
            // still process and a count of 5 may not. For Enterprise the limit is int.MaxValue,
            // and limit - 1 does not overflow.
            var license = new LicenseInfo { Tier = tier, DailyTaskCount = limit - 1 };
            Assert.Equal(limit, license.MaxDailyTasks);
            Assert.True(license.CanProcessTask());
            license.DailyTaskCount = limit;
            Assert.False(license.CanProcessTask());
        }

        [Fact]
        public void DailyTaskCountRestartsAfter24Hours()
        {
            // The last reset was 25 hours ago, past the 24-hour window, so CanProcessTask is
            // expected to zero the count and move LastTaskReset to now before it checks the limit.
            var license = new LicenseInfo { DailyTaskCount = 5, LastTaskReset = DateTime.Now.AddHours(-25) };

            Assert.True(license.CanProcessTask());
            Assert.Equal(0, license.DailyTaskCount);
            // The one-minute bound allows for the time between the reset and this read.
            Assert.True((DateTime.Now - license.LastTaskReset).TotalMinutes < 1);
        }

        [Fact]
        public void UnknownTaskCannotBeCancelledOrRead()
        {
            var foxCore = new FoxCore();
            // Neither call throws for an unknown id: Cancel reports false and GetTaskInfo returns
            // null.
            Assert.False(foxCore.Cancel("missing"));
            Assert.Null(foxCore.GetTaskInfo("missing"));
        }
    }
}

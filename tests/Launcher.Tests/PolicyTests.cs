/*
 * Checks small launcher policies, with delegates standing in for the preference store, adapters
 * and actions. The GPU preference is written once and any failure is only logged, while error
 * notices and reports are limited and sanitised. Backoff grows for a repeated error, and pausing
 * and the speed limit keep their bounds. Download texts switch units at their boundaries, and a
 * self-update release is refused when any one of several fields is changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace FenroRio.Tests
{
    public class PolicyTests
    {
        [Fact]
        public void GpuPreferenceIsSetOnceThenKeptAndAFailureIsOnlyLogged()
        {
            using (var client = new TempDir())
            {
                var preferences = new HashSet<string>();
                // A HashSet stands in for the preference store: SetIfMissing is given its Contains
                // and Add, so a second Apply sees the entry already present.
                Func<string, string> ensure = path => GpuPreference.SetIfMissing(path, preferences.Contains, name => preferences.Add(name));
                GpuPreference.Apply(client.Path, "GameClient.exe", ensure, () => new[] { "Adapter" });
                GpuPreference.Apply(client.Path, "GameClient.exe", ensure, () => null);
                // Both delegates throw here, yet Apply itself does not. Each of the three calls
                // leaves one log line, and the adapters are logged as unknown whenever the adapter
                // list is null or fails.
                GpuPreference.Apply(client.Path, "GameClient.exe", path => { throw new UnauthorizedAccessException("registry"); }, () => { throw new InvalidOperationException(); });
                // Path.GetFullPath resolves the bare name against the process's current directory,
                // and that full path is the one name stored.
                Assert.Equal(Path.GetFullPath("GameClient.exe"), preferences.Single());
                string[] lines = File.ReadAllLines(Directory.GetFiles(Path.Combine(client.Path, ".ran-update", "launcher-logs")).Single());
                Assert.EndsWith("gpu-preference result=set adapters=Adapter", lines[0]);
                Assert.EndsWith("gpu-preference result=kept adapters=unknown", lines[1]);
                Assert.Contains("gpu-preference result=error adapters=unknown System.UnauthorizedAccessException 0x", lines[2]);
            }
        }

        [Fact]
        public void ErrorNoticeShowsEachCombinationOnceAndAtMostTwentyUntilReset()
        {
            var notice = new ErrorNotice();
            Assert.True(notice.ShouldShow("1.0.1", "System.IO.IOException", "details"));
            Assert.False(notice.ShouldShow("1.0.1", "System.IO.IOException", "details"));
            // The duplicate above does not count, so details 1 to 19 bring the shown total to 20.
            // A 21st new combination is then held back until Reset.
            for (int i = 1; i < 20; i++) Assert.True(notice.ShouldShow("1.0.1", "System.IO.IOException", "details " + i));
            Assert.False(notice.ShouldShow("1.0.1", "System.IO.IOException", "details 20"));
            notice.Reset();
            Assert.True(notice.ShouldShow("1.0.1", "System.IO.IOException", "details"));

            // A version holding a line break is written as game=unknown, and an unrecognised error
            // type as UpdateError, so neither value can add lines to the report.
            string report = ErrorNotice.Report(DateTimeOffset.UtcNow, "1.0.1\ngame=9", "Bad type!", "line one");
            Assert.Contains("\ngame=unknown\nerror=UpdateError\nline one", report);
            Assert.Contains("\ngame=1.0.1\nerror=System.IO.IOException\n", ErrorNotice.Report(DateTimeOffset.UtcNow, "1.0.1", "System.IO.IOException", ""));
        }

        [Fact]
        public void BackoffGrowsForARepeatedErrorAndRestartsForAnother()
        {
            var backoff = new ErrorBackoff();
            DateTime now = DateTime.UtcNow;
            // Recording the same type and message again lengthens the delay to 1, 2, 5 and then 10
            // minutes, where it stays. Attempts count from the recorded time, so after the fifth
            // record 9 minutes is too early and 10 is allowed.
            foreach (int minutes in new[] { 1, 2, 5, 10, 10 })
            {
                backoff.Record(new IOException("disk"), now);
                Assert.Equal(TimeSpan.FromMinutes(minutes), backoff.Delay);
            }
            Assert.False(backoff.CanAttempt(now.AddMinutes(9)));
            Assert.True(backoff.CanAttempt(now.AddMinutes(10)));
            // The same type with another message restarts the delay at 1 minute.
            backoff.Record(new IOException("network"), now);
            Assert.Equal(TimeSpan.FromMinutes(1), backoff.Delay);
        }

        [Fact]
        public void DownloadControlPausesOnlyInsideADownloadAndBoundsTheLimit()
        {
            var control = new DownloadControl();
            // Toggling outside Begin and Finish does nothing and returns false; inside, it returns
            // the new paused state.
            Assert.False(control.TogglePause());
            control.Begin();
            Assert.True(control.TogglePause());
            Assert.True(control.Paused);
            Assert.False(control.TogglePause());
            control.Finish();
            Assert.False(control.TogglePause());
            // LimitKiB accepts 0 to 102400 inclusive.
            Assert.Throws<ArgumentOutOfRangeException>(() => control.LimitKiB = -1);
            Assert.Throws<ArgumentOutOfRangeException>(() => control.LimitKiB = 102401);
            control.LimitKiB = 102400;
            Assert.Equal(102400, control.LimitKiB);
        }

        [Fact]
        public void DownloadMeterTextsAtTheirBoundaries()
        {
            // Sizes below 1 GiB show in MB with one decimal, so 1 GiB minus one byte rounds to
            // 1024.0 MB; from 1 GiB they switch to GB with two decimals. Speeds below 1 MiB/s show
            // as whole KB/s, and a negative speed shows 0.
            Assert.Equal("0.5 MB", DownloadMeter.Size(524288));
            Assert.Equal("1024.0 MB", DownloadMeter.Size(1024L * 1024 * 1024 - 1));
            Assert.Equal("1.00 GB", DownloadMeter.Size(1024L * 1024 * 1024));
            Assert.Equal("1024 KB/s", DownloadMeter.Speed(1024 * 1024 - 1));
            Assert.Equal("1.0 MB/s", DownloadMeter.Speed(1024 * 1024));
            Assert.Equal("0 KB/s", DownloadMeter.Speed(-5));
            // Remaining takes bytes left and bytes per second. Nothing left gives the finished
            // text and a zero rate gives the calculating text. Seconds round up, so 1000000 / 3000
            // = 333.3 s shows as 5 minutes 34 seconds, and 99 hours already shows the capped text.
            Assert.Equal("เสร็จแล้ว", DownloadMeter.Remaining(0, 100));
            Assert.Equal("กำลังคำนวณ…", DownloadMeter.Remaining(10, 0));
            Assert.Equal("1 วินาที", DownloadMeter.Remaining(1, 3000));
            Assert.Equal("5 นาที 34 วินาที", DownloadMeter.Remaining(1000000, 3000));
            Assert.Equal("1 ชม. 0 นาที", DownloadMeter.Remaining(3600, 1));
            Assert.Equal("มากกว่า 99 ชม.", DownloadMeter.Remaining(99 * 3600, 1));
        }

        [Fact]
        public void SelfUpdateAcceptsOnlyAValidSignedLauncherRelease()
        {
            string hash = UpdateEngine.Hash(new byte[] { 7 });
            Func<LauncherRelease> release = () => new LauncherRelease { version = "0.5.40", min_from = "0.5.4", sha256 = hash, bytes = 1000, @object = "objects/" + hash, flavor = "player" };
            // A valid release passes, and so does null. Each change below is made on a fresh copy
            // and must be refused: min_from lowered to 0.5.3, zero bytes, one byte over 16 MiB, an
            // object path naming another hash, and another flavor.
            LauncherSelfUpdate.ValidateRelease(release());
            LauncherSelfUpdate.ValidateRelease(null);
            foreach (Action<LauncherRelease> change in new Action<LauncherRelease>[] {
                r => r.min_from = "0.5.3", r => r.bytes = 0, r => r.bytes = 16 * 1024 * 1024 + 1,
                r => r.@object = "objects/" + UpdateEngine.Hash(new byte[] { 8 }), r => r.flavor = "beta" })
            {
                LauncherRelease changed = release();
                change(changed);
                Assert.Throws<InvalidDataException>(() => LauncherSelfUpdate.ValidateRelease(changed));
            }
            // Optional returns true when the action succeeds. It returns false when the action
            // throws, even when the text callback given to it throws too.
            Assert.True(LauncherSelfUpdate.Optional(() => true, text => { }));
            Assert.False(LauncherSelfUpdate.Optional(() => { throw new IOException("locked"); }, text => { throw new InvalidOperationException(); }));
        }
    }
}

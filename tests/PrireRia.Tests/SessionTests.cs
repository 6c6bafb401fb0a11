/*
 * Covers the single-instance lock and the once-only posting of slot attendance, with results
 * checked against the shared backend state.
 */
using System.Text.Json;
using PrireRia.App;
using Xunit;

namespace PrireRia.Tests;

[Collection("session")]
public class SessionTests
{
    [Fact]
    public void SecondInstanceLock_IsRefused()
    {
        // Within one process the first Acquire takes the lock and a second one is refused, while
        // the lock file is reported as held.
        Assert.True(SingleInstance.Acquire());
        Assert.False(SingleInstance.Acquire());
        Assert.True(SingleInstance.IsHeldByAnotherProcess(AppConfig.InstanceLockFile));
    }

    [Fact]
    public void SlotAttendance_IsPostedOnce_WithTheMinutesSpent()
    {
        var entry = JsonDocument.Parse("{\"entryId\":\"maths-1\",\"courseName\":\"Maths\",\"endTime\":\"23:59\"}").RootElement;
        // With an endTime of 23:59 the slot is still running, so tracking has only just begun.
        var tracker = AttendanceTracker.Begin(TestSetup.Pupil, entry, DateOnly.FromDateTime(DateTime.Now));
        using var http = new HttpClient();
        tracker.Finish(http, postRemainder: false);
        // The second Finish must post nothing, because Assert.Single below allows exactly one
        // attendance record for maths-1.
        tracker.Finish(http, postRemainder: false);
        lock (TestSetup.Backend)
        {
            var posted = Assert.Single(TestSetup.Backend.Attendance, a => (string?)a["entryId"] == "maths-1");
            Assert.Equal(TestSetup.Pupil, (string?)posted["email"]);
            // Finish is called right after Begin, so the minutes spent come to 0.
            Assert.Equal(0, (int?)posted["minutes"]);
        }
    }
}

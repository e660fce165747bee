/*
 * Tests the data-model rules that need no store or service: the next run date a schedule works out
 * for each start mode, whether a service window allows work now, the quota and copy-thread figures
 * a licence derives from its type and feature strings, and the reversible hashes kept for users
 * and domains. Each fact builds its objects in memory and checks them with DateTime.Today or
 * DateTime.Now as the clock.
 */
using System;
using System.Collections.Generic;
using CaldeTia.DataModel;
using Xunit;

namespace CaldeTia.Tests
{
    public class DataModelTests
    {
        [Fact]
        public void ScheduleComputesTheNextRunFromTheSelectedDays()
        {
            var schedule = new ScheduleConfiguration { StartMode = BackupSetStartMode.OnSchedule, StartHour = 21, StartMinute = 30 };
            // Three days ahead is a different weekday from today and the next two days, so it is
            // the only selected day, and the expected next run is that date at 21:30 (for example
            // Friday 21:30 when today is Tuesday).
            var target = DateTime.Today.AddDays(3);
            switch (target.DayOfWeek)
            {
                case DayOfWeek.Sunday: schedule.Days.Sunday = DayRunMode.Complete; break;
                case DayOfWeek.Monday: schedule.Days.Monday = DayRunMode.Complete; break;
                case DayOfWeek.Tuesday: schedule.Days.Tuesday = DayRunMode.Complete; break;
                case DayOfWeek.Wednesday: schedule.Days.Wednesday = DayRunMode.Complete; break;
                case DayOfWeek.Thursday: schedule.Days.Thursday = DayRunMode.Complete; break;
                case DayOfWeek.Friday: schedule.Days.Friday = DayRunMode.Complete; break;
                case DayOfWeek.Saturday: schedule.Days.Saturday = DayRunMode.Complete; break;
            }
            schedule.UpdateNextRunDate();
            Assert.Equal(target.AddHours(21).AddMinutes(30), schedule.NextRun);

            // With every weekday selected, the next 21:30 is at most a day away, whatever the
            // current time.
            schedule.Days.SetFullWeek();
            schedule.UpdateNextRunDate();
            Assert.InRange(schedule.NextRun, DateTime.Now, DateTime.Now.AddDays(1));

            // The full week is still selected here, so the timer case expects a run between 14 and
            // 15 minutes from now.
            schedule.StartMode = BackupSetStartMode.OnTimer;
            schedule.UpdateNextRunDate();
            Assert.InRange(schedule.NextRun, DateTime.Now.AddMinutes(14), DateTime.Now.AddMinutes(15));

            // A timer with no weekday selected has no next run.
            schedule.Days = new DaysSelection();
            schedule.UpdateNextRunDate();
            Assert.Equal(DateTime.MinValue, schedule.NextRun);

            // On demand, the test expects no next run: DateTime.MinValue.
            schedule.StartMode = BackupSetStartMode.OnDemand;
            schedule.UpdateNextRunDate();
            Assert.Equal(DateTime.MinValue, schedule.NextRun);
        }

        [Fact]
        public void ServiceWindowRunsOnlyOnItsDayOnceStarted()
        {
            var window = new ServiceWindow();
            // A window with no schedules may not run; one whose only schedule is tomorrow's
            // weekday may not run either.
            Assert.False(window.MayRun());
            window.Schedules.Add(new ServiceSchedule { Day = DateTime.Now.AddDays(1).DayOfWeek });
            Assert.False(window.MayRun());
            // Today's weekday with a start at midnight is already under way, so the window allows
            // work.
            window.Schedules.Add(new ServiceSchedule { Day = DateTime.Now.DayOfWeek, Start = new Time(0, 0, 0) });
            Assert.True(window.MayRun());
        }

        [Fact]
        public void LicenseFeaturesAndCloudQuota()
        {
            // The feature string 5TB_QUOTA is expected to give a cloud quota of 5000, and the
            // Professional type 15 copy threads; the free licence below gives -1 and 2.
            var license = new License { TypeName = "Professional", Features = new List<string> { "CLOUD", "5TB_QUOTA" } };
            Assert.True(license.IsPayingLicense);
            Assert.False(license.IsHiEndLicense);
            Assert.Equal(5000, license.CloudQuota);
            Assert.Equal(15, license.MaxCopyThreads);

            license = new License { TypeName = "free", Features = new List<string>() };
            Assert.True(license.IsFreeLicense);
            Assert.Equal(-1, license.CloudQuota);
            Assert.Equal(2, license.MaxCopyThreads);
        }

        [Fact]
        public void UserAndDomainHashesRoundTrip()
        {
            var user = new User { UserName = "admin", Domain = "CORP" };
            // The stored hash differs from the password, yet DoHash returns the password, so the
            // hash is reversible, and the three-string overload gives the same hash as the user
            // object.
            user.Hash = User.GetHash(user, "secret");
            Assert.NotEqual("secret", user.Hash);
            Assert.Equal("secret", User.DoHash(user));
            Assert.Equal(user.Hash, User.GetHash("admin", "secret", "CORP"));

            var domain = new UserDomain { Name = "CORP", ListUserName = "reader" };
            domain.Hash = UserDomain.GetHash(domain, "pw");
            Assert.Equal("pw", UserDomain.DoHash(domain));
            // A domain with no Hash set gives an empty string rather than failing.
            Assert.Equal("", UserDomain.DoHash(new UserDomain { Name = "CORP" }));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using ModuleShared;

namespace AnalyticsPlugin
{
    /// <summary>
    /// Builds synthetic UserSession rows tagged "DEMO DATA". All state is static, so the
    /// username-to-country mapping lasts for the whole process and is shared by every instance.
    /// </summary>
    class DemoDataGenerator
    {
        static readonly string[] Usernames = new[] { "NeoTron", "LaraCraft", "SkyWalker", "RipleyS8", "NeoMatrix", "DukeNukem", "SamusAran", "MasterChief", "SolidSnake", "Agent47", "ShepardN7", "KratosGod", "AltairAssassin", "EzioAuditore", "CommanderKeen", "MarcusFenix", "GordonFreeman", "MaxPayne", "NathanDrake", "GeraltRivia", "AloyHuntress", "LinkHero", "DanteSparda", "LaraTomb", "SonicSpeed", "MarioJumpman", "SamFisher", "LeonKennedy", "CloudStrife", "SephirothSword", "TifaLockhart" };
        static readonly string[] Countries = new[] { "US", "GB", "FR", "DE", "IT", "ES", "NL", "SE", "NO", "DK" };
        static readonly Dictionary<string, string> UserCountryMapping = new Dictionary<string, string>();
        static readonly Random Random = new Random();

        static string GetRandomCountry()
        {
            // Define country probability distribution
            int countryRoll = Random.Next(100);

            // 40% chance for US
            // 30% chance for GB (rolls 40-69)
            // 15% chance for France (rolls 70-84)
            // 10% chance for Germany (rolls 85-94)
            // 5% chance for other European countries (rolls 95-99)
            if (countryRoll < 40) return "US";
            if (countryRoll < 70) return "GB";
            if (countryRoll < 85) return "FR";
            if (countryRoll < 95) return "DE";

            // Rolls 95-99 pick evenly from Countries[4..9] (IT through DK), because the upper
            // bound of Random.Next is exclusive.
            return Countries[Random.Next(4, Countries.Length)];
        }

        private static string GetCountryForUser(string username)
        {
            // A username gets its country once and keeps it, so all of a user's sessions report
            // the same country.
            if (!UserCountryMapping.ContainsKey(username))
            {
                UserCountryMapping[username] = GetRandomCountry();
            }
            return UserCountryMapping[username];
        }

        /// <summary>
        /// Uses fixed offsets with no daylight saving. Countries not listed stay on UTC. This must
        /// match GetTimeZoneOffset, which GenerateSessionTimes subtracts to get back to UTC.
        /// </summary>
        private static DateTime GetLocalTime(DateTime startDate, string country)
        {
            // Convert UTC to local time for the given country
            switch (country)
            {
                case "US": return startDate.AddHours(-5); // EST/EDT Eastern Standard Time / Eastern Daylight Time
                case "GB": return startDate; // GMT/BST
                case "FR":
                case "DE": return startDate.AddHours(1); // CET/CEST
                default: return startDate;
            }
        }

        /// <summary>
        /// Same offsets as GetLocalTime. Change the two together or sessions shift by the
        /// difference.
        /// </summary>
        private static TimeSpan GetTimeZoneOffset(string country)
        {
            switch (country)
            {
                case "US": return TimeSpan.FromHours(-5);
                case "GB": return TimeSpan.FromHours(0);
                case "DE": return TimeSpan.FromHours(1);
                case "FR": return TimeSpan.FromHours(1);
                default: return TimeSpan.FromHours(0);
            }
        }

        /// <summary>
        /// When built through the constructor, ended always equals started plus length.
        /// </summary>
        struct SessionTime {
            public DateTime started {
                get; set;
            }
            public DateTime ended {
                get; set;
            }
            public TimeSpan length {
                get; set;
            }

            public SessionTime(DateTime started, TimeSpan length)
            {
                this.started = started;
                this.length = length;
                this.ended = started.Add(length);
            }
        }

        /// <summary>
        /// Picks a local peak-hour window, puts a random start inside it, then converts that start
        /// to UTC. A short worked case: US weekday, start hour 20, 15 minutes gives local 20:15,
        /// which becomes 01:15 UTC the next day.
        /// </summary>
        private static SessionTime GenerateSessionTimes(string country, DateTime startDate, bool isWeekend)
        {
            TimeSpan timeZoneOffset = GetTimeZoneOffset(country);
            DateTime sessionDate = GetLocalTime(startDate, country);  // Get local equivalent of session date

            // Set peak hours based on country and weekday/weekend
            // Convert back to UTC by subtracting the timezone offset
            int peakStartHour, peakEndHour;

            // Set local peak hours based on country and weekday/weekend
            switch (country)
            {
                case "US":
                    // US peak: 6-10pm Eastern
                    if (isWeekend)
                    {
                        // Weekend: 9am-10pm Eastern
                        peakStartHour = Random.Next(9, 22);
                        // peakEndHour can pass 24 (for example 21 + 7 = 28). Only the difference
                        // is used, so a session may run past local midnight.
                        peakEndHour = peakStartHour + Random.Next(2, 8);
                    }
                    else
                    {
                        // Weekday evening: 6-11pm Eastern
                        peakStartHour = Random.Next(18, 23);
                        peakEndHour = peakStartHour + Random.Next(1, 4);
                    }
                    break;
                case "GB":
                    // GB peak: 6pm-12am GMT
                    if (isWeekend)
                    {
                        // Weekend: 9am-10pm GMT
                        peakStartHour = Random.Next(9, 22);
                        peakEndHour = peakStartHour + Random.Next(2, 8);
                    }
                    else
                    {
                        // Weekday evening: 6-11pm GMT
                        peakStartHour = Random.Next(18, 23);
                        peakEndHour = peakStartHour + Random.Next(1, 4);
                    }
                    break;
                case "FR":
                case "DE":
                    // EU peak: 5-9pm CET
                    if (isWeekend)
                    {
                        // Weekend: 10am-11pm CET
                        peakStartHour = Random.Next(10, 23);
                        peakEndHour = peakStartHour + Random.Next(2, 7);
                    }
                    else
                    {
                        // Weekday evening: 5-10pm CET
                        peakStartHour = Random.Next(17, 22);
                        peakEndHour = peakStartHour + Random.Next(1, 3);
                    }
                    break;
                default:
                    // Default peak: 7-11pm Local
                    if (isWeekend)
                    {
                        // Weekend: 8am-9pm Local
                        peakStartHour = Random.Next(8, 21);
                        peakEndHour = peakStartHour + Random.Next(2, 6);
                    }
                    else
                    {
                        // Weekday evening: 7-12am Local
                        peakStartHour = Random.Next(19, 24);
                        // The start hour can be 23, so with the added minutes the session can
                        // begin just before midnight and end the next day.
                        peakEndHour = peakStartHour + Random.Next(1, 4);
                    }
                    break;
            }

            // Set session length for target evening in local time
            DateTime localTimeStart = sessionDate.Date;  // Keep the date, reset the time
            localTimeStart = localTimeStart.AddHours(peakStartHour);  // Set the start hour
            // The minute offset is 0-59, so the start never reaches the next hour.
            localTimeStart = localTimeStart.AddMinutes(Random.Next(0, 60));  // Add random minutes

            // Convert local time back to UTC time and handle potential day change
            DateTime started = localTimeStart.Subtract(timeZoneOffset);

            // Session length between 30 minutes and the length of the peak window
            TimeSpan length = TimeSpan.FromMinutes(Random.Next(30, (peakEndHour - peakStartHour) * 60));

            return new SessionTime(started, length);
        }

        public void PopulateDemoData(IDataStoreProvider datastore)
        {
            var sessions = new List<UserSession>();
            var mostRecentSession = datastore.Table<UserSession>().OrderByDescending(s => s.Started).FirstOrDefault()?.Started;
            // The first run covers 90 days. Later runs cover the whole days since the newest
            // stored session, truncated. A gap under one day gives 0 sessions and the loop does
            // not run.
            int daysOfHistory = mostRecentSession == null ? 90 : (int)(DateTime.Today - mostRecentSession.Value).TotalDays;

            // 22 sessions per day
            int totalSessions = daysOfHistory * 22;
            // On the first run this is today minus 90 days, so the offsets below reach at most
            // yesterday.
            DateTime startDate = mostRecentSession ?? DateTime.Today.AddDays(-daysOfHistory);

            for (int i = 0; i < totalSessions; i++)
            {
                string randomUsername = Usernames[Random.Next(0, Usernames.Length)];
                string country = GetCountryForUser(randomUsername);

                // Randomly determine if this is a weekend session (creates weekend boost)
                bool isWeekend = Random.Next(7) < 2; // ~28.6% chance of being a weekend

                // Offsets run from 1 to daysOfHistory - 1. With 90 days, that is days 1 to 89
                // after startDate, and startDate itself is never used.
                var sessionDay = startDate.AddDays(Random.Next(1, daysOfHistory));
                var sessionData = GenerateSessionTimes(country, sessionDay, isWeekend);

                // META must stay exactly "DEMO DATA"; DeleteDemoData matches on it. FirstSession
                // looks only at sessions made earlier in this call, in generation order.
                var session = new UserSession
                {
                    Started = sessionData.started,
                    Ended = sessionData.ended,
                    Length = sessionData.length,
                    Username = randomUsername,
                    FirstSession = !sessions.Exists(d => d.Username == randomUsername),
                    Country = country,
                    META = "DEMO DATA",
                    UserId = randomUsername,
                };

                sessions.Add(session);
            }

            // All generated rows are written in one batch after the loop.
            datastore.AddRange(sessions);
        }
    }
}

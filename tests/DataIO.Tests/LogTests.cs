/*
 * Checks that Log.Info writes through NLog to a file under logs beside the program. It also checks
 * that RemoveOldLogFiles deletes only .log files, judged by their last access time.
 */
using System;
using System.IO;
using System.Linq;
using DataIO;
using Xunit;

namespace DataIO.Tests
{
    public class LogTests
    {
        [Fact]
        public void InfoLandsInTheLogFileBesideTheProgram()
        {
            var message = "log test " + Guid.NewGuid();
            Log.Info(message);
            // Flush writes out buffered entries, so the file holds the line before it is read.
            NLog.LogManager.Flush();

            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
            // The GUID makes the message unique, so Single finds exactly one line across all the
            // log files.
            var line = Directory.GetFiles(folder, AppVersion.SHORTNAME + "_*.log").SelectMany(File.ReadAllLines).Single(l => l.EndsWith(message));
            Assert.Contains("INFO " + AppVersion.Version, line);
        }

        [Fact]
        public void RemoveOldLogFilesDeletesOnlyLogsNotReadForSevenDays()
        {
            var folder = TestData.TempFolder();
            string Write(string name, int daysAgo)
            {
                var path = Path.Combine(folder, name);
                File.WriteAllText(path, "x");
                File.SetLastAccessTime(path, DateTime.Now.AddDays(-daysAgo));
                return path;
            }
            var old = Write("old.log", 8);
            var fresh = Write("fresh.log", 6);
            // Last access times of 8 and 6 days ago fall on either side of the seven-day limit.
            // The .txt file is old but not a log.
            var other = Write("old.txt", 30);

            Log.RemoveOldLogFiles(folder);

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(fresh));
            Assert.True(File.Exists(other));
        }
    }
}

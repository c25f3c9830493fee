/*
 * Walks the log clean-up steps through LogUtilities. It finds the file target named "file",
 * renders its file-name layout for the current time to get the log folder, and deletes the files
 * there that are older than seven days and end in .log. Three files are planted: an old .log, an
 * old .txt and a new .log. Only the first should be deleted.
 */
using System;
using System.IO;
using System.Linq;
using LoggingHelpers;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;

namespace SecureManagement.Tests
{
    public class LogUtilitiesTests
    {
        [Fact]
        public void OldLogFilesBesideTheFileTargetAreFoundAndDeleted()
        {
            var l_dir = Path.Combine(Path.GetTempPath(), "logutilities");
            Directory.CreateDirectory(l_dir);
            var l_config = new LoggingConfiguration();
            // ${shortdate} makes the file name depend on the event's time, which is why the layout
            // is rendered below with an event stamped now before its folder is taken.
            l_config.AddTarget(new FileTarget("file") { FileName = Path.Combine(l_dir, "${shortdate}.log") });
            LogManager.Configuration = l_config;
            var l_old = Path.Combine(l_dir, "old.log");
            var l_oldText = Path.Combine(l_dir, "old.txt");
            var l_new = Path.Combine(l_dir, "new.log");
            foreach (var l_path in new[] { l_old, l_oldText, l_new })
                File.WriteAllText(l_path, "");
            // Ten days back is past the seven-day limit. old.txt has the same age but fails the
            // extension test.
            File.SetLastWriteTime(l_old, DateTime.Now.AddDays(-10));
            File.SetLastWriteTime(l_oldText, DateTime.Now.AddDays(-10));

            var l_target = LogUtilities.FindLogTarget(LogUtilities.GetLoggingConfiguration(), "file");
            var l_event = new LogEventInfo();
            LogUtilities.SetEventTimestamp(l_event, LogUtilities.GetNow());
            var l_folder = LogUtilities.GetDirectoryName(LogUtilities.RenderLayout(LogUtilities.GetFileTargetName(l_target), l_event));
            var l_expired = ((string[])LogUtilities.GetFiles(l_folder)).Where(f =>
                LogUtilities.IsGreaterThan(LogUtilities.SubtractTimes(LogUtilities.GetNow(), LogUtilities.GetLastWriteTime(f)), LogUtilities.DaysToTimeSpan(7))
                && LogUtilities.AreStringsEqual(LogUtilities.GetFileExtension(f), ".log")).ToArray();
            foreach (var l_path in l_expired)
                LogUtilities.DeleteFile(l_path);

            Assert.Equal(new[] { l_old }, l_expired);
            Assert.False(File.Exists(l_old));
            Assert.True(File.Exists(l_oldText) && File.Exists(l_new));
            // A target name that is not configured gives null.
            Assert.Null(LogUtilities.FindLogTarget(l_config, "console"));
        }
    }
}

/*
 * Thin wrappers that take and return object, casting to NLog configuration, target, layout and
 * event types or to strings before calling NLog and the file-system APIs. Together they cover
 * finding a file target, rendering its file name for an event with a chosen timestamp, listing
 * files in its directory, comparing last write ages against a day count, matching extensions and
 * deleting files. No call keeps state.
 */
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using System;
using System.IO;

namespace LoggingHelpers
{
  internal static class LogUtilities
  {
    internal static object GetLoggingConfiguration()
    {
      return LogManager.Configuration;
    }

    internal static object FindLogTarget(object configuration, object targetName)
    {
      // A wrong argument type throws InvalidCastException; NLog returns null when no target has
      // that name.
      return ((LoggingConfiguration) configuration).FindTargetByName((string) targetName);
    }

    internal static DateTime GetNow()
    {
      // Local time, like GetLastWriteTime, so subtracting the two compares like with like.
      return DateTime.Now;
    }

    internal static void SetEventTimestamp(object logEvent, DateTime timeStamp)
    {
      ((LogEventInfo) logEvent).TimeStamp = timeStamp;
    }

    internal static object GetFileTargetName(object target)
    {
      // FileName is a Layout, not a plain path, so pass it to RenderLayout with an event to get
      // the actual path.
      return ((FileTarget) target).FileName;
    }

    internal static object RenderLayout(object layout, object logEvent)
    {
      // Date renderers read the event's timestamp, so calling SetEventTimestamp first changes the
      // rendered name.
      return ((Layout) layout).Render((LogEventInfo) logEvent);
    }

    internal static object GetDirectoryName(object path)
    {
      return Path.GetDirectoryName((string) path);
    }

    internal static object GetFiles(object path)
    {
      return Directory.GetFiles((string) path);
    }

    internal static DateTime GetLastWriteTime(object path)
    {
      return File.GetLastWriteTime((string) path);
    }

    internal static TimeSpan SubtractTimes(DateTime first, DateTime second)
    {
      return first - second;
    }

    internal static TimeSpan DaysToTimeSpan(double days)
    {
      // Fractions are allowed, so 1.5 gives 36 hours.
      return TimeSpan.FromDays(days);
    }

    internal static bool IsGreaterThan(TimeSpan first, TimeSpan second)
    {
      return first > second;
    }

    internal static object GetFileExtension(object path)
    {
      return Path.GetExtension((string) path);
    }

    internal static bool AreStringsEqual(object first, object second)
    {
      // Ordinal and case-sensitive, so ".LOG" and ".log" differ.
      return (string) first == (string) second;
    }

    internal static void DeleteFile(object path)
    {
      File.Delete((string) path);
    }
  }
}

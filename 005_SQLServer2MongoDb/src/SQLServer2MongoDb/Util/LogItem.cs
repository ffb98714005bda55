/*
 * Builds log entries for display, each carrying a formatted timestamp, text, a type and a color
 * that ContentColor maps to a WPF brush. Static factories set type, color and time together; Log
 * dispatches to one of them by type. Error overloads for exceptions flatten message and stack
 * trace into one string and route it through the string-based Error. Separator and the no-time
 * factories change how the time column shows rather than the content.
 */
using System;
using System.Windows;
using SQLServer2MongoDb.Base.Enum;

namespace SQLServer2MongoDb.Util;

public class LogItem
{
    public string Time { get; set; }
    public string Content { get; set; }
    public Visibility VisibleTime { get; set; }
    public LogColorEnum LogColor { get; set; }
    public LogTypeEnum LogType { get; set; }

    /// <summary>
    /// Any color without its own arm falls back to DarkOrange. That includes DarkOrange itself from
    /// Warning and Empty from TriggerLoadLog.
    /// </summary>
    public System.Windows.Media.Brush ContentColor => LogColor switch
    {
        LogColorEnum.Black => System.Windows.Media.Brushes.Black,
        LogColorEnum.Blue => System.Windows.Media.Brushes.Blue,
        LogColorEnum.DeepPink => System.Windows.Media.Brushes.DeepPink,
        LogColorEnum.Red => System.Windows.Media.Brushes.Red,
        LogColorEnum.Green => System.Windows.Media.Brushes.Green,
        _ => System.Windows.Media.Brushes.DarkOrange
    };

    public LogItem(LogTypeEnum logType)
    {
        LogType = logType;
    }

    /// <summary>
    /// Copies the five stored properties, so the copy can be released or edited without touching
    /// the source.
    /// </summary>
    public LogItem(LogItem logItem)
    {
        Time = logItem.Time;
        Content = logItem.Content;
        VisibleTime = logItem.VisibleTime;
        LogColor = logItem.LogColor;
        LogType = logItem.LogType;
    }

    /// <summary>
    /// Drops the two strings but keeps type, color and visibility.
    /// </summary>
    public void Release()
    {
        Time = null;
        Content = null;
    }

    /// <summary>
    /// Warning has no case here, so a Warning request falls through to default and comes back as a
    /// black Normal entry.
    /// </summary>
    public static LogItem Log(string content, LogTypeEnum type)
    {
        switch (type)
        {
            case LogTypeEnum.Success: return Success(content);
            case LogTypeEnum.Error: return Error(content);
            case LogTypeEnum.Normal: return Normal(content);
            case LogTypeEnum.Info: return Info(content);
            default: return Normal(content);
        }
    }

    /// <summary>
    /// Content is a format string only when arguments are passed. Trailing newlines are trimmed
    /// only in that case; without arguments, content is kept exactly.
    /// </summary>
    public static LogItem Error(string content, params object[] par)
    {
        return new LogItem(LogTypeEnum.Error)
        {
            Content = par.Length > 0 ? string.Format(content.TrimEnd('\n'), par) : content,
            Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ": ",
            LogColor = LogColorEnum.Red
        };
    }

    /// <summary>
    /// When an inner exception exists, only its message and stack trace are logged and the outer
    /// message is dropped. An exception that was never thrown has no stack trace, so just its
    /// message is used. No format arguments are passed, so braces in the text stay literal.
    /// </summary>
    public static LogItem Error(Exception ex)
    {
        if (ex.InnerException != null)
            return Error(ex.InnerException.Message + '\n' + ex.InnerException.StackTrace);
        if (string.IsNullOrEmpty(ex.StackTrace))
            return Error(ex.Message);
        return Error(ex.Message + '\n' + ex.StackTrace);
    }

    /// <summary>
    /// Same choice as the overload above, but with the prefix and " - " in front. A null prefix
    /// concatenates as empty, giving " - message".
    /// </summary>
    public static LogItem Error(Exception ex, string? prefix)
    {
        if (ex.InnerException != null)
            return Error(prefix + " - " + ex.InnerException.Message + '\n' + ex.InnerException.StackTrace);
        if (string.IsNullOrEmpty(ex.StackTrace))
            return Error(prefix + " - " + ex.Message);
        return Error(prefix + " - " + ex.Message + '\n' + ex.StackTrace);
    }

    public static LogItem Info(string content, params object[] par)
    {
        return new LogItem(LogTypeEnum.Info)
        {
            Content = par.Length > 0 ? string.Format(content, par) : content,
            Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ": ",
            LogColor = LogColorEnum.Blue
        };
    }

    public static LogItem Success(string content, params object[] par)
    {
        return new LogItem(LogTypeEnum.Success)
        {
            Content = par.Length > 0 ? string.Format(content, par) : content,
            Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ": ",
            LogColor = LogColorEnum.Green
        };
    }

    public static LogItem Normal(string content, params object[] par)
    {
        return new LogItem(LogTypeEnum.Normal)
        {
            Content = par.Length > 0 ? string.Format(content, par) : content,
            Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ": ",
            LogColor = LogColorEnum.Black
        };
    }

    public static LogItem Warning(string content)
    {
        return new LogItem(LogTypeEnum.Warning)
        {
            Content = content,
            Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ": ",
            LogColor = LogColorEnum.DarkOrange
        };
    }

    /// <summary>
    /// Time is blank padding, so continuation lines stay aligned under timestamped ones.
    /// </summary>
    public static LogItem NorTimeNormal(string content, params object[] par)
    {
        return new LogItem(LogTypeEnum.Normal)
        {
            Content = par.Length > 0 ? string.Format(content, par) : content,
            Time = "                     ",
            LogColor = LogColorEnum.Black
        };
    }

    public static LogItem NorTimeError(string content, params object[] par)
    {
        return new LogItem(LogTypeEnum.Error)
        {
            Content = par.Length > 0 ? string.Format(content, par) : content,
            Time = "                     ",
            LogColor = LogColorEnum.Red
        };
    }

    /// <summary>
    /// Time stays null and is hidden through Collapsed. The other factories leave VisibleTime at
    /// its default, Visible.
    /// </summary>
    public static LogItem Separator()
    {
        return new LogItem(LogTypeEnum.Normal)
        {
            Content = "--------------------------------------------------------",
            VisibleTime = Visibility.Collapsed,
            LogColor = LogColorEnum.Black
        };
    }

    public static LogItem SeparatorColor()
    {
        return new LogItem(LogTypeEnum.Normal)
        {
            Content = "---------------------------------------------------------------",
            Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ": ",
            LogColor = LogColorEnum.DeepPink
        };
    }

    /// <summary>
    /// Empty content and time; the Empty color maps to the fallback brush.
    /// </summary>
    public static LogItem TriggerLoadLog()
    {
        return new LogItem(LogTypeEnum.Normal)
        {
            Content = "",
            Time = "",
            LogColor = LogColorEnum.Empty
        };
    }
}

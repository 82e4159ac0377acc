/*
 * Writes diagnostic messages either to a Windows event log or to a daily text file, choosing the
 * target and verbosity from values under a machine-wide registry key. The constructor resolves the
 * named event log, registers the event source when it is missing, and opens a second writer on the
 * Application log, which takes the class's own errors when nothing else works. Every Log overload
 * rereads the registry configuration, filters the message by level and hands it to WriteLog. File
 * writes lock the caller-supplied EventLogLogging object, so instances that share that object do
 * not interleave lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace Torvarix.SysTools
{
  public class SysLog
  {
    // Constants ===============================================================
    private const int MaxLogFileSize = 10485760;

    // Fields ==================================================================
    private EventLog _appLog;
    /// <summary>
    /// Day stamp in dd.MM.yyyy form, refreshed on every registry read and appended to the
    /// configured file name, so file mode moves to a new file each calendar day.
    /// </summary>
    private string _currDate;
    /// <summary>
    /// Writer on the configured event log; it stays null when that log does not exist or its source
    /// could not be registered, and event-mode messages are then dropped.
    /// </summary>
    private EventLog _myLog;
    /// <summary>
    /// Lock object for file writes, supplied by the caller; it must be non-null, because locking on
    /// null throws and the surrounding catch then skips the write.
    /// </summary>
    public object EventLogLogging;
    private string _eventLogName;
    /// <summary>
    /// Output mode, "Event" or "File", read from the registry; it is forced to "Event" whenever the
    /// registry read fails or the log name is "Application".
    /// </summary>
    private string _logArt;
    private string _logFile;
    private string _logname;
    /// <summary>
    /// Verbosity threshold from the registry: 0 to 3 select entry types, while 4 to 10 are compared
    /// against the numeric level of the four-argument overloads.
    /// </summary>
    private int _logLevel;
    /// <summary>
    /// Time of the previous file-mode write attempt.
    /// </summary>
    private DateTime lastDateTime;
    /// <summary>
    /// Registry subkey name below the Torvarix key; it stays null when no source name is given.
    /// </summary>
    private string _regkey;
    private string _sourceName;
    private string _tapiline;

    // Constructor =============================================================
    public SysLog(object eventLogLogging, string eventLogName, string eventSourceName)
    {
      _logArt = string.Empty;
      _logFile = string.Empty;
      _tapiline = string.Empty;
      _currDate = DateTime.Now.ToString("dd.MM.yyyy");
      lastDateTime = DateTime.Now;
      EventLogLogging = eventLogLogging;
      var machineName = Environment.MachineName;
      if (!string.IsNullOrEmpty(eventSourceName))
      {
        _sourceName = eventSourceName;
        // One specific source name maps to a fixed key name; any other has its spaces removed,
        // e.g. "My Service" becomes "MyService".
        _regkey = eventSourceName == "CRM Tapi Monitoring" ? "CRMTapiManager" : eventSourceName.Replace(" ", string.Empty);
      }
      _eventLogName = eventLogName;
      // _myLog is only created when the named log exists; LogExists also stores the log's exact
      // spelling in _logname, which the writer is then opened with.
      if (LogExists(eventLogName))
      {
        // SourceExists registers the source for _logname when it is not yet known; if registration
        // fails, _myLog stays null.
        if (!string.IsNullOrEmpty(eventSourceName) && SourceExists(eventSourceName))
        {
          try
          {
            _myLog = new EventLog(_logname, machineName, eventSourceName);
          }
          catch (Exception ex)
          {
            ErrorAppLog("Eventlog " + _logname + " kann nicht angelegt werden" + Environment.NewLine + ex.Message);
          }
        }
      }
      // The registry decides the mode; a failed read, or the Application log as target, forces
      // event mode.
      if (!ReadRegistryConfig(_regkey)) _logArt = "Event";
      if (eventLogName == "Application") _logArt = "Event";
      if (eventSourceName != null)
      {
        var appLogName = eventSourceName.Replace(" ",string.Empty);
        // Application-log writer used by ErrorAppLog; its source is the source name without
        // spaces, so it exists even when the custom log does not.
        _appLog = new EventLog("Application", machineName, appLogName);
      }                        
    }

    // Methods =================================================================
    public void Log(EventLogEntryType logtype, string text)
    {
      // Empty or null text is ignored before any registry access. The registry is reread on every
      // call, so configuration changes take effect without recreating the object.
      if (string.IsNullOrEmpty(text)) return;
      _tapiline = string.Empty;
      try
      {
        if (!ReadRegistryConfig(_regkey)) _logArt = "Event";
        if (_eventLogName == "Application") _logArt = "Event";
      }
      catch (ThreadAbortException ex)
      {
        // A failed read is reported to the custom log, and the call still writes with whatever
        // settings the fields hold at that point.
        ErrorLog("SysLog - ReadRegistryConfig fehlgeschlagen" + Environment.NewLine + ex.Message + Environment.NewLine);
      }
      catch (Exception ex)
      {
        ErrorLog("SysLog - ReadRegistryConfig fehlgeschlagen" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine);
      }
      if (!string.IsNullOrEmpty(text))
      {
        try
        {
          // Filtering by _logLevel: 0 passes only errors, 1 errors and warnings, 2 everything
          // except Information (audit entries included), and 3 or any other value passes all
          // entries. For example, a Warning is dropped at threshold 0 and written at threshold 1.
          switch (_logLevel)
          {
            case 0:
              if (logtype == EventLogEntryType.Error)
              {
                WriteLog(text, logtype, 0);
              }
              break;
            case 1:
              if (logtype == EventLogEntryType.Error || logtype == EventLogEntryType.Warning)
              {
                WriteLog(text, logtype, 0);
              }
              break;
            case 2:
              if (logtype != EventLogEntryType.Information)
              {
                WriteLog(text, logtype, 0);
              }
              break;
            case 3:
              WriteLog(text, logtype, 0);
              break;
            default:
              WriteLog(text, logtype, 0);
              break;
          }
        }
        catch (Exception ex)
        {
          ErrorAppLog("Syslog - Log ohne Loglevel kann nicht geschrieben werden " + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
        }
      }
    }

    /// <summary>
    /// Same type filter as the two-argument overload, but the caller's event ID is passed on to
    /// WriteLog.
    /// </summary>
    public void Log(EventLogEntryType logtype, string text, int id)
    {
      if (string.IsNullOrEmpty(text)) return;
      _tapiline = string.Empty;
      if (!ReadRegistryConfig(_regkey)) _logArt = "Event";
      if (_eventLogName == "Application") _logArt = "Event";
      if (!string.IsNullOrEmpty(text))
      {
        try
        {
          switch (_logLevel)
          {
            case 0:
              if (logtype == EventLogEntryType.Error)
              {
                WriteLog(text, logtype, id);
              }
              break;
            case 1:
              if (logtype == EventLogEntryType.Error || logtype == EventLogEntryType.Warning)
              {
                WriteLog(text, logtype, id);
              }
              break;
            case 2:
              if (logtype != EventLogEntryType.Information)
              {
                WriteLog(text, logtype, id);
              }
              break;
            case 3:
              WriteLog(text, logtype, id);
              break;
            default:
              WriteLog(text, logtype, id);
              break;
          }
        }
        catch (Exception ex)
        {
          ErrorAppLog("SysLog - Log 1 kann nicht geschrieben werden" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
        }
      }
    }

    /// <summary>
    /// Adds a caller-chosen numeric level alongside the entry type.
    /// </summary>
    public void Log(EventLogEntryType logtype, string text, int id, int level)
    {
      if (string.IsNullOrEmpty(text)) return;
      _tapiline = string.Empty;
      if (!ReadRegistryConfig(_regkey)) _logArt = "Event";
      if (_eventLogName == "Application") _logArt = "Event";
      if (!string.IsNullOrEmpty(text))
      {
        try
        {
          // When both levels are below 4 the type-based switch applies, with one addition at
          // thresholds 0 to 2: Information messages with level 0 are always written.
          if (_logLevel < 4 && level < 4)
          {
            switch (_logLevel)
            {
              case 0:
                if (logtype == EventLogEntryType.Error)
                {
                  WriteLog(text, logtype, id);
                }
                if (logtype == EventLogEntryType.Information && level == 0)
                {
                  WriteLog(text, logtype, id);
                }
                break;
              case 1:
                if (logtype == EventLogEntryType.Error || logtype == EventLogEntryType.Warning)
                {
                  WriteLog(text, logtype, id);
                }
                if (logtype == EventLogEntryType.Information && level == 0)
                {
                  WriteLog(text, logtype, id);
                }
                break;
              case 2:
                if (logtype != EventLogEntryType.Information)
                {
                  WriteLog(text, logtype, id);
                }
                if (logtype == EventLogEntryType.Information && level == 0)
                {
                  WriteLog(text, logtype, id);
                }
                break;
              case 3:
                WriteLog(text, logtype, id);
                break;
              default:
                WriteLog(text, logtype, id);
                break;
            }
          }
          else
          {
            // Otherwise, when both are below 11, the message is written only if its level is at
            // most the threshold; e.g. threshold 7 writes level 5 but drops level 9. If either
            // value is 11 or more, the message is always written.
            if (_logLevel < 11 && level < 11)
            {
              if (level <= _logLevel)
              {
                WriteLog(text, logtype, id);
              }
            }
            else
            {
              WriteLog(text, logtype, id);
            }
          }
        }
        catch (Exception ex)
        {
          ErrorAppLog("SysLog - Log 2 kann nicht geschrieben werden" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
        }
      }
    }

    /// <summary>
    /// Same rules as the level overload, except that the level-0 Information rule applies only at
    /// threshold 0 and the event ID is always 0; the tapiline value is kept in _tapiline.
    /// </summary>
    public void Log(EventLogEntryType logtype, string text, string tapiline, int level)
    {
      if (string.IsNullOrEmpty(text)) return;
      if (!ReadRegistryConfig(_regkey)) _logArt = "Event";
      if (_eventLogName == "Application") _logArt = "Event";
      if (!string.IsNullOrEmpty(tapiline))
      {
        _tapiline = tapiline;
      }
      else
      {
        _tapiline = string.Empty;
      }
      if (!string.IsNullOrEmpty(text))
      {
        try
        {
          if (_logLevel < 4 && level < 4)
          {
            switch (_logLevel)
            {
              case 0:
                if (logtype == EventLogEntryType.Error)
                {
                  WriteLog(text, logtype, 0);
                }
                if (logtype == EventLogEntryType.Information && level == 0)
                {
                  WriteLog(text, logtype, 0);
                }
                break;
              case 1:
                if (logtype == EventLogEntryType.Error || logtype == EventLogEntryType.Warning)
                {
                  WriteLog(text, logtype, 0);
                }
                break;
              case 2:
                if (logtype != EventLogEntryType.Information)
                {
                  WriteLog(text, logtype, 0);
                }
                break;
              case 3:
                WriteLog(text, logtype, 0);
                break;
              default:
                WriteLog(text, logtype, 0);
                break;
            }
          }
          else
          {
            if (_logLevel < 11 && level < 11)
            {
              if (level <= _logLevel)
              {
                WriteLog(text, logtype, 0);
              }
            }
            else
            {
              WriteLog(text, logtype, 0);
            }
          }
        }
        catch (Exception ex)
        {
          ErrorAppLog("SysLog - Log 2 kann nicht geschrieben werden" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name);
        }
      }
    }

    /// <summary>
    /// If writing fails, a second Error entry with the exception message prepended is attempted; an
    /// exception from that retry escapes to the caller, and ErrorAppLog discards it.
    /// </summary>
    private void WriteAppLog(string text, EventLogEntryType logtype)
    {
      if (_appLog == null) return;
      try
      {
        _appLog.WriteEntry(text, logtype);
      }
      catch (ObjectDisposedException ex)
      {
        _appLog.WriteEntry(ex.Message + Environment.NewLine + text, EventLogEntryType.Error);
      }
      catch (Exception ex)
      {
        _appLog.WriteEntry(ex.Message + Environment.NewLine + text, EventLogEntryType.Error);
      }
    }

    /// <summary>
    /// Dispatches on _logArt; any value other than "Event" or "File" is reported as unsupported
    /// through ErrorLog.
    /// </summary>
    private void WriteLog(string text, EventLogEntryType logtype, int eventID)
    {
      if (_logArt == "Event")
      {
        // With no custom log writer, the message is not written anywhere.
        if (_myLog != null)
        {
          try
          {
            _myLog.WriteEntry(text, logtype, eventID);
          }
          catch (ObjectDisposedException ex)
          {
            ErrorAppLog(ex.Message + Environment.NewLine + text);
          }
          catch (Exception ex)
          {
            ErrorAppLog(ex.Message + Environment.NewLine + text);
          }
        }
      }
      else if (_logArt == "File")
      {
        var currDateTime = DateTime.Now;
        if (!string.IsNullOrEmpty(_logFile))
        {
          try
          {
            // The directory is the part before the last backslash; a file name without any
            // backslash makes Substring throw, and the outer catch reports it.
            var lastIndex = _logFile.LastIndexOf('\\');
            var logPath = _logFile.Substring(0, lastIndex);
            try
            {
              if (!Directory.Exists(logPath))
              {
                Directory.CreateDirectory(logPath);
              }
            }
            catch (Exception ex)
            {
              ErrorAppLog("LogPfad anlegen" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine + text);
            }
            try
            {
              long size = 0;
              if (File.Exists(_logFile))
              {
                try
                {
                  var fi = new FileInfo(_logFile);
                  size = fi.Length;
                }
                catch (Exception ex)
                {
                  var errortext = "Fehler beim Ermitteln der Dateigrösse des Logfiles" + Environment.NewLine + _logFile + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine + text + Environment.NewLine;
                  ErrorAppLog(errortext);
                }
              }
              try
              {
                // A file over the limit is moved to its name plus "_HH-mm-ss.log", e.g.
                // X_dd.MM.yyyy.log becomes X_dd.MM.yyyy.log_HH-mm-ss.log, and the StreamWriter
                // below then starts a fresh file under the old name. Both notices go to the custom
                // event log.
                if (size > MaxLogFileSize)
                {
                  var newFileName = _logFile + "_" + DateTime.Now.ToString("HH-mm-ss") + ".log";
                  _myLog.WriteEntry(_logFile + " ist grösser als " + MaxLogFileSize + " bytes" + Environment.NewLine + "Das LogFile wird in " + newFileName + " umbenannt" + Environment.NewLine + newFileName, EventLogEntryType.Information);
                  File.Move(_logFile, newFileName);
                  _myLog.WriteEntry(_logFile + " ist grösser als " + MaxLogFileSize + " bytes" + Environment.NewLine + "Logfile umbenannt in " + Environment.NewLine + newFileName, EventLogEntryType.Information);
                }
              }
              catch (Exception ex)
              {
                var errortext = "Fehler beim Umbenennen des Logfiles" + Environment.NewLine + _logFile + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine + text + Environment.NewLine;
                ErrorAppLog(errortext);
              }
              var tsp = currDateTime - lastDateTime;
              var messageHead = string.Empty;
              if (tsp.TotalSeconds > 1)
              {
                messageHead = "================================================================================================================" + Environment.NewLine + DateTime.Now.ToString("d MMM yyyy - HH:mm:ss.ffffff tt") + " - " + _logname + " - " + _sourceName + " - Log-Level: " + _logLevel + " - LogType: " + logtype + Environment.NewLine + text + Environment.NewLine;
              }
              else
              {
                messageHead = currDateTime.ToString("d MMM yyyy - HH:mm:ss.ffffff tt") + " - " + _logname + " - " + _sourceName + " - Log-Level: " + _logLevel + " - LogType: " + logtype + Environment.NewLine + text + Environment.NewLine;
              }
              // The line written to the file starts with a millisecond timestamp, log name, source
              // name and threshold, adds "EventID: n" only for a positive ID, and ends with the
              // text.
              if (eventID > 0)
              {
                messageHead = currDateTime.ToString("d MMM yyyy - HH:mm:ss.fff tt") + " - " + _logname + " - " + _sourceName + " - Log-Level: " + _logLevel + " - EventID: " + eventID + Environment.NewLine + text + Environment.NewLine;
              }
              else
              {
                messageHead = currDateTime.ToString("d MMM yyyy - HH:mm:ss.fff tt") + " - " + _logname + " - " + _sourceName + " - Log-Level: " + _logLevel + Environment.NewLine + text + Environment.NewLine;
              }
              // Only the append itself is inside the lock; the directory check, the size check and
              // the rename run before it.
              lock (EventLogLogging)
              {
                try
                {
                  // Opened in append mode and disposed after one line, so no file handle is held
                  // between calls.
                  using (var file = new StreamWriter(_logFile, true))
                  {
                    file.AutoFlush = true;
                    file.WriteLine(messageHead);
                  }
                }
                catch (Exception ex)
                {
                  var errortext = "Fehler beim Schreiben des Logfiles im lock" + Environment.NewLine + "Logfile: " + _logFile + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine + text + Environment.NewLine + "currDate: " + _currDate + Environment.NewLine;
                  ErrorAppLog(errortext);
                }
              }
            }
            catch (Exception ex)
            {
              var errortext = "Fehler beim Schreiben des Logfiles" + Environment.NewLine + "Logfile: " + _logFile + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine + text + Environment.NewLine;
              ErrorAppLog(errortext);
            }
          }
          catch (Exception ex)
          {
            var errortext = "Fehler beim Schreiben des Logfiles - Logfile prüfen" + Environment.NewLine + "Logfile: " + _logFile + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine + text + Environment.NewLine;
            ErrorAppLog(errortext);
          }
        }
        else
        {
          // No file name is configured, so the message goes to the custom log as an error instead.
          ErrorLog("In der Registry wurde kein LogFile für die Nachricht gefunden" + Environment.NewLine + text);
        }
        // Updated even when the write failed.
        lastDateTime = currDateTime;
      }
      else
      {
        ErrorLog("Die LogArt " + _logArt + " wird nicht unterstützt");
      }
    }

    /// <summary>
    /// Compares the name case-insensitively against every event log on the local machine and keeps
    /// the system's spelling in _logname.
    /// </summary>
    private bool LogExists(string logName)
    {
      var logs = EventLog.GetEventLogs();
      foreach (var myLog in logs)
      {
        if (myLog.Log.ToLower() == logName.ToLower())
        {
          _logname = myLog.Log;
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Returns true when the source is already registered or registration succeeded; registration
    /// binds the source to _logname, and an existing source is accepted without checking which log
    /// it belongs to.
    /// </summary>
    private bool SourceExists(string sourceName)
    {
      try
      {
        if (!EventLog.SourceExists(sourceName))
        {
          try
          {
            EventLog.CreateEventSource(sourceName, _logname);
            return true;
          }
          catch (Exception ex)
          {
            ErrorAppLog("SourceExists - catch" + Environment.NewLine + ex.Message + Environment.NewLine + "return false");
            return false;
          }
        }
        else
        {
          return true;
        }
      }
      catch (Exception ex)
      {
        WriteAppLog("SourceExists" + Environment.NewLine + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name + Environment.NewLine, EventLogEntryType.Warning);
        return false;
      }
    }
    /// <summary>
    /// Loads LogArt, LogFile and LogLevel from HKLM\SOFTWARE\Torvarix\&lt;application&gt;, falling
    /// back to the same path under Wow6432Node.
    /// </summary>
    private bool ReadRegistryConfig(string application)
    {
      _currDate = DateTime.Now.ToString("dd.MM.yyyy");
      RegistryKey registryKey;
      try
      {
        var keyPath = "SOFTWARE\\Torvarix\\" + application;
        registryKey = Registry.LocalMachine.OpenSubKey(keyPath);
        if (registryKey == null)
        {
          keyPath = "SOFTWARE\\Wow6432Node\\Torvarix\\" + application;
          registryKey = Registry.LocalMachine.OpenSubKey(keyPath);
        }
      }
      catch (Exception)
      {
        return false;
      }
      // No key in either place: reset to event mode, no file, threshold 0.
      if (registryKey == null)
      {
        _logArt = "Event";
        _logFile = string.Empty;
        _logLevel = 0;
        return false;
      }
      try
      {
        // A missing value makes GetValue return null and ToString throw; the method then returns
        // false, keeping what this call already assigned and leaving the other fields from earlier
        // reads.
        _logArt = registryKey.GetValue("LogArt").ToString();
      }
      catch (Exception)
      {
        return false;
      }
      try
      {
        // Concatenation turns a missing value into an empty string, so this step does not fail
        // when the value is absent; e.g. value X gives X_dd.MM.yyyy.log.
        _logFile = registryKey.GetValue("LogFile") + "_" + _currDate + ".log";
      }
      catch (Exception)
      {
        return false;
      }
      try
      {
        // A non-numeric LogLevel falls back to 0, the threshold that passes the fewest entries.
        if (!int.TryParse(registryKey.GetValue("LogLevel").ToString(), out _logLevel))
        {
          _logLevel = 0;
        }
      }
      catch (Exception)
      {
        return false;
      }
      return true;
    }    
    /// <summary>
    /// Reports to the custom log and falls back to the Application log when _myLog is null or the
    /// write fails.
    /// </summary>
    private void ErrorLog(string msg)
    {
      try
      {
        _myLog.WriteEntry(msg, EventLogEntryType.Error);
      }
      catch (Exception)
      {
        ErrorAppLog(msg);
      }
    }

    /// <summary>
    /// Last fallback: every exception is discarded, so error reporting never throws back into the
    /// logging path.
    /// </summary>
    private void ErrorAppLog(string msg)
    {
      try
      {
        WriteAppLog(msg, EventLogEntryType.Error);
      }
      catch (Exception)
      {
        // ignored
      }
    }
  }
}

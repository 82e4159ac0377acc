/*
 * Runs as a Windows service that hosts a TapiSdk instance on its own named thread. If the registry
 * holds a valid NewInitTime, it also restarts that instance once a day at that time. Start arms
 * the daily timer, builds a fresh TapiSdk and launches its thread, while StopService releases the
 * timer and then stops the SDK or logs it off. The timer's handler runs StopService, pauses 20
 * seconds and calls Start, so each restart schedules the next one. Pause, continue and power
 * events log the existing SDK off from or back on to its TapiManager without recreating it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Torvarix;
using Microsoft.Win32;

namespace CRMTapiConnectorService
{
  /// <summary>
  /// Defines the <see cref="CRMTapiConnector" />
  /// </summary>
  public class CRMTapiConnector : ServiceBase
  {
    /// <summary>
    /// Shared object passed both to TapiLog and to every TapiSdk created in Start; being static, it
    /// is the same instance across daily restarts.
    /// </summary>
    private static object _eventLogLogging = new object();
    /// <summary>
    /// Replaced by a new instance on each Start; the handlers below check it for null because
    /// power, pause and stop events can arrive before Start has created it.
    /// </summary>
    private TapiSdk _tapiSdk;
    private Thread _tapiSdkThread;
    private string _version = string.Empty;

    public Torvarix.SysTools.SysLog TapiLog = new Torvarix.SysTools.SysLog(_eventLogLogging, "CRM Tapi Interface", "CRM Tapi Connector");

    public CRMTapiConnector()
    {
      InitializeComponent();

      // Pause and continue are enabled only here; InitializeComponent sets the same power and
      // shutdown flags and the service name.
      CanPauseAndContinue = true;
      CanHandlePowerEvent = true;
      CanShutdown = true;
    }

    protected override void OnStart(string[] args)
    {
      Start();
    }

    /// <summary>
    /// One-shot timer for the daily restart; it stays null until a valid NewInitTime is read.
    /// </summary>
    System.Timers.Timer _newInitTimer;
    private IContainer components;

    /// <summary>
    /// Reads NewInitTime, accepts only an unpadded hour, a colon and a two-digit minute, and arms
    /// _newInitTimer to fire once at the next occurrence of that time. A missing or invalid value
    /// only logs event 11000 and arms no timer, so the service then runs without daily restarts.
    /// </summary>
    private void InitNewInitTimer()
    {
      // Releases any existing timer before a new one is created, so at most one is armed.
      StopNewInitTimer();

      string strNewInitTime = ReadRegistryNewInitTime();
      if (!String.IsNullOrEmpty(strNewInitTime))
      {
        if (!DateTime.TryParse(strNewInitTime, out DateTime newInitTime))
        {
          TapiLog.Log(EventLogEntryType.Information,
            "Das Feature 'Neuinitialisierung des TapiConnectors' ist nicht verfügbar" + Environment.NewLine +
            "Der Wert '" + strNewInitTime + "' für die Neuinitialisierung der Tapilines ist ungültig" + Environment.NewLine +
            "Ein gültiger Wert ist z.B. '4:00'", 11000, 0);
          return;
        }

        // DateTime.TryParse parst aber auch z.B. '8.09.' und gibt '8:09 wieder.
        // Deshalb dann einen Abgleich machen mit der Stundenzahl und den Minuten aus dem Registry-Wert
        if ((newInitTime.Hour.ToString(CultureInfo.InvariantCulture) != strNewInitTime.Split(':')[0]) ||
          (newInitTime.Minute.ToString("D2") != strNewInitTime.Split(':')[1]))
        {
          TapiLog.Log(EventLogEntryType.Information,
            "Das Feature 'Neuinitialisierung des TapiConnectors' ist nicht verfügbar" + Environment.NewLine +
            "Der Wert '" + strNewInitTime + "' für die Neuinitialisierung der Tapilines ist ungültig" + Environment.NewLine +
            "Ein gültiger Wert ist z.B. '4:00'", 11000, 0);
          return;
        }

        TapiLog.Log(EventLogEntryType.Information, "InitNewInitTimer - Zeit für Neu-Initialisierung der Tapilines aus der Registry: " + strNewInitTime, 11050);
        // AutoReset is false, so the timer fires once; the next day is scheduled when the Elapsed
        // handler calls Start, which runs this method again.
        _newInitTimer = new System.Timers.Timer();
        _newInitTimer.Elapsed += _newInitTimer_Elapsed;
        _newInitTimer.AutoReset = false;

        DateTime dtToday = DateTime.Now;
        DateTime dtTomorrow = DateTime.Now.AddDays(1);
        DateTime dtNewInitTime = DateTime.Now;
        int.TryParse(strNewInitTime.Split(':')[0], out int newInitTimeStunden);
        int.TryParse(strNewInitTime.Split(':')[1], out int newInitTimeMinuten);
        // Uses today if the configured time is still ahead, otherwise the same time tomorrow.
        // Example: at 14:30 with "4:00", hour 14 is not below 4, so the target is tomorrow 04:00;
        // at 03:10 it is today 04:00; at exactly 04:00 the minute is not below 00, so tomorrow is
        // used.
        if (dtToday.Hour < newInitTimeStunden)
        {
          dtNewInitTime = new DateTime(dtToday.Year, dtToday.Month, dtToday.Day, newInitTimeStunden, newInitTimeMinuten, 0);
          TapiLog.Log(EventLogEntryType.Information, "InitNewInitTimer - Neu-Initialisierung der Tapilines ist noch am selben Tag: " + dtNewInitTime.ToString(), 11030);
        }
        else if (dtToday.Hour == newInitTimeStunden)
        {
          if (dtToday.Minute < newInitTimeMinuten)
          {
            // Neu-Init ist noch am selben Tag
            dtNewInitTime = new DateTime(dtToday.Year, dtToday.Month, dtToday.Day, newInitTimeStunden, newInitTimeMinuten, 0);
            TapiLog.Log(EventLogEntryType.Information, "InitNewInitTimer - Neu-Initialisierung der Tapilines ist noch am selben Tag: " + dtNewInitTime.ToString(), 11030);
          }
          else
          {
            // Neu-Init ist am Folgetag
            dtNewInitTime = new DateTime(dtTomorrow.Year, dtTomorrow.Month, dtTomorrow.Day, newInitTimeStunden, newInitTimeMinuten, 0);
            TapiLog.Log(EventLogEntryType.Information, "InitNewInitTimer - Neu-Initialisierung der Tapilines ist am nächsten Tag: " + dtNewInitTime.ToString(), 11030);
          }
        }
        else
        {
          // Neu-Init ist am Folgetag
          dtNewInitTime = new DateTime(dtTomorrow.Year, dtTomorrow.Month, dtTomorrow.Day, newInitTimeStunden, newInitTimeMinuten, 0);
          TapiLog.Log(EventLogEntryType.Information, "InitNewInitTimer - Neu-Initialisierung der Tapilines ist am nächsten Tag: " + dtNewInitTime.ToString(), 11030);
        }
        // The difference includes the current seconds. At 14:30:20 with "4:00" it is 13 h 29 min
        // 40 s, so Interval becomes 48,580,000 ms and the log shows 13 hours and 29 minutes.
        TimeSpan ts = dtNewInitTime - dtToday;
        if (ts.Hours > 0)
          TapiLog.Log(EventLogEntryType.Information,
            "Die nächste Neu-Initialisierung der Tapilines ist am " + dtNewInitTime.ToString("F")
            + " in " + ts.Hours.ToString() + " Stunden und " + ts.Minutes.ToString() + " Minuten", 11010, 0);
        else
          TapiLog.Log(EventLogEntryType.Information,
            "Die nächste Neu-Initialisierung der Tapilines ist am " + dtNewInitTime.ToString("F")
            + " in " + ts.Minutes.ToString() + " Minuten", 11010, 0);

        _newInitTimer.Interval = ts.TotalMilliseconds;
        _newInitTimer.Start();
        TapiLog.Log(EventLogEntryType.Information, "Der Timer für die Neuinitialisierung der Tapilines wurde mit einem Intervall "
          + ts.Hours.ToString() + " von Stunden und " + ts.Minutes.ToString() + " Minuten gestartet", 11020);
      }
      else
        TapiLog.Log(EventLogEntryType.Information,
          "Das Feature 'Neuinitialisierung des TapiConnectors' ist nicht verfügbar" + Environment.NewLine +
          "Der Registryeintrag 'NewInitTime' ist nicht vorhanden oder leer." + Environment.NewLine +
          "Ein gültiger Wert ist z.B. '4:00'", 11000, 0);
    }

    /// <summary>
    /// Runs when the timer fires: a full "Stop" (TapiSdk.Stop plus logoff), a 20-second wait, then
    /// Start, which replaces _tapiSdk with a new instance and thread and arms the timer for the
    /// next day.
    /// </summary>
    private void _newInitTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        StopService("Stop");
      TapiLog.Log(EventLogEntryType.Information, "_newInitTimer_Elapsed - TapiConnector beendet", 11080);
      Thread.Sleep(20000);
        Start();
      TapiLog.Log(EventLogEntryType.Information, "_newInitTimer_Elapsed - TapiConnector gestartet", 11070);
    }

    /// <summary>
    /// Exceptions from stopping or disposing are logged as event 11000 and swallowed, so the
    /// callers' stop or restart sequence continues.
    /// </summary>
    private void StopNewInitTimer()
    {
      try
      {
        if (_newInitTimer != null)
        {
          _newInitTimer.Stop();
          TapiLog.Log(EventLogEntryType.Information, "Timer für die Neuinitialisierung der Tapilines - stop", 11090);
          _newInitTimer.Dispose();
          TapiLog.Log(EventLogEntryType.Information, "Timer für die Neuinitialisierung der Tapilines -  dispose", 11095);
        }
      }
      catch (Exception ex)
      {
          TapiLog.Log(EventLogEntryType.Error, "Stop StopNewInitTimer - Exception" + ex.Message + Environment.NewLine + "ExceptionType: " + ex.GetType().Name, 11000);
      }
    }

    /// <summary>
    /// Every power event first calls NeuStartTapilines. A suspend query then logs off from the
    /// TapiManager, and a resume or refused suspend logs back on only when RegisterList has
    /// entries. Returning true grants a suspend request.
    /// </summary>
    protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
    {
      TapiLog.Log(EventLogEntryType.Information,"OnPowerEvent: " + powerStatus.ToString());
      if (_tapiSdk != null)
      {
          _tapiSdk.NeuStartTapilines();
        switch (powerStatus)
        {
          case PowerBroadcastStatus.QuerySuspend:
            {
                _tapiSdk.TapiManagerAbmelden();
              break;
            }
          case PowerBroadcastStatus.QuerySuspendFailed:
          case PowerBroadcastStatus.ResumeAutomatic:
          case PowerBroadcastStatus.ResumeCritical:
          case PowerBroadcastStatus.ResumeSuspend:
            if (_tapiSdk.RegisterList != null && _tapiSdk.RegisterList.Count > 0)
            {
                _tapiSdk.TapiManagerAnmelden();
            }
            break;
        }
      }
      return true;
    }

    /// <summary>
    /// Logs off and exits the socket object but keeps _tapiSdk and the restart timer, so OnContinue
    /// reuses the same instance.
    /// </summary>
    protected override void OnPause()
    {
      TapiLog.Log(EventLogEntryType.Information,"OnPause");
      if (_tapiSdk != null)
      {
          _tapiSdk.TapiManagerAbmelden();
        if (_tapiSdk.SocketObj != null)
        {
            _tapiSdk.SocketObj.Exit();
        }
      }
    }

    /// <summary>
    /// Logs back on only if lines were registered before, then restarts the keep-alive timer.
    /// </summary>
    protected override void OnContinue()
    {
      TapiLog.Log(EventLogEntryType.Information,"OnContinue");
      if (_tapiSdk!=null)
        {
            if (_tapiSdk.RegisterList != null && _tapiSdk.RegisterList.Count > 0)
            {
              _tapiSdk.TapiManagerAnmelden();
            }

            _tapiSdk.StartKeepAliveTimer("OnContinue");
      }
    }

    /// <summary>
    /// System shutdown passes "Shutdown", which sets StopType and logs off but skips TapiSdk.Stop.
    /// </summary>
    protected override void OnShutdown()
    {
      StopService("Shutdown");
    }

    protected override void OnStop()
    {
      StopService("Stop");
    }

      /// <summary>
      /// Called from OnStart and from the restart timer. The timer is armed before the SDK is
      /// built, and Thread.Start does not wait for _tapiSdk.Start, so OnStart returns once the
      /// thread is launched.
      /// </summary>
      private void Start()
    {
      TapiLog.Log(EventLogEntryType.Information,"TapiConnector - Start", 10110);
      InitNewInitTimer();

      _tapiSdk = new TapiSdk(_eventLogLogging);

      _version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
      _tapiSdk.ConnectorVersion = _version;

      _tapiSdkThread = new Thread(_tapiSdk.Start)
      {
        Name = "Torvarix_Tapi_Sdk_Thread"
      };
      _tapiSdkThread.Start();
    }

    /// <summary>
    /// Shared by stop, shutdown and the daily restart, and always releases the timer first.
    /// Exceptions from the SDK calls are logged as event 10900 and not rethrown.
    /// </summary>
    private void StopService(string stopType)
    {
      StopNewInitTimer();

      try
      {
        if (_tapiSdk != null)
        {
            _tapiSdk.StopType = stopType;
            // Only "Stop" calls TapiSdk.Stop; both stop types then log off from the TapiManager.
            if (stopType == "Stop") _tapiSdk.Stop();

          _tapiSdk.TapiManagerAbmelden();
          TapiLog.Log(EventLogEntryType.Information, "Stop - Abmelden vom TapiManager", 10910);
        }
      }
      catch (Exception ex)
      {
        string ExceptionType = ex.GetType().Name;
        string Message = ex.Message;

        TapiLog.Log(EventLogEntryType.Error, "TapiConnector-Service - Stop" + Environment.NewLine
                                                                              + Message + Environment.NewLine
                                                                              + "Type: " + ExceptionType + Environment.NewLine, 10900
        );
      }
    }
    #region Registry

    /// <summary>
    /// Tries HKLM\SOFTWARE\Torvarix\CRMTapiConnector, then the Wow6432Node path if the first key is
    /// absent, and returns NewInitTime as text. An exception, a key missing in both places or a
    /// missing value gives an empty string, which InitNewInitTimer treats as the feature being off.
    /// </summary>
    private string ReadRegistryNewInitTime()
    {
      RegistryKey reg;
      string registryKey = "SOFTWARE\\Torvarix\\CRMTapiConnector";
      string regKey = "SOFTWARE\\Wow6432Node\\Torvarix\\CRMTapiConnector";

      try
      {
        // Registry key furr 32 Bit Anwendungen holen
        reg = Registry.LocalMachine.OpenSubKey(registryKey);
      }
      catch (Exception exp)
      {
        TapiLog.Log(EventLogEntryType.Error,
          "Die Registry konnte nicht gelesen werden" + Environment.NewLine +
          "Schlüssel: " + registryKey + Environment.NewLine +
          exp.Message);
        return String.Empty;
      }

      // Registry key furr 64 Bit Anwendungen holen, wenn reg null ist, 
      // also nichts zurueckgegeben wurde
      if (reg == null)
      {
        try
        {
          reg = Registry.LocalMachine.OpenSubKey(regKey);
        }
        catch (Exception exp)
        {
          TapiLog.Log(EventLogEntryType.Error,
            "Die Registry konnte nicht gelesen werden" + Environment.NewLine +
            "Schlüssel: " + regKey + Environment.NewLine +
            exp.Message);
          return String.Empty;
        }
      }

      // Einstellungen Lesen und setzen, sofern ein Registry key gefunden wurde 
      if (reg == null)
      {
        TapiLog.Log(EventLogEntryType.Error, "ReadRegistryNewInitTime - Beim Lesen der Registry ist ein Fehler aufgetreten" + Environment.NewLine +
          "Schlüssel: " + registryKey + Environment.NewLine +
          "Schlüssel: " + regKey);
        return String.Empty;
      }

      try
      {
        // GetValue returns null for a missing value; any other value is converted with ToString.
        return reg.GetValue("NewInitTime") != null ? reg.GetValue("NewInitTime").ToString() : String.Empty;
      }
      catch (Exception ex)
      {
        TapiLog.Log(EventLogEntryType.Error, "ReadRegistryNewInitTime - NewInitTime aus Registry lesen" + Environment.NewLine +
                                                        ex.Message + Environment.NewLine +
                                                        "ExceptionType: " + ex.GetType().Name);
        return String.Empty;
      }
    }

    #endregion

    #region Component Designer generated code

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.CanHandlePowerEvent = true;
      this.CanShutdown = true;
      this.ServiceName = "CrmTapiConnector";
    }
    #endregion
  }
}

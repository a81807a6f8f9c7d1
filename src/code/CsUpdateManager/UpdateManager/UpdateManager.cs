using System;
using System.Reflection;
using System.Diagnostics;
using System.Timers;
using System.IO;
using System.ComponentModel;

namespace Telranor
{
  /// <summary>
  /// Results reach the host through UpdateCheckEvent, and progress text through UpdateLogEvent.
  /// </summary>
  public interface IUpdateManager
  {
      event EventHandler<UpdateCheckEventArgs>  UpdateCheckEvent;
      event EventHandler<LogEventArgs>          UpdateLogEvent;

      bool LoadSettings();
      bool LoadSettings(string path);

      void Start();

      void SetServiceMode(bool set);
      void EnableLogging(bool enable);
      void SetRandomMinuteDelay(int maxMinuteDelay);
      void SetUpdateTime(DateTime time);

      void StartUpdateCheckTimer();

      void Stop();

      bool JustCheckForUpdates();
      bool UpdateService();
      bool CheckForUpdatesAndUpdate();
  }

  public class UpdateCheckEventArgs : EventArgs
  {
      public UpdateCheckResult Result { get; set; }
  }

  public class LogEventArgs : EventArgs
  {
      public string Message { get; set; }
  }

  public class UpdateManager : IUpdateManager
  {
      public event EventHandler<UpdateCheckEventArgs> UpdateCheckEvent;
      public event EventHandler<LogEventArgs> UpdateLogEvent;

      public bool LoadSettings()
      {        
          // The config file is looked up beside the UpdateManager assembly, not the host
          // executable.
          string assembly                 = Assembly.GetAssembly( typeof(UpdateManager) ).Location;
          string directory                = Path.GetDirectoryName( assembly );
          string settingsPath             = Path.Combine( directory, "Telranor.UpdateManager.config" );

          return LoadSettings( settingsPath );
      }

      public bool LoadSettings( string path )
      {
         LogVersion();
         // Runs before Load, so a missing file is first replaced by its sample copy and a first
         // run picks up the sample's values.
         HandleSampleSettingsFile( path );

         bool success   = _settings.Load( path ); 

         if ( success )
             OnUpdateLogEvent( "Success loading update settings from: " + path );
         else
         {
             OnUpdateLogEvent( "Error loading update settings from: " + path );
             OnUpdateLogEvent( "Using default settings." );
         }

         LogSettings();
          
         return success;
      }

      private void HandleSampleSettingsFile( string settingsPath )
      {
         if ( !File.Exists( settingsPath ) )
         {
             OnUpdateLogEvent( "Settings file doesn't exist: " + settingsPath );
             // For "Telranor.UpdateManager.config" this gives
             // "Telranor.UpdateManager_sample.config".
             string samplePath = settingsPath.Replace( ".config", "_sample.config" );

             try
             {
                 OnUpdateLogEvent( "Copying sample settings file " + samplePath + " to " + settingsPath );
                 // No overwrite. A failed copy is only logged, and Load then falls back to
                 // defaults.
                 File.Copy( samplePath, settingsPath, false );
             }
             catch(Exception e)
             {
                 OnUpdateLogEvent( "Error copying sample settings file: " + e.Message );
             }
         }
      }

      private void LogSettings()
      {
          OnUpdateLogEvent( "Settings:" );
          OnUpdateLogEvent( "\tConfig Version: " + _settings.ConfigVersion );
          OnUpdateLogEvent( "\tEnable updates: " + BoolToString( _settings.IsUpdateEnabled ) );
          OnUpdateLogEvent( "\tUpdate on startup: " + BoolToString( _settings.UpdateOnStartup ) );
          OnUpdateLogEvent( "\tUpdate time: " + _settings.UpdateTime.ToShortTimeString() );
          OnUpdateLogEvent( "\tMax random minute delay: " + _settings.MaxRandomMinuteDelay );
          OnUpdateLogEvent( "\tService mode: " + BoolToString( _settings.IsServiceMode ) );
          OnUpdateLogEvent( "\tEnable wyupdate log: " + BoolToString( _settings.IsWyUpdateLogEnabled ) );
          OnUpdateLogEvent( "\tUse proxy: " + BoolToString( _settings.UseProxy ) );
          OnUpdateLogEvent( "\tProxy server: " + _settings.ProxyServer );
          OnUpdateLogEvent( "\tProxy user: " + _settings.ProxyUser );
          // Shows only whether a password is set, never its value.
          OnUpdateLogEvent( "\tProxy pass: " + ( String.IsNullOrEmpty( _settings.ProxyPass ) ? "" : "****" ) );
          OnUpdateLogEvent( "\tIs proxy pass encrypted: " + BoolToString( _settings.IsProxyPassEncrypted ) ); 
      }

      private string BoolToString( bool value )
      {
          if ( value )
            return "YES";
          else
            return "NO";
      }

      /// <summary>
      /// Method to call after setting update manager options/params.
      /// This will start the update manager's normal operation
      /// which is based off of the current settings.
      /// </summary>
      public void Start()
      {
         // Checked independently of IsUpdateEnabled. The check runs in the background, so Start
         // returns before it finishes.
         if ( _settings.UpdateOnStartup )
            CheckForUpdatesAndUpdate();

         if ( _settings.IsUpdateEnabled )
             ScheduleNextUpdateCheck();
      }
      
      public void SetServiceMode( bool set )
      {
          _settings.IsServiceMode = set;
      }
      public void EnableLogging( bool enable )
      {
          _settings.IsWyUpdateLogEnabled = enable;
      }
      public void SetRandomMinuteDelay( int maxMinuteDelay )
      {
          _settings.MaxRandomMinuteDelay = maxMinuteDelay;
      }
      public void SetUpdateTime( DateTime time )
      {
          _settings.UpdateTime = time;
          OnUpdateLogEvent( "Update check time set to: " + time.ToShortTimeString() );

          // Starts the timer even if Start was not called or updates are disabled.
          ScheduleNextUpdateCheck(); //this will take into account the new update time setting.
      }
      
      private void LogVersion()
      {
          string version  = Assembly.GetAssembly( typeof(UpdateManager) ).GetName().Version.ToString();
          OnUpdateLogEvent("UpdateManager.dll version: " + version );
      }


      /// <summary>
      /// Starts the update check timer without checking for updates first.
      /// Useful if it is not desirable to check for updates right away (because
      /// you will presumably check for updates/update at a later time).
      /// </summary>
      public void StartUpdateCheckTimer()
      {
          ScheduleNextUpdateCheck();
      }

      /// <summary>
      /// Stop the update manager.
      /// Because the update manager exposes the functionality for checking for
      /// updates, it can be used just as a class, without the need to actually 
      /// call Start or Stop. If, instead, you use the update manager like an "app", 
      /// then you should use Stop when closing you to "clean up".
      /// </summary>
      public void Stop()
      {
          // Stops future scheduled checks only. A wyUpdate process already running keeps going.
          _updateCheckTimer.Stop();
          OnUpdateLogEvent( "Update check timer stopped." );
      }

      protected virtual void OnUpdateCheckEvent( UpdateCheckResult result )
      {
          UpdateCheckEventArgs args = new UpdateCheckEventArgs();
          args.Result               = result;

          if ( UpdateCheckEvent != null )
              UpdateCheckEvent( this, args );
      }

      /// <summary>
      /// Handlers may run on the worker or timer thread, since log messages are raised from DoWork
      /// and DelayTimerElapsed.
      /// </summary>
      protected virtual void OnUpdateLogEvent( string message )
      {
          LogEventArgs args     = new LogEventArgs();
          args.Message          = message;

          if ( UpdateLogEvent != null ) 
             UpdateLogEvent( this, args );
      }

      /// <summary>
      /// Depending on if IsServiceMode is true/false, checks (and if an update 
      /// is available) updates the application. Updating a Windows service is 
      /// done differently than a "normal" application, so IsServiceMode is 
      /// used to discriminate between these different types of applications.
      /// 
      /// If wyUpdate spawns an application that is running as a service, the 
      /// application can't be replaced. To work around this problem, a service
      /// should be created that does the updating, and wyUpdate should be called
      /// from a process that isn't running as a service (a process that has 
      /// a normal desktop). Once the new files have been downloaded by wyUpdate, 
      /// the service can be stopped and the new files and service can be started.
      /// </summary>
      public bool CheckForUpdatesAndUpdate()
      {
          OnUpdateLogEvent( "Checking for updates and updating if available..." );

          if ( _settings.IsServiceMode )
              return StartBackgroundProcess( UpdateType.CheckAndUpdateSerivce );

          return StartBackgroundProcess( UpdateType.CheckAndUpdate );
      }

      /// <summary>
      /// Starts a background check for updates without updating; the result
      /// is reported via UpdateCheckEvent. Returns false if another background
      /// process is already in progress.
      /// </summary>
      public bool JustCheckForUpdates()
      {
          OnUpdateLogEvent( "Just checking for updates..." );
          return StartBackgroundProcess( UpdateType.JustCheck );
      }

      /// <summary>
      /// If IsServiceMode is true, when CheckForUpdatesAndUpdate finds that there
      /// is an update, wyUpdate is being called. Because the update process may be
      /// too long, the entire update process must be called in an external process.
      /// In a way, this function is spawning a new process from within a process in
      /// service mode
      /// </summary>
      public bool UpdateService()
      {
          OnUpdateLogEvent( "Updating service..." );
          return StartBackgroundProcess( UpdateType.UpdateService );
      }

      private bool StartBackgroundProcess( UpdateType updateType )
      {
          // Only one background run at a time. A second request is refused, not queued.
          if ( _backgroundWorker.IsBusy )
          {
              OnUpdateLogEvent( "Cannot run background process (another process in progress)!" );
              return false;
          }

          _backgroundWorker.RunWorkerAsync( updateType );
          return true;
      }

      private UpdateCheckResult RunWyUpdate( string commandLine )
      {
          if ( _settings.UseProxy )
          {
              // Each value is quoted with inner quotes escaped, so a password a"b is passed as
              // -proxyp:"a\"b".
              string proxyParams = String.Format( " -proxy:\"{0}\" -proxyp:\"{1}\" -proxyu:\"{2}\"",
                              EscapeQuotes( _settings.ProxyServer ), 
                              EscapeQuotes( _settings.ProxyPass ), 
                              EscapeQuotes( _settings.ProxyUser ) );
              commandLine += proxyParams;
          }

          ProcessStartInfo startInfo      = new ProcessStartInfo();

          //wyUpdate MUST be placed in the same directory as the application being updated.
          startInfo.WorkingDirectory      = Path.GetDirectoryName( 
                                                      Assembly.GetExecutingAssembly().Location );

          startInfo.FileName              = "wyUpdate.exe";
          startInfo.UseShellExecute       = true; //the default before .NET Core: finds wyUpdate.exe in WorkingDirectory

          if ( _settings.IsWyUpdateLogEnabled )
              AddLoggingToCommandLine( ref commandLine, startInfo.WorkingDirectory );

          startInfo.Arguments             = commandLine;

          startInfo.WindowStyle           = ProcessWindowStyle.Normal;

          try
          {
             OnUpdateLogEvent( "Running: " + startInfo.WorkingDirectory + "\\" + startInfo.FileName );
             OnUpdateLogEvent( "Command Line: " + MaskProxyPass( commandLine ) );

             Process process              = Process.Start( startInfo );
             // Blocks the worker thread until wyUpdate exits, which can last through a whole
             // download and install.
             process.WaitForExit();

             // The exit code is cast directly: -1 Exception, 0 NoUpdate, 1 Error, 2 NewUpdate, 3
             // UpdateCanceled. Any other code passes through and is logged as unknown.
             UpdateCheckResult result     = (UpdateCheckResult)process.ExitCode;

             LogUpdateCheckResult( result );
             return result;
          }
          catch(Exception e)
          {
              OnUpdateLogEvent( "Update check excpetion: " + e.Message );
              // A failure to start wyUpdate, such as a missing executable, is reported as
              // Exception (-1) rather than thrown.
              return UpdateCheckResult.Exception;
          }
      }

      private string EscapeQuotes( string value )
      {
          // Null stays null, and String.Format renders it as an empty quoted value.
          if ( String.IsNullOrEmpty( value ) )
              return value;

          return value.Replace( "\"", "\\\"" );
      }

      private string MaskProxyPass( string text )
      {
          if ( String.IsNullOrEmpty( _settings.ProxyPass ) )
              return text;

          // Matches the escaped form, because that is what appears in the command line.
          return text.Replace( EscapeQuotes( _settings.ProxyPass ), "****" );
      }

      private void AddLoggingToCommandLine( ref string commandLine, string directory )
      {
          string logFilename;
          string logParameter;

          // Service runs log to their own file through /logfile, and other runs use /outputinfo.
          if ( commandLine.Contains( "/fromservice" ) )
          {
              logFilename               = "wyUpdateServiceLog.txt";
              logParameter              = " /logfile=\"";
          }
          else
          {
              logFilename               = "wyUpdateLog.txt";
              logParameter              = " /outputinfo=\"";
          }
            
          commandLine += logParameter + Path.Combine( directory, logFilename ) + "\"";
      }

      

      private Timer _updateCheckTimer               = new Timer();
      private BackgroundWorker _backgroundWorker    = new BackgroundWorker();
      private Settings _settings                    = new Settings();


      public UpdateManager()
      {
         // One-shot timer. Each firing reschedules through DelayTimerElapsed, so every interval is
         // computed afresh with a new random delay.
         _updateCheckTimer.AutoReset    = false;
         _updateCheckTimer.Elapsed      += new ElapsedEventHandler( DelayTimerElapsed );


         _backgroundWorker.DoWork                  += new DoWorkEventHandler( DoWork );
         _backgroundWorker.RunWorkerCompleted      += new RunWorkerCompletedEventHandler( 
                                                                     RunWorkerCompleted );
      }

      // Background process "core"
      private void DoWork( object sender, DoWorkEventArgs e )
      {
         UpdateType type    = (UpdateType)e.Argument;

         switch( type )
         {
             case UpdateType.CheckAndUpdate:
                e.Result    = RunWyUpdate( "/quickcheck /noerr" );
                break;

             case UpdateType.JustCheck:
                e.Result    = RunWyUpdate( "/quickcheck /justcheck /noerr" );
                break;

             case UpdateType.UpdateService:
                e.Result    = RunWyUpdate( "/fromservice" );
                break;


             case UpdateType.CheckAndUpdateSerivce:
                e.Result    = RunWyUpdate( "/quickcheck /justcheck /noerr" );

                // The service is updated only when the quick check reports NewUpdate. The reported
                // result is then that of the /fromservice run.
                if ( (UpdateCheckResult)e.Result == UpdateCheckResult.NewUpdate )
                    e.Result = RunWyUpdate( "/fromservice" );

                break;

             default:
                break;
         }
      }

      // We have a background process "core" and here we report the result to
      // the update manager "user" via the event.
      private void RunWorkerCompleted( object sender, RunWorkerCompletedEventArgs e )
      {
          // Raised on the synchronization context of the thread that called RunWorkerAsync, or on
          // a pool thread when there is none, as with timer-started runs.
          OnUpdateCheckEvent( (UpdateCheckResult)e.Result );
      }

      private void LogUpdateCheckResult( UpdateCheckResult result )
      {
          switch ( result )
          {
              case UpdateCheckResult.Exception:
                  OnUpdateLogEvent( "Exception checking for updates." );
                  break;

              case UpdateCheckResult.NoUpdate:
                  OnUpdateLogEvent( "No new updates found." );
                  break;

              case UpdateCheckResult.Error:
                  OnUpdateLogEvent( "Error checking for updates." );
                  break;

              case UpdateCheckResult.NewUpdate:
                  OnUpdateLogEvent( "New update found." );
                  break;

              case UpdateCheckResult.UpdateCanceled:
                  OnUpdateLogEvent( "Update canceled." );
                  break;

              default:
                  OnUpdateLogEvent( "Uknown return code encountered: " + result );
                  break;
          };
      }

      //When the delay is over, check for updates if possible.
      //If checking for updates fails, we don't want to keep
      //retrying, so once we've fully "handled" the timer elapsed
      //event we start the timer again - which reschedules an update
      //check for some day in the future.
      private void DelayTimerElapsed( object sender, ElapsedEventArgs e )
      {
          CheckForUpdatesAndUpdate();
          // Rescheduled whether or not the check could start, so a busy worker just skips that
          // day's check.
          ScheduleNextUpdateCheck();
      }

      private void ScheduleNextUpdateCheck()
      {
          DateTime today    = DateTime.Now;
          // Example: with UpdateTime 09:00 and now 10:30, today's 09:00 has passed, so the target
          // is tomorrow 09:00 plus 0 to MaxRandomMinuteDelay-1 minutes. Random.Next throws for a
          // negative maximum, and 0 adds no delay.
          DateTime nextUpdateTime =   new DateTime(
                                          today.Year,
                                          DateTime.Now.Month,
                                          DateTime.Now.Day,
                                          _settings.UpdateTime.Hour,
                                          _settings.UpdateTime.Minute,
                                          _settings.UpdateTime.Second );

          //Jump to next days update time if today's has passed:
          if ( nextUpdateTime <= today )
             nextUpdateTime    += TimeSpan.FromDays( 1 );

          //To avoid starting the update process from many users at once each users
          //update time should have a random delay added on:
          nextUpdateTime    += TimeSpan.FromMinutes( new Random().Next( _settings.MaxRandomMinuteDelay ) );
          
          TimeSpan remainingDelay    =  nextUpdateTime - DateTime.Now;
        
          // Guards against a non-positive interval, which Timer rejects.
          if ( remainingDelay.TotalMilliseconds <= 0 )
             remainingDelay         = TimeSpan.FromDays( 1 ); //assume same update time as today

          OnUpdateLogEvent( "Next update check scheduled for: " + (DateTime.Now + remainingDelay).ToString() );

          // At most about one day plus the random delay, well within Timer's Int32.MaxValue
          // millisecond limit.
          _updateCheckTimer.Interval    = remainingDelay.TotalMilliseconds;
          _updateCheckTimer.Start();
      }

      
   }
}

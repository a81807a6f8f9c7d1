/*
 * Holds the update manager's configuration, starting from built-in defaults and overlaying values
 * read from child elements of an XML file's root. Load parses the file once into _xmlSettings,
 * then passes each property through a typed Get overload. Each overload returns the element's
 * converted value, or the property's current value when the element is missing or cannot be
 * converted. A file that fails to load leaves every default in place, and a partial file changes
 * only the elements it contains.
 */
using System;
using System.Xml.Linq;

namespace Telranor
{
    /// <summary>
    /// Values are cast from a BackgroundWorker argument to pick which wyUpdate command lines run.
    /// </summary>
    internal enum UpdateType { CheckAndUpdate = 0, JustCheck, UpdateService, CheckAndUpdateSerivce };

    /// <summary>
    /// The possible result of an update check - sent to the "user" of the update manager via
    /// the UpdateCheckEvent
    /// </summary>
    public enum UpdateCheckResult { Exception = -1, NoUpdate = 0, Error, NewUpdate, UpdateCanceled };



    internal class Settings
    {
        /// <summary>
        /// Stays null until Load parses a file; a Get on null throws inside its try, so it returns
        /// the default.
        /// </summary>
        private XElement _xmlSettings;

        public int ConfigVersion { get; set; }
        public bool IsUpdateEnabled { get; set; }
        public bool UpdateOnStartup { get; set; }
        public DateTime UpdateTime { get; set; }
        public int MaxRandomMinuteDelay { get; set; }
        public bool IsServiceMode { get; set; }
        public bool IsWyUpdateLogEnabled { get; set; }
        public bool UseProxy { get; set; }
        public string ProxyServer { get; set; }
        public string ProxyUser { get; set; }
        public bool IsProxyPassEncrypted { get; set; }
        public string ProxyPass { get; set; }

        
        /// <summary>
        /// These defaults survive for any element that is absent or unparsable.
        /// </summary>
        public Settings()
        {
            //Defaults
            ConfigVersion = 0;
            IsUpdateEnabled = true;
            UpdateOnStartup = true;
            UpdateTime = new DateTime(2013, 2, 20, 9, 0, 0); // Feb 20, 2013, 9am
            MaxRandomMinuteDelay = 60;
            IsServiceMode = false;
            IsWyUpdateLogEnabled = false;
            UseProxy = false;
            ProxyServer = "";
            ProxyUser = "";
            IsProxyPassEncrypted = false;
            ProxyPass = "";
        }


        public bool Load(string path) 
        {
            try
            {
                // A missing or malformed file throws here, so Load returns false and no property
                // changes.
                _xmlSettings = XElement.Load( path );

                // Each call passes the current value as the fallback, so one bad element keeps
                // only its own default.
                ConfigVersion         = Get( "config_version",  ConfigVersion );
                IsUpdateEnabled       = Get( "enable_updates",  IsUpdateEnabled);
                UpdateOnStartup       = Get( "update_on_startup", UpdateOnStartup );
                UpdateTime            = Get( "update_time", UpdateTime );
                MaxRandomMinuteDelay  = Get( "max_random_delay", MaxRandomMinuteDelay );
                IsServiceMode         = Get( "service_mode", IsServiceMode );
                IsWyUpdateLogEnabled  = Get( "enable_wyupdate_log", IsWyUpdateLogEnabled );
                UseProxy              = Get( "use_proxy", UseProxy );
                ProxyServer           = Get( "proxy_server", ProxyServer );
                ProxyUser             = Get( "proxy_user", ProxyUser );
                IsProxyPassEncrypted  = Get( "is_proxy_pass_encrypted", IsProxyPassEncrypted );
                ProxyPass             = Get( "proxy_pass", ProxyPass );

                return true;
            }
            catch
            {
                return false;
            }
        }

       public bool Get( string settingName, bool defaultValue )
       {
         try
         {
            // A missing element makes Element return null, and the Value access throws into the
            // catch.
            string value = _xmlSettings.Element( settingName ).Value;
            return StringToBool( value  );
         }
         catch
         {
            return defaultValue;
         }
       }

       /// <summary>
       /// Only YES or TRUE in any case, or exactly "1", give true; "no", "0" or "y" give false
       /// rather than the default.
       /// </summary>
       private bool StringToBool( string value )
       {
           if (    String.Compare( value, "YES", true ) == 0 ||
                   String.Compare( value, "TRUE", true ) == 0 ||
                   value == "1" )
               return true;

           return false;
       }

        public DateTime Get( string settingName, DateTime defaultValue )
       {
         try
         {
            string value = _xmlSettings.Element( settingName ).Value;
            // Parsing uses the current culture; text it cannot read falls back to defaultValue.
            return DateTime.Parse( value );
         }
         catch
         {
            return defaultValue;
         }
       }

       public int Get( string settingName, int defaultValue )
       {
         try
         {
            string value = _xmlSettings.Element( settingName ).Value;
            // Non-numeric text such as "abc", or a number outside the int range, falls back to
            // defaultValue.
            return int.Parse( value );
         }
         catch
         {
            return defaultValue;
         }
       }

       public string Get( string settingName, string defaultValue )
       {
         try
         {
            // An empty element returns "", not defaultValue.
            return _xmlSettings.Element( settingName ).Value;
         }
         catch
         {
            return defaultValue;
         }
      }

    }
}

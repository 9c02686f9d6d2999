/*
 * Keeps an in-memory, size-capped log of timestamped lines while logging is enabled, and can send
 * it by email together with device and app details. WriteLine appends under a lock on the Log
 * type, and Send takes the same lock to copy the buffer, so the copy never holds a half-written
 * line.
 */
using System;
using System.Text;
using Microsoft.Phone.Info;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.Shell;
using GarmeVik.Services;
using GarmeVik.Controllers;
using System.Windows;

namespace GarmeVik.Utils
{
    public class Log
    {
        #region Consts

        /// <summary>
        /// Off by default, so WriteLine discards everything until Enabled is set.
        /// </summary>
        private static bool _enabled = false;

        /// <summary>
        /// Limit for _buffer in characters, 30 * 1024 = 30720.
        /// </summary>
        private static int MAX_SIZE = 30 * 1024;

        private static string _logPath = "log.txt";

        private static StringBuilder _buffer = new StringBuilder(MAX_SIZE);

        #endregion

        #region Methods

        public static bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                if (value != _enabled)
                {
                    _enabled = value;
                }
            }
        }

        public static string GetSystemInfo()
        {
            StringBuilder sb = new StringBuilder(1024);

            sb.Append("GarmeVik ");
            sb.AppendLine(GarmeVik.App.CurrentVersion);
            sb.Append(DeviceExtendedProperties.GetValue("DeviceManufacturer"));
            sb.Append(" ");
            sb.Append(DeviceExtendedProperties.GetValue("DeviceName"));
            sb.Append("\r\n");
            sb.AppendFormat("OS: {0}\r\n", Environment.OSVersion);
            sb.AppendFormat("Locale: {0}\r\n", RenlaLixService.GetLocale());
            sb.AppendFormat("H/W & F/W: {0}/{1}\r\n",
                DeviceExtendedProperties.GetValue("DeviceHardwareVersion"),
                DeviceExtendedProperties.GetValue("DeviceFirmwareVersion"));

            // Memory values arrive in bytes and are divided twice by 1024 with integer division,
            // e.g. 157286400 becomes 150.
            sb.AppendFormat("RAM: {0} / {1} / {2}\r\n",
                (long)DeviceExtendedProperties.GetValue("ApplicationCurrentMemoryUsage") / 1024 / 1024,
                (long)DeviceExtendedProperties.GetValue("ApplicationPeakMemoryUsage") / 1024 / 1024,
                (long)DeviceExtendedProperties.GetValue("DeviceTotalMemory") / 1024 / 1024);


            sb.AppendLine("=======================");

            return sb.ToString();
        }

        public static void Init()
        {
        }

        public static void Delete()
        {
            File.Remove(_logPath);
        }

        public static void WriteLine(string format, params object[] args)
        {
            // The message is formatted before the Enabled check in the inner overload, so a bad
            // format string throws even while logging is off.
            WriteLine(String.Format(format, args));
        }

        public static void WriteLine(object obj)
        {
            // A null obj throws NullReferenceException here.
            WriteLine(obj.ToString());
        }

        public static void WriteLine(string message)
        {
            if (!Log.Enabled)
                return;

            lock (typeof(Log))
            {
                _buffer.Append(DateTime.Now.TimeOfDay.ToString());
                _buffer.Append(" ");
                _buffer.AppendLine(message);

                // Past 30720 characters the oldest 6144 (one fifth) are dropped from the front,
                // e.g. 30800 becomes 24656; the cut may fall inside a line.
                if (_buffer.Length > MAX_SIZE)
                {
                    _buffer.Remove(0, MAX_SIZE / 5);
                }
            }
        }

        public static void Flush()
        {
            if (!Enabled)
                return;
        }

        /// <summary>
        /// Builds the body from localized intro text, system info and a locked copy of the buffer,
        /// then opens the mail composer with localized recipient and subject; it returns true
        /// without waiting for the user.
        /// </summary>
        public static bool Send()
        {
            Localization L = Application.Current.Resources["L"] as Localization;

            string message = GetSystemInfo();

            lock (typeof(Log))
            {
                message += _buffer.ToString();
            }
            message = L["log_mail_message"] + "\r\n\r\n" + message;

            var email = new EmailComposeTask();
            email.Body = message;
            email.To = L["log_mail_address"];
            email.Subject = L["log_mail_subject_wp7"];
            email.Show();

            return true;
        }
        #endregion
    }
}

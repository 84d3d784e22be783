/*
 * Writes errors with their exception details through log4net, which is configured from the
 * application config file when the class is first used.
 */
using System;
using log4net;
using log4net.Config;

namespace Common
{
    public static class Logs
    {
        static readonly ILog log = LogManager.GetLogger(typeof(Logs));

        static Logs()
        {
            XmlConfigurator.Configure();
        }

        public static void Error(string message, Exception ex)
        {
            log.Error(message, ex);
        }
    }
}

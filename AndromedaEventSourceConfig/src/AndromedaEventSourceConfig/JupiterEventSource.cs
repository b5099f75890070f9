/*
 * A thin wrapper: all loading is done by AndromedaEventSourceConfigFetcher.GetConfigFromDB, which
 * gets the procedure name and the Jupiter source type.
 */
using System.Collections.Generic;

namespace AndromedaEventSourceConfig
{
    public static class JupiterEventSource
    {
        /// <summary>
        /// Возвращает список конфигураций источников событий Юпитер.
        /// </summary>
        public static List<EventSourceConfig> GetJupiterEventSourceConfig()
        {
            return AndromedaEventSourceConfigFetcher.GetConfigFromDB("[dbo].[GetJupiterEventSources]", EventSourceType.JupiterEventSourceType);
        }
    }
}

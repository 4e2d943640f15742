using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace EasyPlugins.Helpers
{
    /// <summary>
    /// State kept between executions of the steps.
    /// </summary>
    public static class Statics
    {
        /// <summary>
        /// Option-set labels per entity name, then per attribute: code and label.
        /// </summary>
        public static ConcurrentDictionary<string, Dictionary<string, List<Tuple<int, string>>>> OptionSetCache = new ConcurrentDictionary<string, Dictionary<string, List<Tuple<int, string>>>>();

        /// <summary>
        /// When false, saving a scheduled trigger neither plans nor fires it.
        /// </summary>
        public static bool EnableScheduleEngine = true;
    }

    /// <summary>
    /// Period units as the UI stores them in PeriodUnit.
    /// </summary>
    public enum Schedule
    {
        HOUR = 1,
        DAY = 2,
        MONTH = 3,
        YEAR = 4,
        MINUTE = 5
    }
}

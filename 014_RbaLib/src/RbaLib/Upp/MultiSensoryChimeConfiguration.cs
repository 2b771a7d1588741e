/*
 * Pairs an approved form name with a display time, and rejects bad values when the pair is
 * constructed. A static method takes a configuration string and returns a dictionary keyed by card
 * brand.
 */
using System;
using System.Collections.Generic;
using MsrLib;
using MsrLib.Enums;
using MsrLib.Util;

namespace RbaLib.Upp
{
    internal class MultiSensoryChimeConfiguration
    {
        private readonly string _approvedForm;
        private readonly int _displayTime;

        public string ApprovedForm => _approvedForm;

        public int DisplayTime => _displayTime; 

        public MultiSensoryChimeConfiguration(string approvedForm, int displayTime)
        {
            // An empty form name is rejected the same way as null, and the display time must be at
            // least 1.
            if (string.IsNullOrEmpty(approvedForm))
                throw new ArgumentNullException("approvedForm");
            if (displayTime <= 0)
                throw new ArgumentOutOfRangeException("displayTime");

            _approvedForm = approvedForm;
            _displayTime = displayTime;
        }

        public static Dictionary<CardBrand, MultiSensoryChimeConfiguration> ParseConfiguration(string configuration)
        {
            // A null or empty configuration throws before any dictionary is created.
            if (string.IsNullOrEmpty(configuration))
                throw new ArgumentNullException("configuration");

            var chimeConfigs = new Dictionary<CardBrand, MultiSensoryChimeConfiguration>();

            return chimeConfigs;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Triggers
{
    /// <summary>
    /// Fires when the machine's power mode changes to one of the configured modes
    /// (SystemEvents.PowerModeChanged: the service's hidden window runs the message loop it needs).
    /// </summary>
    public class PowerModeChangeTrigger : Trigger
    {
        private readonly HashSet<PowerModes> _modes;

        /// <param name="settings">The modes that fire, e.g. "resume,suspend"; none named = every mode.</param>
        public PowerModeChangeTrigger(string settings)
        {
            _modes = new HashSet<PowerModes>((settings ?? string.Empty)
                .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(ParseMode));
        }

        protected override void Start()
        {
            SystemEvents.PowerModeChanged += PowerModeChanged;
        }

        protected override void Stop()
        {
            SystemEvents.PowerModeChanged -= PowerModeChanged;
        }

        private void PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (_modes.Count == 0 || _modes.Contains(e.Mode))
            {
                Fire(new TriggerEventData(e.Mode.ToString()));
            }
        }

        private static PowerModes ParseMode(string name)
        {
            if (Enum.TryParse(name, true, out PowerModes mode) && Enum.IsDefined(typeof(PowerModes), mode))
            {
                return mode;
            }
            throw new ArgumentException("Unknown power mode: " + name);
        }
    }
}

/*
 * Pairs an AutomaticDestination with a DateTime in an immutable holder. Both values are set once
 * by the constructor and exposed through read-only properties, with no conversion.
 */
using System;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
    public class AutomaticDestinationWithTimestamp
    {
        #region Variables

        private readonly AutomaticDestination automaticDestination;
        private readonly DateTime              timestamp;

        #endregion Variables

        #region Public Properties

        public AutomaticDestination AutomaticDestination
            => automaticDestination;

        public DateTime Timestamp
            => timestamp;

        #endregion Public Properties

        #region Constructor

        public AutomaticDestinationWithTimestamp(
            AutomaticDestination automaticDestination,
            DateTime timestamp)
        {
            // Neither argument is checked, so a null destination is stored as given.
            this.timestamp             = timestamp;
            this.automaticDestination  = automaticDestination;
        }

        #endregion Constructor
    }
}

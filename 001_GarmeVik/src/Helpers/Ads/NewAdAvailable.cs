using System;

namespace GarmeVik.Helpers.Ads
{
    /// <summary>
    /// Signature for the event raised when a new ad becomes available.
    /// </summary>
    public delegate void NewAdAvailableHandler(object sender, EventArgs e);
}

using System;

namespace Enterprise.Configuration.UpdateNotifications
{
    /// <summary>
    /// Told of each saved subset.
    /// </summary>
    public sealed class SubsetUpdatingNotifier
    {
        public event Action<Type> SubsetUpdated = _ => { };

        public void NotifySubsetUpdated(Type subsetType)
        {
            SubsetUpdated(subsetType);
        }
    }
}

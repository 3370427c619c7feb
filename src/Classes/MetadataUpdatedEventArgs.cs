/*
 * Carries a user's display name and total, used and free quota figures as event data; all four
 * values are set once in the constructor and are read-only outside it.
 */
using System;

namespace BackupManager.Classes {
    public class MetadataUpdatedEventArgs : EventArgs {
        public string UserDisplayName { get; private set; }
        public double QuotaTotal { get; private set; }
        public double QuotaUsed { get; private set; }
        public double QuotaFree { get; private set; }

        public MetadataUpdatedEventArgs(string displayName, double total, double used, double free) {
            UserDisplayName = displayName;
            QuotaTotal = total;
            QuotaUsed = used;
            QuotaFree = free;
        }
    }
}

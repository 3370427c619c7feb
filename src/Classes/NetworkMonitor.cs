/*
 * Polls an HTTP endpoint on a timer and raises AvailabilityChanged when the answer flips between
 * reachable and unreachable. The timer fires once, runs a check, then restarts itself, so checks
 * never overlap. The first result only records the state.
 */
using System;
using System.Net;
using System.Timers;

namespace BackupManager.Classes
{
    public class NetworkAvailabilityChangedEventArgs : EventArgs
    {
        public bool IsAvailable { get; private set; }

        public NetworkAvailabilityChangedEventArgs(bool isAvailable)
        {
            IsAvailable = isAvailable;
        }
    }

    /// <summary>
    /// Checks every few seconds whether the cloud endpoint answers, and tells when that changes.
    /// </summary>
    public class NetworkMonitor : IDisposable
    {
        /// <summary>
        /// The next check starts 3000 ms after the previous one has finished, so the real period is
        /// 3 s plus the time the check takes, which can be up to 2 s.
        /// </summary>
        private static readonly int CHECK_INTERVAL = 3000;
        private static readonly int REQUEST_TIMEOUT = 2000;

        public event EventHandler<NetworkAvailabilityChangedEventArgs> AvailabilityChanged;

        private readonly string Endpoint;
        private readonly Timer CheckTimer;
        /// <summary>
        /// Null until the first check has finished, which is how the first result is kept from
        /// raising an event.
        /// </summary>
        private bool? LastAvailability;

        public NetworkMonitor(string endpoint)
        {
            Endpoint = endpoint;
            CheckTimer = new Timer(CHECK_INTERVAL);
            // One-shot timer: the elapsed handler restarts it only after its check is done.
            CheckTimer.AutoReset = false;
            CheckTimer.Elapsed += OnCheckTimerElapsed;
            CheckTimer.Start();
        }

        /// <summary>
        /// True when the endpoint answers an HTTP request, whatever its status.
        /// </summary>
        public bool CheckNetworkAvailability()
        {
            try
            {
                var request = WebRequest.CreateHttp(Endpoint);
                request.Timeout = REQUEST_TIMEOUT;
                using (request.GetResponse())
                {
                    return true;
                }
            }
            catch (WebException e)
            {
                // WebException carries a Response when the server replied with an error status,
                // such as 404. That still counts as available. A timeout or a failed connection
                // leaves Response null and gives false.
                e.Response?.Close();
                return e.Response != null;
            }
        }

        private void OnCheckTimerElapsed(object sender, ElapsedEventArgs e)
        {
            bool available = CheckNetworkAvailability();
            // The first answer only sets the state; the start itself synchronises.
            if (LastAvailability.HasValue && LastAvailability.Value != available)
            {
                AvailabilityChanged?.Invoke(this, new NetworkAvailabilityChangedEventArgs(available));
            }
            LastAvailability = available;
            CheckTimer.Start();
        }

        public void Dispose()
        {
            CheckTimer.Stop();
            CheckTimer.Dispose();
        }
    }
}

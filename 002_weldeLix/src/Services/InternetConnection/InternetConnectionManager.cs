/*
 * Singleton that tracks internet connectivity. When created, it takes the platform
 * IInternetConnectionManager implementation, subscribes to its status stream and seeds Connected
 * and ConnectionType from it. Each pushed change that differs from the stored state updates both
 * properties and fires OnConnectionChangedEvent for subscribers.
 */
using System;
using Xamarin.Forms;

namespace weldeLix.Services.InternetConnection
{
    public sealed class InternetConnectionManager
    {
        public delegate void OnConnectionChanged(bool connected, string connectionType);

        private readonly InternetConnectionManagerPlatform _connectionManagerPlatform;
        private OnConnectionChanged _onConnectionChanged;

        public static InternetConnectionManager Instance { get; } = new InternetConnectionManager();

        /// <summary>
        /// Guards _onConnectionChanged so that adding, removing and reading handlers from different
        /// threads does not lose updates.
        /// </summary>
        private readonly object someEventLock = new object();

        public event OnConnectionChanged OnConnectionChangedEvent
        {
            add
            {
                lock (someEventLock)
                {
                    _onConnectionChanged += value;
                }
            }
            remove
            {
                lock (someEventLock)
                {
                    _onConnectionChanged -= value;
                }
            }
        }
        
        public bool Connected { get; private set; }
        public string ConnectionType { get; private set; }

        private InternetConnectionManager()
        {
            // The cast throws unless the platform service derives from
            // InternetConnectionManagerPlatform.
            _connectionManagerPlatform = (InternetConnectionManagerPlatform)DependencyService.Get<IInternetConnectionManager>();
            _connectionManagerPlatform.InternetStatusChanged.Subscribe(_OnInetChanged);
            
            Connected = _connectionManagerPlatform.Connected;
            ConnectionType = _connectionManagerPlatform.ConnectionType; 
        }

        private void _OnInetChanged((bool, string) connectionChange)
        {
            System.Console.WriteLine("connectionChange "+connectionChange.Item1);
            
            // Repeated states are dropped. With true and type A stored, (true, A) does nothing,
            // while (true, B) or (false, A) updates the state and notifies.
            if (Connected != connectionChange.Item1 || ConnectionType != connectionChange.Item2)
            {
                Connected = connectionChange.Item1;
                ConnectionType = connectionChange.Item2;
                
                OnConnectionChanged connectionChanged = null;
                
                lock (someEventLock)
                {
                     // The handler list is copied under the lock and invoked outside it, so a
                     // handler can subscribe or unsubscribe without deadlock.
                     connectionChanged = _onConnectionChanged;
                }
                if (connectionChanged == null) return;
                connectionChanged(connectionChange.Item1,connectionChange.Item2);
            }
        }
    }
}

/*
 * Base for platform connectivity services. Subclasses set Connected and ConnectionType and push
 * (connected, type) pairs into the subject, which callers see only as a read-only IObservable.
 */
using System;
using System.Reactive.Subjects;
using weldeLix.Platform;
using Plugin.DeviceInfo;

namespace weldeLix.Services.InternetConnection
{
    public abstract class InternetConnectionManagerPlatform : IInternetConnectionManager
    {
        public bool Connected { get; protected set; }
        public string ConnectionType { get; protected set; }
        public IObservable<(bool, string)> InternetStatusChanged => _internetStatusChanged;
        protected Subject<(bool,string)> _internetStatusChanged = new Subject<(bool,string)>();
    }
}

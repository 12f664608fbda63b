// Stand-in for the EHR host's session framework (CIA_CSS) and its patient, user, encounter and
// site services (CSS_Patient, CSS_User, CSS_Encounter, CSS_Site), which the host program hands
// to the viewer and which cannot be had here. The host (the start program, or a test) sets the
// services' values and commits their changes; the session finds the services by the CLSID of
// their class (the Guid each class carries, as a COM class does) and delivers the events fired on it to the sinks subscribed to them.
using System;
using System.Collections.Generic;

namespace CIA_CSS
{
    public interface ICSS_Session
    {
        string SessionID { get; }
        object FindServiceByCLSID(Guid CLSID);
        void EventSubscribe(string eventType, ICSS_SessionEvents sink);
        void EventUnsubscribe(string eventType, ICSS_SessionEvents sink);
    }

    public interface ICSS_SessionEvents
    {
        void EventCallback(string eventType, string eventStub);
        void RPCCallback(int iarg0, string sarg1);
        void RPCCallbackError(int iarg0, int iarg1, string sarg2);
    }

    public class SessionClass : ICSS_Session
    {
        private readonly List<object> services = new List<object>();
        private readonly List<KeyValuePair<string, ICSS_SessionEvents>> subscriptions = new List<KeyValuePair<string, ICSS_SessionEvents>>();

        public SessionClass(string sessionId, params object[] services)
        {
            SessionID = sessionId;
            this.services.AddRange(services);
        }

        public string SessionID { get; private set; }

        public object FindServiceByCLSID(Guid CLSID)
        {
            return services.Find(s => s.GetType().GUID == CLSID);
        }

        public void EventSubscribe(string eventType, ICSS_SessionEvents sink)
        {
            lock (subscriptions) {
                if (IndexOf(eventType, sink) < 0)
                    subscriptions.Add(new KeyValuePair<string, ICSS_SessionEvents>(eventType, sink));
            }
        }

        public void EventUnsubscribe(string eventType, ICSS_SessionEvents sink)
        {
            lock (subscriptions) {
                int i = IndexOf(eventType, sink);
                if (i >= 0)
                    subscriptions.RemoveAt(i);
            }
        }

        /// <summary>
        /// Delivers an event, on the calling thread, to each sink subscribed to the part of its
        /// name before the first '.'.
        /// </summary>
        public void FireEvent(string eventType, string eventStub)
        {
            string name = eventType.Split('.')[0];
            List<ICSS_SessionEvents> sinks = new List<ICSS_SessionEvents>();
            lock (subscriptions) {
                foreach (KeyValuePair<string, ICSS_SessionEvents> s in subscriptions)
                    if (string.Equals(s.Key, name, StringComparison.OrdinalIgnoreCase))
                        sinks.Add(s.Value);
            }
            foreach (ICSS_SessionEvents sink in sinks)
                sink.EventCallback(eventType, eventStub);
        }

        private int IndexOf(string eventType, ICSS_SessionEvents sink)
        {
            return subscriptions.FindIndex(s => s.Value == sink && string.Equals(s.Key, eventType, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// A context service's connection point: the sinks that the host connects are told of each
    /// committed change, Pending first, then Committed.
    /// </summary>
    public abstract class ContextService<TSink>
    {
        private readonly List<TSink> sinks = new List<TSink>();

        public void Connect(TSink sink)
        {
            sinks.Add(sink);
        }

        protected void Notify(Func<TSink, string> pending, Action<TSink> committed)
        {
            foreach (TSink sink in sinks.ToArray())
                pending(sink);
            foreach (TSink sink in sinks.ToArray())
                committed(sink);
        }
    }
}

namespace CSS_Patient
{
    public interface ICSS_Patient
    {
        int Handle { get; }
        string Name { get; }
        string HRN { get; }
    }

    public interface ICSS_PatientEvents
    {
        string Pending(bool Silent);
        void Committed();
        void Canceled();
    }

    [System.Runtime.InteropServices.Guid("42FF903D-BAD9-4037-A2D9-E4BF64118B8C")]
    public class PatientClass : CIA_CSS.ContextService<ICSS_PatientEvents>, ICSS_Patient
    {
        public int Handle { get; set; }
        public string Name { get; set; }
        public string HRN { get; set; }

        public void Commit()
        {
            Notify(s => s.Pending(false), s => s.Committed());
        }
    }
}

namespace CSS_User
{
    public interface ICSS_User
    {
        long Handle { get; }
        string Name { get; }
        bool HasKey(string KeyName);
    }

    public interface ICSS_UserEvents
    {
        string Pending(bool Silent);
        void Committed();
        void Canceled();
    }

    [System.Runtime.InteropServices.Guid("2E6B7FB9-25F6-4B95-AE47-7A650B654FDD")]
    public class UserClass : CIA_CSS.ContextService<ICSS_UserEvents>, ICSS_User
    {
        public long Handle { get; set; }
        public string Name { get; set; }
        public readonly HashSet<string> Keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public bool HasKey(string KeyName)
        {
            return Keys.Contains(KeyName);
        }

        public void Commit()
        {
            Notify(s => s.Pending(false), s => s.Committed());
        }
    }
}

namespace CSS_Encounter
{
    public interface ICSS_Encounter
    {
    }

    public interface ICSS_EncounterEvents
    {
        string Pending(bool Silent);
        void Committed();
        void Canceled();
    }

    [System.Runtime.InteropServices.Guid("C55707FC-574E-4219-A12E-395EEB297D28")]
    public class EncounterClass : CIA_CSS.ContextService<ICSS_EncounterEvents>, ICSS_Encounter
    {
    }
}

namespace CSS_Site
{
    public interface ICSS_Site
    {
        string AgencyCode { get; }
    }

    [System.Runtime.InteropServices.Guid("DDC0C3AC-859F-4C5F-B678-2DED081EA8DD")]
    public class SiteClass : ICSS_Site
    {
        public string AgencyCode { get; set; }
    }
}

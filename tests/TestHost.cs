/*
 * Builds the host side of a viewer test: a user with the given security keys, a session for a
 * chosen agency, a traffic service that generates a full document for a fresh patient, and the
 * viewer opened on them. DoneCalls counts the viewer's done callback. Open calls Begin and polls
 * the status label until it reads Complete.
 */
using System;
using BEHC32Client;
using BEHCCDC32;
using CIA_CSS;
using CSS_Encounter;
using CSS_Patient;
using CSS_Site;
using CSS_User;

namespace Tests
{
    /// <summary>The host's part, as the start does it: services, a seeded patient, the viewer joined to their events.</summary>
    internal sealed class TestHost : IDisposable
    {
        /// <summary>
        /// Shared by all hosts. Each NewPatient adds one, so the first handle is 501 and no two
        /// patients share a handle.
        /// </summary>
        private static int lastPatient = 500;
        public readonly PatientClass Patient = new PatientClass();
        public readonly UserClass User = new UserClass { Handle = 7, Name = "TEST,USER" };
        public readonly SessionClass Session;
        public readonly BEHC32Traffic Service;
        public readonly BEHCCDC32Comp Viewer;
        public int DoneCalls;

        /// <summary>
        /// NewPatient runs before Service is set, so its generate step is skipped. The constructor
        /// therefore generates the document explicitly once Service exists.
        /// </summary>
        public TestHost(string agency = "IHS", string keys = "CCDVIEWER,CCDSAVE,CCDPRINT,CCDUPLOAD")
        {
            NewPatient();
            User.Keys.UnionWith(keys.Split(','));
            EncounterClass encounter = new EncounterClass();
            // The session id 77 appears as the S77_ prefix of temp files at CV1 sites.
            Session = new SessionClass("77", Patient, User, encounter, new SiteClass { AgencyCode = agency });
            Service = new BEHC32Traffic(Session, serverType.RpcServer, "localhost:8181") { URL = "http://localhost/behc32" };
            Service.GenerateFullDocumentForPatient(PatientId);
            Viewer = Start.Program.OpenViewer(Session, Service.URL, "localhost:8181", () => DoneCalls++, Patient, User, encounter);
        }

        public string PatientId { get { return Patient.Handle.ToString(); } }
        public C32Control C32 { get { return Viewer.c32; } }
        public string Status { get { return C32.Controls["lblReqStatus"].Text; } }

        /// <summary>Sets the patient service to a new patient with a full document (not committed).</summary>
        public void NewPatient()
        {
            Patient.Handle = ++lastPatient;
            Patient.Name = "TEST,PATIENT " + lastPatient;
            Patient.HRN = "HRN" + lastPatient;
            // Service is still null during the constructor.
            if (Service != null)
                Service.GenerateFullDocumentForPatient(PatientId);
        }

        /// <summary>Begin, then waits until the retrieved document is shown.</summary>
        public void Open()
        {
            Viewer.BEHCCDC32Comp_Begin();
            // Ui.WaitFor pumps events, and throws after 20 seconds if the status never becomes
            // Complete.
            Ui.WaitFor(() => Status == "Complete", "the document");
        }

        public void Dispose()
        {
            Viewer.Dispose();
        }
    }
}

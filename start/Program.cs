using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using BEHC32Client;
using BEHC32Client.BEHCVC32Client;
using BEHCCDC32;
using CIA_CSS;
using CSS_Encounter;
using CSS_Patient;
using CSS_Site;
using CSS_User;
using FENLEVEL.VC.Common;

namespace Start
{
    /// <summary>
    /// The EHR host's part: a session with a patient, a user, an encounter and a site over the
    /// stand-in services, the stand-in servers seeded with the patient's documents and visits,
    /// and the viewer opened for that patient until its done callback.
    /// Arguments (each key=value, all optional): patient=101 keys=CCDVIEWER,CCDSAVE,CCDPRINT,CCDUPLOAD
    /// agency=IHS (a code starting with 'I' is an RPC site, any other a CareView site)
    /// url=http://localhost/behc32 local=localhost:8181 switch=102 (a patient committed once the viewer shows).
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string> {
                { "patient", "101" }, { "keys", "CCDVIEWER,CCDSAVE,CCDPRINT,CCDUPLOAD" }, { "agency", "IHS" },
                { "url", "http://localhost/behc32" }, { "local", "localhost:8181" }, { "switch", "" }
            };
            foreach (string arg in args)
                options[arg.Split('=')[0].ToLowerInvariant()] = arg.Substring(arg.IndexOf('=') + 1);

            // As a host does, a failure in the viewer's event handlers is shown, not fatal (Mono's Print throws).
            Application.ThreadException += (s, e) => MessageBox.Show(e.Exception.Message, "Start", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            PatientClass patient = new PatientClass();
            SetPatient(patient, int.Parse(options["patient"]));
            UserClass user = new UserClass { Handle = 1, Name = "DEMO,USER" };
            user.Keys.UnionWith(options["keys"].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            EncounterClass encounter = new EncounterClass();
            SessionClass session = new SessionClass(Process.GetCurrentProcess().Id.ToString(), patient, user, encounter,
                new SiteClass { AgencyCode = options["agency"] });

            // The servers are seeded at their own address, whatever URL the viewer is given.
            BEHC32Traffic service = new BEHC32Traffic(session, serverType.RpcServer, options["local"]) { URL = "http://localhost/behc32" };
            foreach (string pid in new[] { options["patient"], options["switch"] }) {
                if (pid.Length == 0)
                    continue;
                service.GenerateFullDocumentForPatient(pid);
                service.SaveExternalDocument(pid, DocumentType.CCR, DateTime.Today.AddYears(-1), DateTime.Today, Encoding.UTF8.GetBytes(
                    "<ContinuityOfCareRecord xmlns=\"urn:astm-org:CCR\"><Patient><ActorID>" + pid + "</ActorID></Patient>" +
                    "<Body><Problems><Problem><Description><Text>Seasonal allergy</Text></Description></Problem></Problems></Body></ContinuityOfCareRecord>"));
            }
            VCInit.Rpcs["BEHOENCX VISITLST"] = p => new[] {
                "V" + p[0] + "-1^GENERAL CLINIC^3240115.0930^CHECKED OUT",
                "V" + p[0] + "-2^LABORATORY^3240302.14^CHECKED OUT",
                "V" + p[0] + "-3^PHARMACY^3240610^",
                "V" + p[0] + "-4^EMERGENCY^^NO DATE",
                "V" + p[0] + "-5^DENTAL^UNKNOWN^PENDING"
            };

            bool done = false;
            ApplicationContext host = new ApplicationContext();
            BEHCCDC32Comp viewer = OpenViewer(session, options["url"], options["local"], () => {
                done = true;
                host.ExitThread();
            }, patient, user, encounter);
            if (options["switch"].Length > 0) {
                Timer switchTimer = new Timer { Interval = 3000 };
                switchTimer.Tick += (s, e) => {
                    switchTimer.Stop();
                    SetPatient(patient, int.Parse(options["switch"]));
                    patient.Commit();
                };
                viewer.Shown += (s, e) => switchTimer.Start();
            }
            viewer.BEHCCDC32Comp_Begin();
            if (!done)
                Application.Run(host);
            viewer.Dispose();
        }

        /// <summary>
        /// The host's part in making the viewer: its window at the designed size, joined to the
        /// events of the patient, user and encounter services.
        /// </summary>
        public static BEHCCDC32Comp OpenViewer(ICSS_Session session, string url, string localIpPort, BEHCCDC32Comp.SetCompleteType done,
            PatientClass patient, UserClass user, EncounterClass encounter)
        {
            BEHCCDC32Comp viewer = new BEHCCDC32Comp(OpModeType.C32, url, session, localIpPort, done);
            // Mono shrinks an auto-sized form to a single pixel: the host keeps the viewer at its designed size.
            viewer.AutoSize = false;
            viewer.Size = viewer.MinimumSize;
            // The host's window holds the viewer, so its handle exists before Begin (Close hides it then).
            IntPtr viewerWindow = viewer.Handle;
            patient.Connect(viewer);
            user.Connect(viewer);
            encounter.Connect(viewer);
            return viewer;
        }

        private static void SetPatient(PatientClass patient, int handle)
        {
            patient.Handle = handle;
            patient.Name = "DEMO,PATIENT " + handle;
            patient.HRN = "HRN" + handle;
        }
    }
}

/*
 * Tests drive the marketplace event dispatcher service through a small subclass that exposes its
 * protected start, stop, single-pass and target-field lookup members. The constructor gives each
 * test a temporary data folder holding a copy of the sample services.xml and the example event,
 * then points ServicesData.Folder at it. Dispose deletes that folder. Assertions read the files
 * the service writes to the outbox folder, whose names carry the channel kind as the third
 * dash-separated part, and compare recipients and bodies.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Threading;
using System.Xml.Serialization;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Entities;
using AlneDex.CommonBusiness.Entities.Events;
using AlneDex.Services.Marketplace.Contracts.Tendering;
using AlneDex.WindowsServices.EventDispatcher;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test queues the example event in a data folder of its own, with the sample services.xml,
    /// and reads what the service wrote to the outbox.
    /// </summary>
    public class DispatcherTests : IDisposable
    {
        /// <summary>
        /// Walks four levels up from the test binary folder, so it depends on the build output
        /// layout.
        /// </summary>
        private static readonly string s_sampleFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/data");
        /// <summary>
        /// xUnit builds a new class instance per test, so each test gets its own fresh folder name
        /// and queue.
        /// </summary>
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly TestDispatcher m_service = new TestDispatcher();

        public DispatcherTests()
        {
            // Registers the types of the assembly holding BusinessEvent with
            // BaseEntityDeserializer before any queued event is read.
            BaseEntityDeserializer.AddAssemblyTypes(typeof(BusinessEvent).Assembly);
            Directory.CreateDirectory(Path.Combine(m_folder, "events"));
            File.Copy(Path.Combine(s_sampleFolder, "services.xml"), Path.Combine(m_folder, "services.xml"));
            File.Copy(Path.Combine(s_sampleFolder, "example-event.xml"), Path.Combine(m_folder, "events/example-event.xml"));
            // Set only after the files exist, so the service finds a complete folder.
            ServicesData.Folder = m_folder;
        }

        public void Dispose()
        {
            Directory.Delete(m_folder, true);
        }

        [Fact]
        public void ServiceDispatchesQueuedEventsUntilStoppedAndSkipsUnregisteredTypes()
        {
            // Renaming the root element gives an event type that no subscription handles.
            string unregistered = File.ReadAllText(Path.Combine(s_sampleFolder, "example-event.xml")).Replace("BusinessEvent>", "OtherEvent>");
            File.WriteAllText(Path.Combine(m_folder, "events/other-event.xml"), unregistered);

            m_service.StartService();
            // Polls up to 100 times at 100 ms, about ten seconds, until no files remain directly
            // in events. GetFiles does not list the dispatched subfolder, so moved files stop the
            // wait.
            for (int i = 0; i < 100 && Directory.GetFiles(Path.Combine(m_folder, "events")).Length > 0; i++)
            {
                Thread.Sleep(100);
            }
            m_service.StopService();

            Assert.Equal("MarketplaceEventDispatcherService", m_service.ServiceName);
            // Both events are moved to dispatched, the unhandled one included.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(m_folder, "events/dispatched")).Length);
            // Still only one file per channel, so the unregistered event produced no output.
            Assert.Equal(new[] { "mail", "sms", "tasks" }, OutboxKinds());
        }

        [Fact]
        public void CertificateCheckAcceptsOnlyCertificatesWithoutPolicyErrors()
        {
            // Installs a process-wide ServicePointManager callback. The calls below pass null
            // sender, certificate and chain, so only the policy-errors argument decides the
            // result.
            EventDispatcherProgram.InitiateSSLTrust();

            Assert.True(ServicePointManager.ServerCertificateValidationCallback(null, null, null, SslPolicyErrors.None));
            Assert.False(ServicePointManager.ServerCertificateValidationCallback(null, null, null, SslPolicyErrors.RemoteCertificateNameMismatch));
        }

        [Fact]
        public void SendTaskCreatesOneTaskPerOwnerInOneCall()
        {
            // Runs one synchronous dispatch pass, without starting the service loop.
            m_service.Pass();

            CustomList<UserTaskCreateDataContract> tasks;
            using (StringReader reader = new StringReader(Outbox("tasks")))
            {
                tasks = (CustomList<UserTaskCreateDataContract>)new XmlSerializer(typeof(CustomList<UserTaskCreateDataContract>)).Deserialize(reader);
            }

            // Each entry is owner code, numeric owner type and owner company, in the order the
            // tasks were created. C-SELLER and C-BUYER appear twice, so owners are not
            // de-duplicated.
            Assert.Equal(new[] { "U-RUI 0 C-BUYER", "BU-CHILD 1 C-BUYER", "C-BUYER 2 C-BUYER", "C-SELLER 2 C-SELLER", "BU-PARENT 1 C-BUYER", "C-SELLER 2 C-SELLER", "C-BUYER 2 C-BUYER", "U-EVA 0 C-SELLER" },
                         tasks.Select(p_task => p_task.OwnerCode + " " + p_task.OwnerType + " " + p_task.OwnerCompanyCode));
            // Repeated owners still get distinct task codes.
            Assert.Equal(8, tasks.Select(p_task => p_task.TaskCode).Distinct().Count());
            foreach (UserTaskCreateDataContract task in tasks)
            {
                // The limit must fall within the minute before five days from now, so it passes
                // only if the dispatch took under a minute.
                Assert.InRange(task.LimitDate.Value, DateTime.UtcNow.AddDays(5).AddMinutes(-1), DateTime.UtcNow.AddDays(5));
                Assert.Equal("T-2026-001", task.RelatedToObjectKey);
                Assert.Equal("Review the published tender", task.Description);
                Assert.Equal(TaskRelatedToDataContract.Tender, task.TaskRelatedTo);
                Assert.Equal(UserTaskTypeDataContract.Review, task.TaskType);
                Assert.Equal(TaskPriorityDataContract.High, task.Priority);
                Assert.Equal(ReminderPeriodsDataContract.Daily, task.ReminderPeriod);
                Assert.True(task.SendReminder);
            }
        }

        [Fact]
        public void TargetFieldCompanyComesFromTheBusinessUnitTeamOrRole()
        {
            Assert.Equal("C-BUYER", m_service.CompanyCodeFromTargetField("BusinessUnit", "BU-CHILD"));
            Assert.Equal("C-SELLER", m_service.CompanyCodeFromTargetField("Team", "TEAM-1"));
            Assert.Equal("C-SELLER", m_service.CompanyCodeFromTargetField("Role", "ROLE-1"));
            // An unknown code yields null, while a blank value throws ArgumentException and an
            // unsupported field kind throws NotSupportedException.
            Assert.Null(m_service.CompanyCodeFromTargetField("Team", "TEAM-UNKNOWN"));
            Assert.Throws<ArgumentException>(() => m_service.CompanyCodeFromTargetField("Role", " "));
            Assert.Throws<NotSupportedException>(() => m_service.CompanyCodeFromTargetField("Procedure", "P-1"));
        }

        [Fact]
        public void SendMailReachesUsersTheCompanyAndTargetFields()
        {
            m_service.Pass();

            // The mail file has a "To:" line with addresses joined by "; ", then the subject, a
            // blank line and the body. Repeated addresses are kept.
            Assert.Equal("To: info@buyer.example; purchasing@buyer.example; ana@buyer.example; rui@buyer.example; eva@seller.example; ana@buyer.example; eva@seller.example; eva@seller.example\n"
                         + "Subject: Tender T-2026-001 published\n\nThe tender T-2026-001 is open for proposals from C-SELLER.\n", Outbox("mail"));
        }

        [Fact]
        public void UnsupportedTargetFieldFailsOnlyItsSubscription()
        {
            string services = Path.Combine(m_folder, "services.xml");
            // Turning the Role target field into Procedure makes the lookup throw for the mail
            // subscription only. The sms and tasks files must still be written.
            File.WriteAllText(services, File.ReadAllText(services).Replace("<Code>Role</Code>", "<Code>Procedure</Code>"));

            m_service.Pass();

            Assert.Equal(new[] { "sms", "tasks" }, OutboxKinds());
        }

        [Fact]
        public void SendSMSReachesEveryRecipientKind()
        {
            m_service.Pass();

            // The SMS file has no subject line, just recipients, a blank line and the text.
            Assert.Equal("To: +351210000001; +351220000001; +351210000001; +351210000020; +351220000001; +351930000000; +351910000001; +351910000001; +351920000001\n\n"
                         + "Tender T-2026-001 is open for proposals.\n", Outbox("sms"));
        }

        private IOrderedEnumerable<string> OutboxKinds()
        {
            // Sorted so the result does not depend on directory listing order.
            return Directory.GetFiles(Path.Combine(m_folder, "outbox")).Select(p_file => Path.GetFileName(p_file).Split('-')[2]).OrderBy(p_kind => p_kind);
        }

        private string Outbox(string p_kind)
        {
            // Single throws on zero or several matches, so each caller also checks there is
            // exactly one file of that kind.
            return File.ReadAllText(Directory.GetFiles(Path.Combine(m_folder, "outbox"), "*-" + p_kind + "-*").Single());
        }

        /// <summary>
        /// Exists only to reach protected members of the service from the tests.
        /// </summary>
        private class TestDispatcher : MarketplaceEventDispatcherService
        {
            public void StartService()
            {
                OnStart(new string[0]);
            }

            public void StopService()
            {
                OnStop();
            }

            public void Pass()
            {
                DispatchEvents();
            }

            public string CompanyCodeFromTargetField(string p_targetField, string p_fieldValue)
            {
                return GetCompanyCodeFromTargetField(p_targetField, p_fieldValue);
            }
        }
    }
}

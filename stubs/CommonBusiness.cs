// Stand-in for the common business library and the events service: business events, event
// subscriptions and their task templates, and the events service's client over the data folder.
using System.IO;
using System.Linq;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Entities.Events;
using Fenlalio.CommonLibrary.Services.Contracts.Common;
using AlneDex.CommonBusiness.Services.Contracts.Workflow;
using Stubs;

namespace AlneDex.CommonBusiness.Entities.Events
{
    public class BusinessEvent : EventRaised
    {
    }
}

namespace AlneDex.CommonBusiness.Services.Contracts.Events
{
    public enum EventSubscriptionJobTypeDataContract
    {
        SendMail,
        SendSMS,
        SendTask
    }

    public class EventSubscriptionDataContract
    {
        public string EventCode { get; set; }

        public EventSubscriptionJobTypeDataContract JobType { get; set; }

        public string MessageSubject { get; set; }

        public string MessageBody { get; set; }

        public RecipientOwnerCUDListDataContract Recipients { get; set; }

        public TaskTemplateDataContract TaskTemplate { get; set; }
    }

    public class RecipientOwnerCUDListDataContract
    {
        public CustomListDataContract<RecipientOwnerUpdateDataContract> ExistingEntities { get; set; }
    }

    public class RecipientOwnerUpdateDataContract
    {
        public string OwnerType { get; set; }

        public string Code { get; set; }
    }

    public class OwnerCreateDataContract
    {
        public string Code { get; set; }

        public string OwnerType { get; set; }
    }

    /// <summary>
    /// The queue is the data folder's events/: one serialized event a file.
    /// </summary>
    public class EventsServiceClient : ServiceClient
    {
        /// <summary>
        /// Takes the queued events off the queue, moving their files to events/dispatched/.
        /// </summary>
        public CustomList<string> TakeRaisedEvents()
        {
            CustomList<string> ret = new CustomList<string>();
            string queue = Path.Combine(ServicesData.Folder, "events");
            if (!Directory.Exists(queue))
            {
                return ret;
            }

            string dispatched = Directory.CreateDirectory(Path.Combine(queue, "dispatched")).FullName;
            foreach (string file in Directory.GetFiles(queue, "*.xml").OrderBy(p_file => p_file))
            {
                ret.Add(File.ReadAllText(file));
                string target = Path.Combine(dispatched, Path.GetFileName(file));
                File.Delete(target);
                File.Move(file, target);
            }

            return ret;
        }

        public CustomList<EventSubscriptionDataContract> GetEventSubscriptions(string p_eventCode)
        {
            return new CustomList<EventSubscriptionDataContract>(ServicesData.Load().Subscriptions.Where(p_subscription => p_subscription.EventCode == p_eventCode));
        }
    }
}

namespace AlneDex.CommonBusiness.Services.Contracts.Workflow
{
    public class TaskTemplateDataContract
    {
        public string Description { get; set; }

        public int? DaysToLimitDate { get; set; }

        public TaskRelatedToDataContract? TaskRelatedTo { get; set; }

        public string Url { get; set; }

        public string Subject { get; set; }

        public UserTaskTypeDataContract? TaskType { get; set; }

        public TaskPriorityDataContract? Priority { get; set; }

        public bool SendReminder { get; set; }

        public ReminderPeriodsDataContract? ReminderPeriod { get; set; }
    }

    public enum TaskRelatedToDataContract
    {
        Tender,
        Contract
    }

    public enum UserTaskTypeDataContract
    {
        Review,
        Approval
    }

    public enum TaskPriorityDataContract
    {
        Low,
        Normal,
        High
    }

    public enum ReminderPeriodsDataContract
    {
        Daily,
        Weekly
    }
}

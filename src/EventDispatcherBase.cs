/*
 * Runs as a Windows service: a timer calls DispatchPass every DispatchInterval seconds, and the
 * pass lock lets only one pass run at a time. Each pass fetches the raised events as XML,
 * deserializes each one, loads its subscriptions and hands each subscription to
 * SendEventSubscription. Mail and SMS jobs turn the subscription's recipients into addresses or
 * numbers, fill {code} placeholders from the event's parameters, and go to the communications
 * service. Every outgoing request is built by CreateRequestMessageInfo, which reads m_event, so
 * m_event must hold the current event before any of that event's lookups run. Derived services
 * supply the SMS recipients and the target-field rules, and can add job types by overriding
 * SendEventSubscription.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.CommonLibrary.Entities.Events;
using Fenlalio.CommonLibrary.Helpers;
using Fenlalio.CommonLibrary.SOA;
using Fenlalio.CommonLibrary.Services.Contracts.Common;
using Fenlalio.CommonLibrary.Services.Contracts.Communications;
using AlneDex.CommonBusiness.Services.Contracts.Events;
using AlneDex.Services.Community.Contracts.Companies;
using AlneDex.Services.Community.Contracts.Users;

namespace AlneDex.CommonBusiness.EventDispatcherServiceBase
{
    /// <summary>
    /// Takes the raised events off the events service every DispatchInterval seconds and carries
    /// out each of their subscriptions: mails and SMS here, other job types in the derived service.
    /// </summary>
    public abstract class EventDispatcherBase : ServiceBase
    {
        /// <summary>
        /// Held for the whole of a pass. DispatchPass only tries to take it, while OnStop blocks on
        /// it to wait for a pass in progress.
        /// </summary>
        private readonly object m_passLock = new object();
        /// <summary>
        /// Created by OnStart and disposed by OnStop, which relies on OnStart having run first.
        /// </summary>
        private Timer m_timer;

        /// <summary>
        /// The event being dispatched, whose owner the requests are made for.
        /// </summary>
        private EventRaised m_event;

        protected override void OnStart(string[] args)
        {
            // DispatchInterval is in whole seconds and is turned into milliseconds here, so 30
            // gives 30000. A missing or non-numeric setting makes int.Parse throw, and OnStart
            // fails with it.
            int interval = int.Parse(ConfigurationManager.AppSettings["DispatchInterval"]) * 1000;
            // A due time of 0 runs the first pass at once. Ticks come on thread-pool threads and
            // can arrive while a slow pass is still running. A DispatchInterval of 0 gives a
            // single pass only.
            m_timer = new Timer(p_state => DispatchPass(), null, 0, interval);
        }

        protected override void OnStop()
        {
            // Disposing stops new ticks but does not wait for a callback that is already running,
            // which is why the empty lock follows.
            m_timer.Dispose();
            // Waits for a pass still running.
            lock (m_passLock)
            {
            }
        }

        /// <summary>
        /// One pass at a time: a tick that comes while a pass runs is skipped.
        /// </summary>
        private void DispatchPass()
        {
            // TryEnter with no timeout returns false at once instead of waiting.
            if (!Monitor.TryEnter(m_passLock))
            {
                return;
            }

            try
            {
                DispatchEvents();
            }
            catch (Exception ex)
            {
                // Reached only for failures outside the per-event handling, chiefly fetching the
                // raised events. The timer keeps running, and the next tick starts afresh.
                LogHelper.Instance.Error("Could not take the raised events: " + ex.Message);
            }
            finally
            {
                // Sits in finally so that a throwing pass never leaves the lock held. A held lock
                // would skip every later tick and block OnStop.
                Monitor.Exit(m_passLock);
            }
        }

        /// <summary>
        /// Carries out the subscriptions of every raised event. A failed event or subscription is
        /// logged, and the others go on.
        /// </summary>
        protected void DispatchEvents()
        {
            CustomList<string> raisedEvents;
            using (EventsServiceClient svc = new EventsServiceClient())
            {
                // Each event comes back as one serialized XML string. This call is not guarded
                // inside this method: when it throws, DispatchPass logs the failure, and a direct
                // caller gets the exception.
                raisedEvents = svc.TakeRaisedEvents();
            }

            foreach (string eventXml in raisedEvents)
            {
                try
                {
                    // Set before any request is made for this event, because
                    // CreateRequestMessageInfo takes the company code from it. Passes never
                    // overlap, so nothing else changes it meanwhile. An XML whose root is a
                    // registered type other than EventRaised fails the cast and lands in the outer
                    // catch.
                    m_event = (EventRaised)BaseEntityDeserializer.Deserialize(eventXml);
                    CustomList<EventSubscriptionDataContract> subscriptions;
                    using (EventsServiceClient svc = new EventsServiceClient())
                    {
                        // Subscriptions are matched on the event code, and a fresh client is
                        // opened for each event.
                        subscriptions = svc.GetEventSubscriptions(m_event.EventCode);
                    }

                    // An event with no subscriptions is only logged here.
                    LogHelper.Instance.Info(string.Format("Event '{0}' raised by '{1}': {2} subscription(s)", m_event.EventCode, m_event.Owner, subscriptions.Count));
                    foreach (EventSubscriptionDataContract subscription in subscriptions)
                    {
                        try
                        {
                            SendEventSubscription(m_event, subscription);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Instance.Error(string.Format("{0} subscription of event '{1}' failed: {2}", subscription.JobType, m_event.EventCode, ex.Message));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached when the XML cannot be deserialized or cast, or when the
                    // subscriptions cannot be loaded. The event is then skipped, and the loop goes
                    // on with the next XML.
                    LogHelper.Instance.Error("Could not dispatch a raised event: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Opens one communications client per subscription, even for a job type that then throws.
        /// An override can handle other job types and pass mail and SMS on to this base. A type
        /// that reaches default throws NotSupportedException, which DispatchEvents logs as that
        /// subscription's failure.
        /// </summary>
        protected virtual void SendEventSubscription(EventRaised p_event, EventSubscriptionDataContract p_subscription)
        {
            using (CommunicationsServiceClient svc = new CommunicationsServiceClient())
            {
                switch (p_subscription.JobType)
                {
                    case EventSubscriptionJobTypeDataContract.SendMail:
                        // Subject and body both get their placeholders filled. The recipients are
                        // built from the subscription, the event's owner company and the event's
                        // parameters.
                        svc.SendMail(replaceValues(p_subscription.MessageSubject, p_event), replaceValues(p_subscription.MessageBody, p_event),
                                     getMailRecipients(p_subscription.Recipients, p_event.Owner, p_event.ParameterValues));
                        break;
                    case EventSubscriptionJobTypeDataContract.SendSMS:
                        // SMS uses only MessageBody, so MessageSubject is ignored for this job
                        // type.
                        svc.SendSMS(replaceValues(p_subscription.MessageBody, p_event), getSMSRecipients(p_subscription.Recipients, p_event.Owner, p_event.ParameterValues));
                        break;
                    default:
                        throw new NotSupportedException(string.Format("Job type '{0}' is not supported", p_subscription.JobType));
                }
            }
        }

        /// <summary>
        /// Builds the list in two stages. Companies, target fields and literal addresses are added
        /// in recipient order, while user codes are gathered and looked up in one call after the
        /// loop, so user addresses always end the list. Duplicates are kept. Example: [User u1,
        /// CompanyFromArgument C, literal x@y] gives C's addresses, then x@y, then u1's.
        /// </summary>
        private EntityList<MailContact> getMailRecipients(RecipientOwnerCUDListDataContract recipients, string loggedComp, EntityList<EventRaisedParameter> parameters)
        {
            EntityList<MailContact> ret = new EntityList<MailContact>();
            StringListDataRecord userList = new StringListDataRecord();

            foreach (RecipientOwnerUpdateDataContract recipient in recipients.ExistingEntities.Items)
            {
                switch (recipient.OwnerType)
                {
                    case "User":
                        userList.Add(recipient.Code);
                        break;
                    case "UserFromArgument":
                        // A parameter missing from the event adds null to the user codes.
                        userList.Add(getValueFromParameter(parameters, recipient.Code));
                        break;
                    case "LoggedCompany":
                    case "CompanyFromArgument":
                        // LoggedCompany uses the event's owner, passed in as loggedComp.
                        // CompanyFromArgument reads the company code from the parameter named by
                        // recipient.Code.
                        GetContactsFromCompaniesQueryResultSetDataContract companyContact = getCompanyContact(recipient.OwnerType == "LoggedCompany" ? loggedComp : getValueFromParameter(parameters, recipient.Code));
                        if (companyContact != null)
                        {
                            addEmailContacts(ret, companyContact.Email);
                        }
                        break;
                    case "TargetField":
                        // recipient.Code serves both as the target field name and as the code of
                        // the parameter whose value is passed along with it.
                        AddEmailFromTargetField(ret, recipient.Code, getValueFromParameter(parameters, recipient.Code));
                        break;
                    default:
                        // Any other kind is taken as a literal address.
                        addEmailContacts(ret, recipient.Code);
                        break;
                }
            }

            // Users are looked up only when at least one user code was gathered, which saves a
            // service call.
            if (userList.Count > 0)
            {
                CustomList<GetContactsFromUsersQueryResultSetDataContract> userContacts = getUserContacts(userList);
                // A null result adds no user addresses and is not treated as an error.
                if (userContacts != null)
                {
                    foreach (GetContactsFromUsersQueryResultSetDataContract contact in userContacts)
                    {
                        addEmailContacts(ret, contact.Email);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Derived services build the SMS numbers here and can use addSMSContacts for ';'-separated
        /// lists.
        /// </summary>
        protected abstract List<string> getSMSRecipients(RecipientOwnerCUDListDataContract recipients, string loggedComp, EntityList<EventRaisedParameter> parameters);

        /// <summary>
        /// Derived services add the addresses for one target field. An unknown field can be
        /// rejected with ThrowTargetFieldNotSupported.
        /// </summary>
        protected abstract void AddEmailFromTargetField(EntityList<MailContact> ret, string p_targetField, string p_fieldValue);

        /// <summary>
        /// GetRecipientOwners calls this for TargetField recipients, and the company code it
        /// returns becomes an owner of type "2".
        /// </summary>
        protected abstract string GetCompanyCodeFromTargetField(string p_targetField, string p_fieldValue);

        /// <summary>
        /// The task owners of every recipient.
        /// </summary>
        protected CustomListDataContract<OwnerCreateDataContract> getInternalRecipients(RecipientOwnerCUDListDataContract recipients, string loggedComp, EntityList<EventRaisedParameter> parameters)
        {
            // Flattens the owners of all recipients in recipient order. In the base
            // GetRecipientOwners each recipient gives one owner or none, so [User u1, literal x@y,
            // LoggedCompany] with owner C gives (u1,"0") and then (C,"2").
            return new CustomListDataContract<OwnerCreateDataContract>
            {
                Items = new CustomList<OwnerCreateDataContract>(recipients.ExistingEntities.Items.SelectMany(p_recipient => GetRecipientOwners(p_recipient, loggedComp, parameters)))
            };
        }

        /// <summary>
        /// Owner types: "0" a user, "2" a company. A kind that names no owner gives none.
        /// </summary>
        protected virtual IEnumerable<OwnerCreateDataContract> GetRecipientOwners(RecipientOwnerUpdateDataContract p_recipient, string p_loggedCompany, EntityList<EventRaisedParameter> p_parameters)
        {
            switch (p_recipient.OwnerType)
            {
                case "User":
                    return CreateOwners(p_recipient.Code, "0");
                case "LoggedCompany":
                    return CreateOwners(p_loggedCompany, "2");
                case "UserFromArgument":
                    // Here and in the two cases below, a parameter missing from the event still
                    // yields an owner, only with a null Code.
                    return CreateOwners(getValueFromParameter(p_parameters, p_recipient.Code), "0");
                case "CompanyFromArgument":
                    return CreateOwners(getValueFromParameter(p_parameters, p_recipient.Code), "2");
                case "TargetField":
                    return CreateOwners(GetCompanyCodeFromTargetField(p_recipient.Code, getValueFromParameter(p_parameters, p_recipient.Code)), "2");
                default:
                    // This differs from getMailRecipients, which mails any other kind as a literal
                    // address.
                    return new OwnerCreateDataContract[0];
            }
        }

        /// <summary>
        /// Wraps one owner in an array so that every switch branch returns the same type as the
        /// empty default. Overrides can return several owners instead.
        /// </summary>
        protected IEnumerable<OwnerCreateDataContract> CreateOwners(string p_code, string p_ownerType)
        {
            return new OwnerCreateDataContract[] { CreateOwner(p_code, p_ownerType) };
        }

        protected OwnerCreateDataContract CreateOwner(string p_code, string p_ownerType)
        {
            return new OwnerCreateDataContract { Code = p_code, OwnerType = p_ownerType };
        }

        /// <summary>
        /// Each {ParameterCode} in the text becomes that parameter's value.
        /// </summary>
        protected string replaceValues(string p_text, EventRaised p_event)
        {
            if (p_text != null && p_event.ParameterValues != null)
            {
                foreach (EventRaisedParameter parameter in p_event.ParameterValues)
                {
                    // Parameters are applied in list order, so a value holding another placeholder
                    // is replaced by a later parameter. With A = "{B}" followed by B = "z", the
                    // text "{A}" ends as "z". A null value removes the placeholder, and a
                    // placeholder with no matching parameter stays as written.
                    p_text = p_text.Replace("{" + parameter.ParameterCode + "}", parameter.ParameterValue);
                }
            }

            return p_text;
        }

        protected string getValueFromParameter(EntityList<EventRaisedParameter> parameters, string p_parameterCode)
        {
            // Codes are compared exactly and case-sensitively, and with duplicate codes the first
            // one wins. A null list or no match gives null.
            EventRaisedParameter parameter = parameters == null ? null : parameters.FirstOrDefault(p_parameter => p_parameter.ParameterCode == p_parameterCode);
            return parameter == null ? null : parameter.ParameterValue;
        }

        protected string GetCompanyCodeFromUserCode(string p_userCode)
        {
            // Asks the users service about this one user. The company code comes from the first
            // row, or is null when the user is not found.
            CustomList<GetContactsFromUsersQueryResultSetDataContract> userContacts = getUserContacts(new StringListDataRecord(new string[] { p_userCode }));
            return userContacts != null && userContacts.Count > 0 ? userContacts[0].CompanyCode : null;
        }

        protected CustomList<GetContactsFromUsersQueryResultSetDataContract> getUserContacts(StringListDataRecord userCodes)
        {
            using (UsersServiceClient svc = new UsersServiceClient())
            {
                // Built from CreateRequestMessageInfo, so the request is made for the owner of the
                // event held in m_event.
                GetContactsFromUsersRequestMessage request = new GetContactsFromUsersRequestMessage(CreateRequestMessageInfo());
                request.QueryParameters = new GetContactsFromUsersQueryParametersDataContract();
                request.QueryParameters.UserCodes = userCodes;
                GetContactsFromUsersResponseMessage response = svc.GetContactsFromUsers(request);
                // A null QueryResult becomes null, and callers check for that before use.
                return response.QueryResult != null ? response.QueryResult.Items : null;
            }
        }

        protected GetContactsFromCompaniesQueryResultSetDataContract getCompanyContact(string companyCode)
        {
            using (CompaniesServiceClient svc = new CompaniesServiceClient())
            {
                GetContactsFromCompaniesRequestMessage request = new GetContactsFromCompaniesRequestMessage(CreateRequestMessageInfo());
                request.QueryParameters = new GetContactsFromCompaniesQueryParametersDataContract();
                request.QueryParameters.CompanyCodes = new StringListDataRecord(new string[] { companyCode });
                GetContactsFromCompaniesResponseMessage response = svc.GetContactsFromCompanies(request);
                // Only one company code is asked for, so only the first row is taken. A null
                // QueryResult gives null.
                return response.QueryResult != null ? response.QueryResult.Items[0] : null;
            }
        }

        /// <summary>
        /// Adds each non-blank address of a ';'-separated list.
        /// </summary>
        protected void addEmailContacts(EntityList<MailContact> ret, string p_addresses)
        {
            // Each part becomes a MailContact with only Address set. Nothing checks the address
            // format or removes repeats.
            ret.AddRange(splitContacts(p_addresses).Select(p_address => new MailContact { Address = p_address }));
        }

        /// <summary>
        /// Adds each non-blank number of a ';'-separated list.
        /// </summary>
        protected void addSMSContacts(List<string> ret, string p_numbers)
        {
            ret.AddRange(splitContacts(p_numbers));
        }

        private static IEnumerable<string> splitContacts(string p_contacts)
        {
            // Null is read as empty. Example: " a@x ; ;b@y" gives "a@x" and "b@y", because the
            // parts are trimmed and the empty one is dropped. The sequence is lazy and runs when
            // AddRange enumerates it.
            return (p_contacts ?? string.Empty).Split(';').Select(p_contact => p_contact.Trim()).Where(p_contact => p_contact.Length > 0);
        }

        /// <summary>
        /// Requests are made under the system application and user, for the company that raised the
        /// event being dispatched.
        /// </summary>
        protected RequestMessageInfo CreateRequestMessageInfo()
        {
            // CompanyCode is null until the first event is deserialized. After that it keeps the
            // owner of the last event, even between passes.
            return new RequestMessageInfo
            {
                ApplicationName = CommonSettings.ApplicationName,
                CompanyCode = m_event == null ? null : m_event.Owner,
                UserCode = CommonSettings.SystemUserCode
            };
        }

        /// <summary>
        /// Returns the exception instead of throwing it, so a caller can write throw
        /// CreateTargetFieldNotSupported(...) where the compiler must see the method end, such as
        /// in a method that returns a value.
        /// </summary>
        protected NotSupportedException CreateTargetFieldNotSupported(string p_targetField)
        {
            return new NotSupportedException(string.Format("Target field '{0}' is not supported", p_targetField));
        }

        protected void ThrowTargetFieldNotSupported(string p_targetField)
        {
            // Suits statement use, where nothing has to be returned after the call.
            throw CreateTargetFieldNotSupported(p_targetField);
        }
    }
}

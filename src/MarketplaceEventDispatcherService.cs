/*
 * Resolves recipients for raised marketplace events and turns task subscriptions into user tasks
 * on the tendering service. SendEventSubscription takes SendTask subscriptions, builds one task
 * per internal recipient and submits them all in one request, and passes every other job type to
 * the base dispatcher. The overrides GetRecipientOwners, getSMSRecipients, AddEmailFromTargetField
 * and GetCompanyCodeFromTargetField expand business units, teams, roles, "MyCompanies" and
 * "MyGroups" recipients into owners, mobile numbers, mail contacts or company codes. Each lookup
 * opens its own service client in a using block, so calls share no connection state. Requests
 * carry either CreateRequestMessageInfo or an info built from the system application, company and
 * user in CommonSettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.EntitiesBase;
using Fenlalio.CommonLibrary.Helpers;
using Fenlalio.CommonLibrary.SOA;
using Fenlalio.CommonLibrary.Services.Contracts.Common;
using Fenlalio.CommonLibrary.Services.Contracts.Communications;
using AlneDex.CommonBusiness.EventDispatcherServiceBase;
using AlneDex.CommonBusiness.Services.Contracts.Events;
using AlneDex.CommonBusiness.Services.Contracts.Workflow;
using AlneDex.Services.Community.Contracts.Companies;
using AlneDex.Services.Community.Contracts.Users;
using AlneDex.Services.Marketplace.Contracts.ProcedureTeams;
using AlneDex.Services.Marketplace.Contracts.Tendering;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.CommonLibrary.Entities.Events;
using AlneDex.Services.Marketplace.Contracts.Businessunits;
using AlneDex.Services.Marketplace.Contracts.References;
using AlneDex.Services.Marketplace.Contracts.Reference;



namespace AlneDex.WindowsServices.EventDispatcher
{
    /// <summary>
    /// Event dispatcher that extends the base dispatcher with marketplace recipient kinds and task
    /// creation; apart from the designer container it holds no state of its own.
    /// </summary>
    public class MarketplaceEventDispatcherService : EventDispatcherBase
    {
        //------------------------------
        // COMPONENTS

        public MarketplaceEventDispatcherService()
        {
            // InitializeComponent sets ServiceName, which ServiceBase needs before the service can
            // run.
            InitializeComponent();
        }

        #region Designer generated code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The container is released only on an explicit Dispose. The base call runs on both
            // paths so ServiceBase can release its own resources.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "MarketplaceEventDispatcherService";
        }

        #endregion

        /// <summary>
        /// Routes SendTask subscriptions to task creation and returns early so that the base
        /// dispatcher does not handle them as well. Every other job type goes to the base
        /// implementation unchanged.
        /// </summary>
        protected override void SendEventSubscription(EventRaised p_event, EventSubscriptionDataContract p_subscription)
        {
            if (p_subscription.JobType == EventSubscriptionJobTypeDataContract.SendTask)
            {
                SendCreateTaskSubscription(p_event, p_subscription);
                return;
            }


            base.SendEventSubscription(p_event, p_subscription);
        }

        private void SendCreateTaskSubscription(EventRaised p_event, EventSubscriptionDataContract p_subscription)
        {
            // Expands the subscription's recipients into owners, using the event owner and
            // parameters. One task is built for each owner, so an empty owner list still sends a
            // request, with no tasks in it.
            CustomListDataContract<OwnerCreateDataContract> internalRecipients = getInternalRecipients(p_subscription.Recipients, p_event.Owner, p_event.ParameterValues);
            CustomList<UserTaskCreateDataContract> taskList = new CustomList<UserTaskCreateDataContract>();
            replaceValues(p_subscription.MessageSubject, p_event);

            foreach (OwnerCreateDataContract owner in internalRecipients.Items)
            {
                UserTaskCreateDataContract task = new UserTaskCreateDataContract();
                // Each task gets a fresh GUID string as its code, so dispatching the same event
                // again produces new task codes.
                task.TaskCode = Guid.NewGuid().ToString();
                task.Description = p_subscription.TaskTemplate.Description;
                task.OwnerCode = owner.Code;
                task.OwnerType = owner.OwnerType;
                // OwnerCompanyCode depends on the owner type code. "0" looks the code up as a
                // user, "1" resolves it as a business unit, and "2" uses the code directly as the
                // company code. Any other type leaves OwnerCompanyCode unset. A blank code with
                // type "1" makes GetCompanyCodeFromBusinessUnit throw, which aborts the whole
                // subscription before any task is sent.
                switch (owner.OwnerType)
                {
                    case "0":
                        task.OwnerCompanyCode = GetCompanyCodeFromUserCode(owner.Code);
                        break;
                    case "1":
                        task.OwnerCompanyCode = GetCompanyCodeFromBusinessUnit(owner.Code);
                        break;
                    case "2":
                        task.OwnerCompanyCode = owner.Code;
                        break;
                }

                // The limit date counts from the moment of dispatch in UTC. For example,
                // DaysToLimitDate 3 on an event dispatched at 10:00 UTC gives 10:00 UTC three days
                // later. With no value, no limit date is set here.
                if (p_subscription.TaskTemplate.DaysToLimitDate != null)
                {
                    //date created + days selected
                    task.LimitDate = DateTime.UtcNow.AddDays(p_subscription.TaskTemplate.DaysToLimitDate.Value);
                }
                // Template enums are converted to the tendering contract enums by name through
                // ToString and Enum.Parse, so both enums must share member names. A name missing
                // from the target enum makes Enum.Parse throw ArgumentException. A null template
                // value leaves the task field at its default; the same holds for TaskType,
                // Priority and ReminderPeriod below.
                if (p_subscription.TaskTemplate.TaskRelatedTo != null)
                    task.TaskRelatedTo = (AlneDex.Services.Marketplace.Contracts.Tendering.TaskRelatedToDataContract)Enum.Parse(typeof(AlneDex.Services.Marketplace.Contracts.Tendering.TaskRelatedToDataContract), p_subscription.TaskTemplate.TaskRelatedTo.Value.ToString());
                task.Url = p_subscription.TaskTemplate.Url;
                task.Subject = p_subscription.TaskTemplate.Subject;
                // Editor type Editor, state Started, non-recurrent and no notification e-mail are
                // fixed for every task. Only SendReminder and the optional fields come from the
                // template.
                task.EditorType = EditorTypeDataContract.Editor;
                if (p_subscription.TaskTemplate.TaskType != null)
                    task.TaskType = (AlneDex.Services.Marketplace.Contracts.Tendering.UserTaskTypeDataContract)Enum.Parse(typeof(AlneDex.Services.Marketplace.Contracts.Tendering.UserTaskTypeDataContract), p_subscription.TaskTemplate.TaskType.Value.ToString());
                task.State = UserTaskStateDataContract.Started;
                if (p_subscription.TaskTemplate.Priority != null)
                    task.Priority = (AlneDex.Services.Marketplace.Contracts.Tendering.TaskPriorityDataContract)Enum.Parse(typeof(AlneDex.Services.Marketplace.Contracts.Tendering.TaskPriorityDataContract), p_subscription.TaskTemplate.Priority.Value.ToString());
                task.RecurrentTask = false;
                task.SendReminder = p_subscription.TaskTemplate.SendReminder;
                task.SendNotificationEmail = false;
                if (p_subscription.TaskTemplate.ReminderPeriod != null)
                    task.ReminderPeriod = (AlneDex.Services.Marketplace.Contracts.Tendering.ReminderPeriodsDataContract)Enum.Parse(typeof(AlneDex.Services.Marketplace.Contracts.Tendering.ReminderPeriodsDataContract), p_subscription.TaskTemplate.ReminderPeriod.Value.ToString());

                // Only the first event parameter becomes the related object key, and later
                // parameters are ignored. An event without parameters leaves the key unset.
                if (p_event.ParameterValues != null && p_event.ParameterValues.Count > 0)
                {
                    task.RelatedToObjectKey = p_event.ParameterValues[0].ParameterValue;
                }

                taskList.Add(task);
            }

            // All tasks go out in a single CUDUserTask call under the system identity from
            // CommonSettings. The response is not read, so a failure shows up only as an exception
            // from the client.
            using (TenderingServiceClient svc = new TenderingServiceClient())
            {
                CUDUserTaskRequestMessage request = new CUDUserTaskRequestMessage(new RequestMessageInfo()
                {
                    ApplicationName = CommonSettings.ApplicationName,
                    CompanyCode = CommonSettings.SystemCompanyCode,
                    UserCode = CommonSettings.SystemUserCode
                });
                request.EntitiesToCreate = new CustomListDataContract<UserTaskCreateDataContract>();
                request.EntitiesToCreate.Items = taskList;
                svc.CUDUserTask(request);
            }
        }

        /// <summary>
        /// Adds three marketplace recipient kinds before falling back to the base resolution.
        /// "BusinessUnit" becomes owners of type "1" built from the recipient code. "MyCompanies"
        /// and "MyGroups" treat the recipient code as a user code and expand it through the
        /// references and business units services.
        /// </summary>
        protected override IEnumerable<OwnerCreateDataContract> GetRecipientOwners(RecipientOwnerUpdateDataContract p_recipient, string p_loggedCompany, EntityList<EventRaisedParameter> p_parameters)
        {
            switch (p_recipient.OwnerType)
            {
                case "BusinessUnit":
                    return CreateOwners(p_recipient.Code, "1");
                case "MyCompanies":
                    return GetMyCompaniesOwners(p_recipient.Code);
                case "MyGroups":
                    return GetMyGroupsOwners(p_recipient.Code);
                default:
                    return base.GetRecipientOwners(p_recipient, p_loggedCompany, p_parameters);
            }
        }

        /// <summary>
        /// Maps each contact of the user's business units to an owner of type "1", keyed by the
        /// contact UID. The Select is deferred, so CreateOwner runs only when the caller enumerates
        /// the result, and again on each enumeration. A null or empty result gives an empty array,
        /// not null.
        /// </summary>
        private IEnumerable<OwnerCreateDataContract> GetMyGroupsOwners(string p_userCode)
        {
            CustomList<AlneDex.Services.Marketplace.Contracts.Businessunits.GetContactsFromUserBUQueryResultSetDataContract> myGroupsContacts = getMyGroupsContacts(p_userCode);

            if (myGroupsContacts != null && myGroupsContacts.Count > 0)
            {
                return myGroupsContacts.Select(p_groupContact => CreateOwner(p_groupContact.UID, "1"));
            }
            else
            {
                return new OwnerCreateDataContract[0];
            }
        }

        /// <summary>
        /// Works like GetMyGroupsOwners, except that each of the user's company keys becomes an
        /// owner of type "2", the type SendCreateTaskSubscription uses directly as the company
        /// code.
        /// </summary>
        private IEnumerable<OwnerCreateDataContract> GetMyCompaniesOwners(string p_userCode)
        {
            CustomList<UserKeyDataContract> myCompaniesKeys = getMyCompaniesKeys(p_userCode);

            if (myCompaniesKeys != null && myCompaniesKeys.Count > 0)
            {
                return myCompaniesKeys.Select(p_companyKey => CreateOwner(p_companyKey.Key, "2"));
            }
            else
            {
                return new OwnerCreateDataContract[0];
            }
        }

        /// <summary>
        /// Collects mobile numbers for SMS. MyCompanies, LoggedCompany, MyGroups and
        /// CompanyFromArgument recipients are looked up inside the loop, one recipient at a time.
        /// User, UserFromArgument and BusinessUnit codes are gathered and resolved afterwards, with
        /// at most one call per kind. Numbers are appended in that order: loop lookups first, then
        /// business unit contacts, then user contacts.
        /// </summary>
        protected override List<string> getSMSRecipients(RecipientOwnerCUDListDataContract recipients, string loggedComp, EntityList<EventRaisedParameter> parameters)
        {
            List<string> ret = new List<string>();
            StringListDataRecord businessUnitList = new StringListDataRecord();
            StringListDataRecord userList = new StringListDataRecord();

            // Only ExistingEntities of the recipient list are read. OwnerType comparisons are
            // ordinal and case-sensitive.
            foreach (RecipientOwnerUpdateDataContract recipient in recipients.ExistingEntities.Items)
            {

                if (recipient.OwnerType.Equals("User"))
                {
                    userList.Add(recipient.Code);
                }
                else if (recipient.OwnerType.Equals("MyCompanies"))
                {
                    // MyCompanies treats the recipient code as a user code and adds the mobile of
                    // each contact of that user's companies.
                    var myCompaniesContact = getMyCompaniesContact(recipient.Code);
                    if (myCompaniesContact != null)
                    {
                        foreach (GetContactsFromCompaniesQueryResultSetDataContract contact in myCompaniesContact)
                        {
                            addSMSContacts(ret, contact.Mobile);
                        }
                    }
                }
                else if (recipient.OwnerType.Equals("LoggedCompany"))
                {
                    // LoggedCompany uses the company passed in by the caller, not the recipient
                    // code.
                    var companyContact = getCompanyContact(loggedComp);
                    if (companyContact != null)
                    {
                        addSMSContacts(ret, companyContact.Mobile);
                    }
                }
                else if (recipient.OwnerType.Equals("MyGroups"))
                {
                    // MyGroups treats the recipient code as a user code and adds the mobile of
                    // each contact of that user's business units.
                    var myGroupsContacts = getMyGroupsContacts(recipient.Code);
                    if (myGroupsContacts != null)
                    {
                        foreach (var contact in myGroupsContacts)
                        {
                            addSMSContacts(ret, contact.Mobile);
                        }
                    }
                }
                else if (recipient.OwnerType.Equals("BusinessUnit"))
                {
                    businessUnitList.Add(recipient.Code);
                }
                else if (recipient.OwnerType.Equals("CompanyFromArgument"))
                {
                    //O código vem em parameters
                    string targetCompanyCode = getValueFromParameter(parameters, recipient.Code);
                    // The recipient code names an event parameter, whose value is read through
                    // getValueFromParameter and looked up as a company. A null contact adds
                    // nothing.
                    var companyContact = getCompanyContact(targetCompanyCode);
                    if (companyContact != null)
                    {
                        addSMSContacts(ret, companyContact.Mobile);
                    }
                }
                else if (recipient.OwnerType.Equals("UserFromArgument"))
                {
                    //O código vem em parameters
                    string targetUserCode = getValueFromParameter(parameters, recipient.Code);

                    // The user code read from the parameter joins the batched user lookup, just
                    // like a plain User recipient.
                    userList.Add(targetUserCode);
                }
                else
                {
                    // Any unrecognised owner type is taken as a literal number: the recipient code
                    // itself is handed to addSMSContacts.
                    addSMSContacts(ret, recipient.Code);
                }
            }

            CustomList<AlneDex.Services.Marketplace.Contracts.Businessunits.GetContactsFromBUQueryResultSetDataContract> buList;

            // Each batch lookup is skipped when its list is empty, so recipient lists without
            // business units or users make no such service call.
            if (businessUnitList.Count > 0)
            {
                buList = getBUContacts(businessUnitList);
                if (buList != null)
                {
                    foreach (var user in buList)
                    {
                        addSMSContacts(ret, user.Mobile);
                    }
                }
            }

            if (userList.Count > 0)
            {
                var userContacts = getUserContacts(userList);
                if (userContacts != null)
                {
                    foreach (GetContactsFromUsersQueryResultSetDataContract contact in userContacts)
                    {
                        addSMSContacts(ret, contact.Mobile);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Adds mail contacts for a target field. Business units, teams and roles are resolved
        /// through the marketplace services, and any other field name goes to
        /// ThrowTargetFieldNotSupported.
        /// </summary>
        protected override void AddEmailFromTargetField(EntityList<MailContact> ret, string p_targetField, string p_fieldValue)
        {
            switch (p_targetField)
            {
                case "BusinessUnit":
                    AddEmailFromBusinessUnit(ret, p_fieldValue);
                    break;
                case "Team":
                    AddEmailFromTeam(ret, p_fieldValue);
                    break;
                case "Role":
                    AddEmailFromRole(ret, p_fieldValue);
                    break;
                default:
                    ThrowTargetFieldNotSupported(p_targetField);
                    break;
            }
        }

        /// <summary>
        /// Resolves a role to the members of its users group, loads those members' user contacts
        /// and adds each e-mail. A blank role code throws ArgumentNullException. A missing or empty
        /// member list only logs a warning and adds nothing.
        /// </summary>
        private void AddEmailFromRole(EntityList<MailContact> ret, string p_roleCode)
        {
            if (string.IsNullOrWhiteSpace(p_roleCode))
            {
                throw new ArgumentNullException("p_roleCode", "Role unique identifier cannot be empty");
            }

            // response is declared outside the using block so that it can be read after the client
            // has been disposed.
            GetUsersGroupMembersByUsersGroupRoleUniqueIdentifierResponseMessage response = null;
            CustomList<GetContactsFromUsersQueryResultSetDataContract> userContacts = null;

            using (ProcedureTeamsServiceClient svc = new ProcedureTeamsServiceClient())
            {
                GetUsersGroupMembersByUsersGroupRoleUniqueIdentifierRequestMessage request = new GetUsersGroupMembersByUsersGroupRoleUniqueIdentifierRequestMessage(CreateRequestMessageInfo());
                request.UniqueIdentifier = p_roleCode;

                response = svc.GetUsersGroupMembersByUsersGroupRoleUniqueIdentifier(request);
            }

            if (response != null && response.QueryResult != null && response.QueryResult.Count > 0)
            {
                // Member codes go to getUserContacts in one batch, and each returned contact's
                // Email is passed to addEmailContacts unchanged.
                userContacts = getUserContacts(new StringListDataRecord(from p_teamMemberResponse in response.QueryResult.Items
                                                                        select p_teamMemberResponse.MemberCode));

                if (userContacts != null)
                {
                    foreach (GetContactsFromUsersQueryResultSetDataContract contact in userContacts)
                    {
                        addEmailContacts(ret, contact.Email);
                    }
                }
            }
            else
            {
                LogHelper.Instance.Warn(string.Format("Could not load team members for team with unique identifier '{0}'", p_roleCode));
            }
        }

        /// <summary>
        /// Follows the same flow as AddEmailFromRole, but fetches members by the users group
        /// identifier instead of the role identifier.
        /// </summary>
        private void AddEmailFromTeam(EntityList<MailContact> ret, string p_teamCode)
        {
            if(string.IsNullOrWhiteSpace(p_teamCode))
            {
                throw new ArgumentNullException("p_teamCode", "Team unique identifier cannot be empty");
            }

            GetUsersGroupMembersByUsersGroupUniqueIdentifierResponseMessage response = null;
            CustomList<GetContactsFromUsersQueryResultSetDataContract> userContacts = null;

            using (ProcedureTeamsServiceClient svc = new ProcedureTeamsServiceClient())
            {
                GetUsersGroupMembersByUsersGroupUniqueIdentifierRequestMessage request = new GetUsersGroupMembersByUsersGroupUniqueIdentifierRequestMessage(CreateRequestMessageInfo());
                request.UniqueIdentifier = p_teamCode;

                response = svc.GetUsersGroupMembersByUsersGroupUniqueIdentifier(request);
            }

            if (response != null && response.QueryResult != null && response.QueryResult.Count > 0)
            {
                userContacts = getUserContacts(new StringListDataRecord(from p_teamMemberResponse in response.QueryResult.Items
                                                                        select p_teamMemberResponse.MemberCode));

                if (userContacts != null)
                {
                    foreach (GetContactsFromUsersQueryResultSetDataContract contact in userContacts)
                    {
                        addEmailContacts(ret, contact.Email);
                    }
                }
            }
            else
            {
                LogHelper.Instance.Warn(string.Format("Could not load team members for team with unique identifier '{0}'", p_teamCode));
            }
        }


        /// <summary>
        /// Adds the business unit's own contact e-mail, if it is set, and then the e-mails of its
        /// users. The user query runs only when the unit itself was found. A missing unit logs a
        /// warning and adds nothing. A blank identifier throws ArgumentNullException.
        /// </summary>
        private void AddEmailFromBusinessUnit(EntityList<MailContact> ret, string p_businessUnitUniqueIdentifier)
        {
            if(string.IsNullOrWhiteSpace(p_businessUnitUniqueIdentifier))
            {
                throw new ArgumentNullException("p_businessUnitUniqueIdentifier", "Business Unit unique identifier cannot be empty");
            }

            string[] userContactCodes = null;
            
            GetBusinessUnitByUniqueIdResponseMessage response = null;
            BusinessUnitDataContract businessUnit = null;
            CustomList<GetContactsFromUsersQueryResultSetDataContract> userContacts = null;

            using (BusinessunitsServiceClient svc = new BusinessunitsServiceClient())
            {
                GetBusinessUnitByUniqueIdRequestMessage request = new GetBusinessUnitByUniqueIdRequestMessage(CreateRequestMessageInfo());
                request.UniqueIdentifier = p_businessUnitUniqueIdentifier;

                response = svc.GetBusinessUnitByUniqueId(request);
            }

            if(response != null && response.QueryResult != null)
            {
                businessUnit = response.QueryResult;

                if(businessUnit.Contact != null && !string.IsNullOrWhiteSpace(businessUnit.Contact.EmailAddress))
                {
                    addEmailContacts(ret, businessUnit.Contact.EmailAddress);
                }

                // User codes come from a separate recursive query keyed by the same unit
                // identifier, not from the unit record just loaded.
                userContactCodes = GetBusinessUserContacts(p_businessUnitUniqueIdentifier);

                if(userContactCodes != null && userContactCodes.Length > 0)
                {
                    userContacts = getUserContacts(new StringListDataRecord(userContactCodes));

                    if(userContacts != null)
                    {
                        foreach (GetContactsFromUsersQueryResultSetDataContract contact in userContacts)
                        {
                            // Blank e-mails are skipped, so no empty address reaches
                            // addEmailContacts.
                            if(!string.IsNullOrWhiteSpace(contact.Email))
                            {
                                addEmailContacts(ret, contact.Email);
                            }
                        }
                    }
                }
            }
            else
            {
                LogHelper.Instance.Warn(string.Format("Could not load business unit with unique identifier '{0}'", p_businessUnitUniqueIdentifier));
            }
        }

        /// <summary>
        /// Returns the user codes from the recursive business unit users query for a single parent
        /// unit. A null response, a null result or zero rows give an empty array, never null.
        /// </summary>
        private string[] GetBusinessUserContacts(string p_businessUnitUniqueIdentifier)
        {
            GetBusinessUnitsUsersRecursiveResponseMessage response = null;

            using (BusinessunitsServiceClient svc = new BusinessunitsServiceClient())
            {
                GetBusinessUnitsUsersRecursiveRequestMessage request = new GetBusinessUnitsUsersRecursiveRequestMessage(CreateRequestMessageInfo());
                request.ParentBusinessUnitCodes = new StringListDataRecord(new string[] { p_businessUnitUniqueIdentifier });

                response = svc.GetBusinessUnitsUsersRecursive(request);
            }

            if(response == null || response.QueryResult == null || response.QueryResult.Count <= 0)
            {
                return new String[0];
            }
            else
            {
                return (from p_result in response.QueryResult.Items 
                        select p_result.UserCode).ToArray();
            }
        }

        /// <summary>
        /// Resolves the owning company code for a target field value. Unlike
        /// AddEmailFromTargetField, the default branch throws the exception returned by
        /// CreateTargetFieldNotSupported, which also gives the compiler a path that needs no return
        /// value.
        /// </summary>
        protected override string GetCompanyCodeFromTargetField(string p_targetField, string p_fieldValue)
        {
            switch (p_targetField)
            {
                case "BusinessUnit":
                    return GetCompanyCodeFromBusinessUnit(p_fieldValue);
                case "Team":
                    return GetCompanyCodeFromTeam(p_fieldValue);
                case "Role":
                    return GetCompanyCodeFromRole(p_fieldValue);
                default:
                    throw CreateTargetFieldNotSupported(p_targetField);
            }
        }

        /// <summary>
        /// Looks up the owner company of a users group role. Blank input throws ArgumentException.
        /// A role that is not found logs a warning and returns null, so callers must handle a null
        /// company code.
        /// </summary>
        private string GetCompanyCodeFromRole(string p_roleUniqueIdentifier)
        {
            if(string.IsNullOrWhiteSpace(p_roleUniqueIdentifier))
            {
                throw new ArgumentException("String cannot be null or white space", "p_roleUniqueIdentifier");
            }

            GetUsersGroupRoleOwnerCompanyCodeResponseMessage response = null;

            using(ProcedureTeamsServiceClient svc = new ProcedureTeamsServiceClient())
            {
                GetUsersGroupRoleOwnerCompanyCodeRequestMessage request = new GetUsersGroupRoleOwnerCompanyCodeRequestMessage(CreateRequestMessageInfo());
                request.UniqueIdentifier = p_roleUniqueIdentifier;

                response = svc.GetUsersGroupRoleOwnerCompanyCode(request);
            }

            if(response != null && response.QueryResult != null)
            {
                return response.QueryResult.OwnerCompanyCode;
            }
            else
            {
                LogHelper.Instance.Warn(string.Format("GetCompanyCodeFromRole : Could not load role with unique identifier '{0}'", p_roleUniqueIdentifier));
                return null;
            }
        }

        /// <summary>
        /// Has the same contract as GetCompanyCodeFromRole, applied to a users group: blank input
        /// throws, and a group that is not found returns null with a warning.
        /// </summary>
        private string GetCompanyCodeFromTeam(string p_teamUniqueIdentifier)
        {
            if(string.IsNullOrWhiteSpace(p_teamUniqueIdentifier))
            {
                throw new ArgumentException("String cannot be null or white space", "p_teamUniqueIdentifier");
            }

            GetUsersGroupOwnerCompanyCodeResponseMessage response = null;

            using(ProcedureTeamsServiceClient svc = new ProcedureTeamsServiceClient())
            {
                GetUsersGroupOwnerCompanyCodeRequestMessage request = new GetUsersGroupOwnerCompanyCodeRequestMessage(CreateRequestMessageInfo());
                request.UniqueIdentifier = p_teamUniqueIdentifier;

                response = svc.GetUsersGroupOwnerCompanyCode(request);
            }

            if(response != null && response.QueryResult != null)
            {
                return response.QueryResult.OwnerCompanyCode;
            }
            else
            {
                LogHelper.Instance.Warn(string.Format("GetCompanyCodeFromTeam : Could not load team with unique identifier '{0}'", p_teamUniqueIdentifier));
                return null;
            }
        }

        /// <summary>
        /// Returns the unit's ParentCompanyCode; SendCreateTaskSubscription also calls it for
        /// owners of type "1". Blank input throws ArgumentException. A unit that is not found logs
        /// a warning and returns null.
        /// </summary>
        private string GetCompanyCodeFromBusinessUnit(string p_businessUnitUniqueIdentifier)
        {
            if(string.IsNullOrWhiteSpace(p_businessUnitUniqueIdentifier))
            {
                throw new ArgumentException("String cannot be null or white space", "p_businessUnitUniqueIdentifier");
            }

            GetBusinessUnitByUniqueIdResponseMessage response = null;

            using(BusinessunitsServiceClient svc = new BusinessunitsServiceClient())
            {
                GetBusinessUnitByUniqueIdRequestMessage request = new GetBusinessUnitByUniqueIdRequestMessage(CreateRequestMessageInfo());
                request.UniqueIdentifier = p_businessUnitUniqueIdentifier;

                response = svc.GetBusinessUnitByUniqueId(request);
            }

            if (response != null && response.QueryResult != null)
            {
                return response.QueryResult.ParentCompanyCode;
            }
            else
            {
                LogHelper.Instance.Warn(string.Format("GetCompanyCodeFromBusinessUnit : Could not load business unit with unique identifier '{0}'", p_businessUnitUniqueIdentifier));
                return null;
            }
        }

        /// <summary>
        /// Fetches the user's company keys from the references service under the system identity. A
        /// null QueryResult yields null rather than an empty list, so callers check for null before
        /// counting.
        /// </summary>
        private CustomList<UserKeyDataContract> getMyCompaniesKeys(string userCode)
        {
            using (ReferencesServiceClient refSrv = new ReferencesServiceClient())
            {
                GetUserKeysFromUserCodeRequestMessage userKeyMessage = new GetUserKeysFromUserCodeRequestMessage(new RequestMessageInfo
                                                                                                                    {
                                                                                                                        ApplicationName = CommonSettings.ApplicationName,
                                                                                                                        CompanyCode = CommonSettings.SystemCompanyCode,
                                                                                                                        UserCode = CommonSettings.SystemUserCode
                                                                                                                    });
                userKeyMessage.QueryParameters = new GetUserKeysFromUserCodeQueryParametersDataContract();
                userKeyMessage.QueryParameters.UserCode = userCode;
                GetUserKeysFromUserCodeResponseMessage userKeyResponse = refSrv.GetUserKeysFromUserCode(userKeyMessage);
                return userKeyResponse.QueryResult != null ? userKeyResponse.QueryResult.Items : null;
            }
        }

        /// <summary>
        /// Turns the user's company keys into company codes and loads those companies' contacts in
        /// one call. When the user has no keys, the request is still sent with an empty code list.
        /// The result is null when the service returns no QueryResult.
        /// </summary>
        private CustomList<GetContactsFromCompaniesQueryResultSetDataContract> getMyCompaniesContact(string userCode)
        {
            CustomList<UserKeyDataContract> companyKeys = getMyCompaniesKeys(userCode);
            StringListDataRecord companyCodes = new StringListDataRecord();
            if (companyKeys != null)
            {
                foreach (UserKeyDataContract key in companyKeys)
                {
                    companyCodes.Add(key.Key);
                }
            }

            using (CompaniesServiceClient compSvc = new CompaniesServiceClient())
            {
                GetContactsFromCompaniesRequestMessage contactRequestMessage = new GetContactsFromCompaniesRequestMessage(CreateRequestMessageInfo());
                contactRequestMessage.QueryParameters = new GetContactsFromCompaniesQueryParametersDataContract();
                contactRequestMessage.QueryParameters.CompanyCodes = companyCodes;
                GetContactsFromCompaniesResponseMessage compContactResponse = compSvc.GetContactsFromCompanies(contactRequestMessage);
                return compContactResponse.QueryResult != null ? compContactResponse.QueryResult.Items : null;
            }
        }

        /// <summary>
        /// Loads the contacts of the business units linked to a user, under the system identity,
        /// and returns null on a null QueryResult. Both the SMS path and MyGroups owner resolution
        /// use it; for owners, each contact's UID becomes an owner.
        /// </summary>
        private CustomList<AlneDex.Services.Marketplace.Contracts.Businessunits.GetContactsFromUserBUQueryResultSetDataContract> getMyGroupsContacts(string userCode)
        {
            using (BusinessunitsServiceClient buSvc = new BusinessunitsServiceClient())
            {
                GetContactsFromUserBURequestMessage contactRequestMessage = new GetContactsFromUserBURequestMessage(new RequestMessageInfo
                {
                    ApplicationName = CommonSettings.ApplicationName,
                    CompanyCode = CommonSettings.SystemCompanyCode,
                    UserCode = CommonSettings.SystemUserCode
                });
                contactRequestMessage.QueryParameters = new GetContactsFromUserBUQueryParametersDataContract();
                contactRequestMessage.QueryParameters.UserCode = userCode;

                AlneDex.Services.Marketplace.Contracts.Businessunits.GetContactsFromUserBUResponseMessage contactsResponse = buSvc.GetContactsFromUserBU(contactRequestMessage);
                return contactsResponse.QueryResult != null ? contactsResponse.QueryResult.Items : null;
            }
        }

        /// <summary>
        /// Loads contacts for a batch of business unit identifiers in a single call;
        /// getSMSRecipients calls it only with a non-empty list. Returns null on a null
        /// QueryResult.
        /// </summary>
        private CustomList<AlneDex.Services.Marketplace.Contracts.Businessunits.GetContactsFromBUQueryResultSetDataContract> getBUContacts(StringListDataRecord buList)
        {
            using (BusinessunitsServiceClient buSvc = new BusinessunitsServiceClient())
            {
                GetContactsFromBURequestMessage contactRequestMessage = new GetContactsFromBURequestMessage(new RequestMessageInfo
                {
                    ApplicationName = CommonSettings.ApplicationName,
                    CompanyCode = CommonSettings.SystemCompanyCode,
                    UserCode = CommonSettings.SystemUserCode
                });
                contactRequestMessage.QueryParameters = new GetContactsFromBUQueryParametersDataContract();
                contactRequestMessage.QueryParameters.BusinessUnitsUID = buList;

                AlneDex.Services.Marketplace.Contracts.Businessunits.GetContactsFromBUResponseMessage contactsResponse = buSvc.GetContactsFromBU(contactRequestMessage);
                return contactsResponse.QueryResult != null ? contactsResponse.QueryResult.Items : null;
            }
        }
    }
}

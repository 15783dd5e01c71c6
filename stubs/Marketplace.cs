// Stand-in for the marketplace services (business units, procedure teams, references and tendering):
// their contracts and clients, looking up the data folder's services.xml; tendering writes the tasks
// it is asked to create to the outbox.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.SOA;
using Fenlalio.CommonLibrary.Services.Contracts.Common;
using AlneDex.Services.Marketplace.Contracts.Reference;
using Stubs;

namespace AlneDex.Services.Marketplace.Contracts.Businessunits
{
    public class BusinessUnitDataContract
    {
        public string UniqueIdentifier { get; set; }

        public string ParentCompanyCode { get; set; }

        public string ParentBusinessUnitCode { get; set; }

        public BusinessUnitContactDataContract Contact { get; set; }

        public StringListDataRecord UserCodes { get; set; }
    }

    public class BusinessUnitContactDataContract
    {
        public string EmailAddress { get; set; }

        public string Mobile { get; set; }
    }

    public class GetBusinessUnitByUniqueIdRequestMessage : UniqueIdentifierRequestMessage
    {
        public GetBusinessUnitByUniqueIdRequestMessage(RequestMessageInfo p_info) : base(p_info)
        {
        }
    }

    public class GetBusinessUnitByUniqueIdResponseMessage : ResponseMessage<BusinessUnitDataContract>
    {
    }

    public class GetBusinessUnitsUsersRecursiveRequestMessage : RequestMessage
    {
        public GetBusinessUnitsUsersRecursiveRequestMessage(RequestMessageInfo p_info) : base(p_info)
        {
        }

        public StringListDataRecord ParentBusinessUnitCodes { get; set; }
    }

    public class GetBusinessUnitsUsersRecursiveQueryResultSetDataContract
    {
        public string UserCode { get; set; }
    }

    public class GetBusinessUnitsUsersRecursiveResponseMessage : ResponseMessage<CustomListDataContract<GetBusinessUnitsUsersRecursiveQueryResultSetDataContract>>
    {
    }

    public class GetContactsFromUserBUQueryParametersDataContract
    {
        public string UserCode { get; set; }
    }

    public class GetContactsFromUserBURequestMessage : QueryRequestMessage<GetContactsFromUserBUQueryParametersDataContract>
    {
        public GetContactsFromUserBURequestMessage(RequestMessageInfo p_info) : base(p_info)
        {
        }
    }

    public class GetContactsFromUserBUQueryResultSetDataContract
    {
        public string UID { get; set; }

        public string Mobile { get; set; }
    }

    public class GetContactsFromUserBUResponseMessage : ResponseMessage<CustomListDataContract<GetContactsFromUserBUQueryResultSetDataContract>>
    {
    }

    public class GetContactsFromBUQueryParametersDataContract
    {
        public StringListDataRecord BusinessUnitsUID { get; set; }
    }

    public class GetContactsFromBURequestMessage : QueryRequestMessage<GetContactsFromBUQueryParametersDataContract>
    {
        public GetContactsFromBURequestMessage(RequestMessageInfo p_info) : base(p_info)
        {
        }
    }

    public class GetContactsFromBUQueryResultSetDataContract
    {
        public string Mobile { get; set; }
    }

    public class GetContactsFromBUResponseMessage : ResponseMessage<CustomListDataContract<GetContactsFromBUQueryResultSetDataContract>>
    {
    }

    public class BusinessunitsServiceClient : ServiceClient
    {
        public GetBusinessUnitByUniqueIdResponseMessage GetBusinessUnitByUniqueId(GetBusinessUnitByUniqueIdRequestMessage p_request)
        {
            return new GetBusinessUnitByUniqueIdResponseMessage { QueryResult = ServicesData.Load().BusinessUnits.FirstOrDefault(p_unit => p_unit.UniqueIdentifier == p_request.UniqueIdentifier) };
        }

        /// <summary>
        /// The users of the given units and of all the units below them.
        /// </summary>
        public GetBusinessUnitsUsersRecursiveResponseMessage GetBusinessUnitsUsersRecursive(GetBusinessUnitsUsersRecursiveRequestMessage p_request)
        {
            List<BusinessUnitDataContract> allUnits = ServicesData.Load().BusinessUnits;
            List<BusinessUnitDataContract> units = allUnits.Where(p_unit => p_request.ParentBusinessUnitCodes.Contains(p_unit.UniqueIdentifier)).ToList();
            for (int i = 0; i < units.Count; i++)
            {
                string parentCode = units[i].UniqueIdentifier;
                units.AddRange(allUnits.Where(p_unit => p_unit.ParentBusinessUnitCode == parentCode));
            }

            return new GetBusinessUnitsUsersRecursiveResponseMessage
            {
                QueryResult = ServicesData.ToResult(from p_unit in units
                                                    from p_userCode in p_unit.UserCodes
                                                    select new GetBusinessUnitsUsersRecursiveQueryResultSetDataContract { UserCode = p_userCode })
            };
        }

        /// <summary>
        /// The units the user belongs to, with the mobile of each unit's contact.
        /// </summary>
        public GetContactsFromUserBUResponseMessage GetContactsFromUserBU(GetContactsFromUserBURequestMessage p_request)
        {
            return new GetContactsFromUserBUResponseMessage
            {
                QueryResult = ServicesData.ToResult(from p_unit in ServicesData.Load().BusinessUnits
                                                    where p_unit.UserCodes.Contains(p_request.QueryParameters.UserCode)
                                                    select new GetContactsFromUserBUQueryResultSetDataContract { UID = p_unit.UniqueIdentifier, Mobile = p_unit.Contact.Mobile })
            };
        }

        /// <summary>
        /// The mobiles of the users of the given units.
        /// </summary>
        public GetContactsFromBUResponseMessage GetContactsFromBU(GetContactsFromBURequestMessage p_request)
        {
            ServicesData data = ServicesData.Load();
            return new GetContactsFromBUResponseMessage
            {
                QueryResult = ServicesData.ToResult(from p_unit in data.BusinessUnits
                                                    where p_request.QueryParameters.BusinessUnitsUID.Contains(p_unit.UniqueIdentifier)
                                                    from p_userCode in p_unit.UserCodes
                                                    join p_user in data.Users on p_userCode equals p_user.UserCode
                                                    select new GetContactsFromBUQueryResultSetDataContract { Mobile = p_user.Mobile })
            };
        }
    }
}

namespace AlneDex.Services.Marketplace.Contracts.ProcedureTeams
{
    /// <summary>
    /// A procedure team (users group) and the company that owns it.
    /// </summary>
    public class UsersGroupDataContract
    {
        public string UniqueIdentifier { get; set; }

        public string OwnerCompanyCode { get; set; }

        public CustomList<UsersGroupMemberDataContract> Members { get; set; }
    }

    public class UsersGroupMemberDataContract
    {
        public string MemberCode { get; set; }

        public string RoleUniqueIdentifier { get; set; }
    }

    public class GetUsersGroupMembersByUsersGroupUniqueIdentifierRequestMessage : UniqueIdentifierRequestMessage
    {
        public GetUsersGroupMembersByUsersGroupUniqueIdentifierRequestMessage(RequestMessageInfo p_info) : base(p_info)
        {
        }
    }

    public class GetUsersGroupMembersByUsersGroupUniqueIdentifierResponseMessage : ResponseMessage<CustomListDataContract<UsersGroupMemberDataContract>>
    {
    }

    public class GetUsersGroupMembersByUsersGroupRoleUniqueIdentifierRequestMessage : UniqueIdentifierRequestMessage
    {
        public GetUsersGroupMembersByUsersGroupRoleUniqueIdentifierRequestMessage(RequestMessageInfo p_info) : base(p_info)
        {
        }
    }

    public class GetUsersGroupMembersByUsersGroupRoleUniqueIdentifierResponseMessage : ResponseMessage<CustomListDataContract<UsersGroupMemberDataContract>>
    {
    }

    public class GetUsersGroupOwnerCompanyCodeRequestMessage : UniqueIdentifierRequestMessage
    {
        public GetUsersGroupOwnerCompanyCodeRequestMessage(RequestMessageInfo p_info) : base(p_info)
        {
        }
    }

    public class GetUsersGroupOwnerCompanyCodeResponseMessage : ResponseMessage<UsersGroupDataContract>
    {
    }

    public class GetUsersGroupRoleOwnerCompanyCodeRequestMessage : UniqueIdentifierRequestMessage
    {
        public GetUsersGroupRoleOwnerCompanyCodeRequestMessage(RequestMessageInfo p_info) : base(p_info)
        {
        }
    }

    public class GetUsersGroupRoleOwnerCompanyCodeResponseMessage : ResponseMessage<UsersGroupDataContract>
    {
    }

    public class ProcedureTeamsServiceClient : ServiceClient
    {
        public GetUsersGroupMembersByUsersGroupUniqueIdentifierResponseMessage GetUsersGroupMembersByUsersGroupUniqueIdentifier(GetUsersGroupMembersByUsersGroupUniqueIdentifierRequestMessage p_request)
        {
            UsersGroupDataContract team = GetTeam(p_request.UniqueIdentifier);
            return new GetUsersGroupMembersByUsersGroupUniqueIdentifierResponseMessage { QueryResult = team == null ? null : ServicesData.ToResult(team.Members) };
        }

        public GetUsersGroupMembersByUsersGroupRoleUniqueIdentifierResponseMessage GetUsersGroupMembersByUsersGroupRoleUniqueIdentifier(GetUsersGroupMembersByUsersGroupRoleUniqueIdentifierRequestMessage p_request)
        {
            return new GetUsersGroupMembersByUsersGroupRoleUniqueIdentifierResponseMessage
            {
                QueryResult = ServicesData.ToResult(ServicesData.Load().UsersGroups.SelectMany(p_team => p_team.Members).Where(p_member => p_member.RoleUniqueIdentifier == p_request.UniqueIdentifier))
            };
        }

        public GetUsersGroupOwnerCompanyCodeResponseMessage GetUsersGroupOwnerCompanyCode(GetUsersGroupOwnerCompanyCodeRequestMessage p_request)
        {
            return new GetUsersGroupOwnerCompanyCodeResponseMessage { QueryResult = GetTeam(p_request.UniqueIdentifier) };
        }

        /// <summary>
        /// The team that the role belongs to.
        /// </summary>
        public GetUsersGroupRoleOwnerCompanyCodeResponseMessage GetUsersGroupRoleOwnerCompanyCode(GetUsersGroupRoleOwnerCompanyCodeRequestMessage p_request)
        {
            return new GetUsersGroupRoleOwnerCompanyCodeResponseMessage
            {
                QueryResult = ServicesData.Load().UsersGroups.FirstOrDefault(p_team => p_team.Members.Any(p_member => p_member.RoleUniqueIdentifier == p_request.UniqueIdentifier))
            };
        }

        private UsersGroupDataContract GetTeam(string p_uniqueIdentifier)
        {
            return ServicesData.Load().UsersGroups.FirstOrDefault(p_team => p_team.UniqueIdentifier == p_uniqueIdentifier);
        }
    }
}

namespace AlneDex.Services.Marketplace.Contracts.Reference
{
    public class UserKeyDataContract
    {
        public string UserCode { get; set; }

        /// <summary>
        /// The code of a company the user is linked to.
        /// </summary>
        public string Key { get; set; }
    }
}

namespace AlneDex.Services.Marketplace.Contracts.References
{
    public class GetUserKeysFromUserCodeQueryParametersDataContract
    {
        public string UserCode { get; set; }
    }

    public class GetUserKeysFromUserCodeRequestMessage : QueryRequestMessage<GetUserKeysFromUserCodeQueryParametersDataContract>
    {
        public GetUserKeysFromUserCodeRequestMessage(RequestMessageInfo p_info) : base(p_info)
        {
        }
    }

    public class GetUserKeysFromUserCodeResponseMessage : ResponseMessage<CustomListDataContract<UserKeyDataContract>>
    {
    }

    public class ReferencesServiceClient : ServiceClient
    {
        public GetUserKeysFromUserCodeResponseMessage GetUserKeysFromUserCode(GetUserKeysFromUserCodeRequestMessage p_request)
        {
            return new GetUserKeysFromUserCodeResponseMessage
            {
                QueryResult = ServicesData.ToResult(ServicesData.Load().UserKeys.Where(p_key => p_key.UserCode == p_request.QueryParameters.UserCode))
            };
        }
    }
}

namespace AlneDex.Services.Marketplace.Contracts.Tendering
{
    public class UserTaskCreateDataContract
    {
        public string TaskCode { get; set; }

        public string Description { get; set; }

        public string OwnerCode { get; set; }

        public string OwnerType { get; set; }

        public string OwnerCompanyCode { get; set; }

        public System.DateTime? LimitDate { get; set; }

        public TaskRelatedToDataContract? TaskRelatedTo { get; set; }

        public string RelatedToObjectKey { get; set; }

        public string Url { get; set; }

        public string Subject { get; set; }

        public EditorTypeDataContract EditorType { get; set; }

        public UserTaskTypeDataContract? TaskType { get; set; }

        public UserTaskStateDataContract State { get; set; }

        public TaskPriorityDataContract? Priority { get; set; }

        public bool RecurrentTask { get; set; }

        public bool SendReminder { get; set; }

        public bool SendNotificationEmail { get; set; }

        public ReminderPeriodsDataContract? ReminderPeriod { get; set; }
    }

    public class CUDUserTaskRequestMessage : RequestMessage
    {
        public CUDUserTaskRequestMessage(RequestMessageInfo p_info) : base(p_info)
        {
        }

        public CustomListDataContract<UserTaskCreateDataContract> EntitiesToCreate { get; set; }
    }

    public class TenderingServiceClient : ServiceClient
    {
        /// <summary>
        /// Writes the tasks to create, with all their fields, to the outbox.
        /// </summary>
        public void CUDUserTask(CUDUserTaskRequestMessage p_request)
        {
            MemoryStream stream = new MemoryStream();
            new XmlSerializer(typeof(CustomList<UserTaskCreateDataContract>)).Serialize(stream, p_request.EntitiesToCreate.Items);
            ServicesData.WriteOutbox("tasks", Encoding.UTF8.GetString(stream.ToArray()));
        }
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

    public enum EditorTypeDataContract
    {
        Editor
    }

    public enum UserTaskStateDataContract
    {
        Started
    }
}

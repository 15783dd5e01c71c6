// Stand-in for the community services (users and companies): their contracts and clients, looking
// the contacts up in the data folder's services.xml.
using System.Linq;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.SOA;
using Fenlalio.CommonLibrary.Services.Contracts.Common;
using Stubs;

namespace AlneDex.Services.Community.Contracts.Users
{
    public class GetContactsFromUsersQueryResultSetDataContract
    {
        public string UserCode { get; set; }

        public string CompanyCode { get; set; }

        public string Email { get; set; }

        public string Mobile { get; set; }
    }

    public class GetContactsFromUsersQueryParametersDataContract
    {
        public StringListDataRecord UserCodes { get; set; }
    }

    public class GetContactsFromUsersRequestMessage : QueryRequestMessage<GetContactsFromUsersQueryParametersDataContract>
    {
        public GetContactsFromUsersRequestMessage(RequestMessageInfo p_info) : base(p_info)
        {
        }
    }

    public class GetContactsFromUsersResponseMessage : ResponseMessage<CustomListDataContract<GetContactsFromUsersQueryResultSetDataContract>>
    {
    }

    public class UsersServiceClient : ServiceClient
    {
        /// <summary>
        /// One row a known user, in the order of the codes asked for.
        /// </summary>
        public GetContactsFromUsersResponseMessage GetContactsFromUsers(GetContactsFromUsersRequestMessage p_request)
        {
            ServicesData data = ServicesData.Load();
            return new GetContactsFromUsersResponseMessage
            {
                QueryResult = ServicesData.ToResult(from p_code in p_request.QueryParameters.UserCodes
                                                    join p_user in data.Users on p_code equals p_user.UserCode
                                                    select p_user)
            };
        }
    }
}

namespace AlneDex.Services.Community.Contracts.Companies
{
    public class GetContactsFromCompaniesQueryResultSetDataContract
    {
        public string CompanyCode { get; set; }

        public string Email { get; set; }

        public string Mobile { get; set; }
    }

    public class GetContactsFromCompaniesQueryParametersDataContract
    {
        public StringListDataRecord CompanyCodes { get; set; }
    }

    public class GetContactsFromCompaniesRequestMessage : QueryRequestMessage<GetContactsFromCompaniesQueryParametersDataContract>
    {
        public GetContactsFromCompaniesRequestMessage(RequestMessageInfo p_info) : base(p_info)
        {
        }
    }

    public class GetContactsFromCompaniesResponseMessage : ResponseMessage<CustomListDataContract<GetContactsFromCompaniesQueryResultSetDataContract>>
    {
    }

    public class CompaniesServiceClient : ServiceClient
    {
        public GetContactsFromCompaniesResponseMessage GetContactsFromCompanies(GetContactsFromCompaniesRequestMessage p_request)
        {
            ServicesData data = ServicesData.Load();
            return new GetContactsFromCompaniesResponseMessage
            {
                QueryResult = ServicesData.ToResult(from p_code in p_request.QueryParameters.CompanyCodes
                                                    join p_company in data.Companies on p_code equals p_company.CompanyCode
                                                    select p_company)
            };
        }
    }
}

// Stand-in for the other services' storage: the data folder that the stand-in clients read and
// write in process (services.xml, the events/ queue and the outbox/).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Xml.Serialization;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.SOA;
using Fenlalio.CommonLibrary.Services.Contracts.Common;
using AlneDex.CommonBusiness.Services.Contracts.Events;
using AlneDex.Services.Community.Contracts.Companies;
using AlneDex.Services.Community.Contracts.Users;
using AlneDex.Services.Marketplace.Contracts.Businessunits;
using AlneDex.Services.Marketplace.Contracts.ProcedureTeams;
using AlneDex.Services.Marketplace.Contracts.Reference;

namespace Stubs
{
    /// <summary>
    /// The content of services.xml, read anew at each call.
    /// </summary>
    [XmlRoot("Services")]
    public class ServicesData
    {
        /// <summary>
        /// ServicesDataFolder in App.config; a test may point it at its own folder.
        /// </summary>
        public static string Folder = ConfigurationManager.AppSettings["ServicesDataFolder"];

        [XmlArrayItem("User")]
        public List<GetContactsFromUsersQueryResultSetDataContract> Users { get; set; }

        [XmlArrayItem("Company")]
        public List<GetContactsFromCompaniesQueryResultSetDataContract> Companies { get; set; }

        [XmlArrayItem("BusinessUnit")]
        public List<BusinessUnitDataContract> BusinessUnits { get; set; }

        [XmlArrayItem("UsersGroup")]
        public List<UsersGroupDataContract> UsersGroups { get; set; }

        [XmlArrayItem("UserKey")]
        public List<UserKeyDataContract> UserKeys { get; set; }

        [XmlArrayItem("Subscription")]
        public List<EventSubscriptionDataContract> Subscriptions { get; set; }

        public static ServicesData Load()
        {
            using (FileStream stream = File.OpenRead(Path.Combine(Folder, "services.xml")))
            {
                return (ServicesData)new XmlSerializer(typeof(ServicesData)).Deserialize(stream);
            }
        }

        public static void WriteOutbox(string p_kind, string p_text)
        {
            string outbox = Directory.CreateDirectory(Path.Combine(Folder, "outbox")).FullName;
            File.WriteAllText(Path.Combine(outbox, string.Format("{0:yyyyMMdd-HHmmss}-{1}-{2:N}.txt", DateTime.Now, p_kind, Guid.NewGuid())), p_text);
        }

        /// <summary>
        /// Unknown codes give no result: null rather than an empty list.
        /// </summary>
        public static CustomListDataContract<T> ToResult<T>(IEnumerable<T> p_rows)
        {
            CustomList<T> items = new CustomList<T>(p_rows);
            return items.Count > 0 ? new CustomListDataContract<T> { Items = items } : null;
        }
    }

    public class ServiceClient : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class UniqueIdentifierRequestMessage : RequestMessage
    {
        public UniqueIdentifierRequestMessage(RequestMessageInfo p_info) : base(p_info)
        {
        }

        public string UniqueIdentifier { get; set; }
    }
}

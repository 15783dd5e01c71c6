// Stand-in for the common library that the dispatcher is built on: collections, settings, logging,
// request and response messages, the entity deserializer, raised events and the communications
// service's client. Only the members that the dispatcher calls.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.CommonLibrary.EntitiesBase;
using Stubs;

namespace Fenlalio.CommonLibrary.Collections
{
    public class CustomList<T> : List<T>
    {
        public CustomList()
        {
        }

        public CustomList(IEnumerable<T> p_items) : base(p_items)
        {
        }
    }

    public class EntityList<T> : List<T>
    {
    }

    public class StringListDataRecord : CustomList<string>
    {
        public StringListDataRecord()
        {
        }

        public StringListDataRecord(IEnumerable<string> p_items) : base(p_items)
        {
        }
    }
}

namespace Fenlalio.CommonLibrary.Common
{
    /// <summary>
    /// The system application, company and user, from App.config's appSettings.
    /// </summary>
    public static class CommonSettings
    {
        public static string ApplicationName { get { return ConfigurationManager.AppSettings["ApplicationName"]; } }

        public static string SystemCompanyCode { get { return ConfigurationManager.AppSettings["SystemCompanyCode"]; } }

        public static string SystemUserCode { get { return ConfigurationManager.AppSettings["SystemUserCode"]; } }
    }
}

namespace Fenlalio.CommonLibrary.Helpers
{
    /// <summary>
    /// Writes the log to the console.
    /// </summary>
    public class LogHelper
    {
        public static readonly LogHelper Instance = new LogHelper();

        public void Info(string p_message)
        {
            Write("INFO", p_message);
        }

        public void Warn(string p_message)
        {
            Write("WARN", p_message);
        }

        public void Error(string p_message)
        {
            Write("ERROR", p_message);
        }

        private void Write(string p_level, string p_message)
        {
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} {2}", DateTime.Now, p_level, p_message);
        }
    }
}

namespace Fenlalio.CommonLibrary.SOA
{
    public class RequestMessageInfo
    {
        public string ApplicationName { get; set; }

        public string CompanyCode { get; set; }

        public string UserCode { get; set; }
    }

    public class RequestMessage
    {
        public RequestMessage(RequestMessageInfo p_info)
        {
            Info = p_info;
        }

        public RequestMessageInfo Info { get; private set; }
    }

    public class QueryRequestMessage<TQueryParameters> : RequestMessage
    {
        public QueryRequestMessage(RequestMessageInfo p_info) : base(p_info)
        {
        }

        public TQueryParameters QueryParameters { get; set; }
    }

    public class ResponseMessage<TQueryResult>
    {
        public TQueryResult QueryResult { get; set; }
    }
}

namespace Fenlalio.CommonLibrary.Services.Contracts.Common
{
    public class CustomListDataContract<T>
    {
        public CustomList<T> Items { get; set; }

        public int Count { get { return Items.Count; } }
    }
}

namespace Fenlalio.CommonLibrary.EntitiesBase
{
    public abstract class BaseEntity
    {
    }
}

namespace Fenlalio.CommonLibrary.Entities
{
    /// <summary>
    /// Reads serialized entities into the registered type named by the XML's root element.
    /// </summary>
    public static class BaseEntityDeserializer
    {
        private static readonly Dictionary<string, Type> s_types = new Dictionary<string, Type>();

        public static void AddAssemblyTypes(Assembly p_assembly)
        {
            foreach (Type type in p_assembly.GetTypes().Where(p_type => typeof(BaseEntity).IsAssignableFrom(p_type) && !p_type.IsAbstract))
            {
                s_types[type.Name] = type;
            }
        }

        public static BaseEntity Deserialize(string p_xml)
        {
            using (XmlReader reader = XmlReader.Create(new StringReader(p_xml)))
            {
                reader.MoveToContent();
                Type type;
                if (!s_types.TryGetValue(reader.LocalName, out type))
                {
                    throw new NotSupportedException(string.Format("Entity type '{0}' is not registered", reader.LocalName));
                }

                return (BaseEntity)new XmlSerializer(type).Deserialize(reader);
            }
        }
    }
}

namespace Fenlalio.CommonLibrary.Entities.Events
{
    public class EventRaised : BaseEntity
    {
        public string EventCode { get; set; }

        /// <summary>
        /// The company that raised the event.
        /// </summary>
        public string Owner { get; set; }

        public EntityList<EventRaisedParameter> ParameterValues { get; set; }
    }

    public class EventRaisedParameter
    {
        public string ParameterCode { get; set; }

        public string ParameterValue { get; set; }
    }
}

namespace Fenlalio.CommonLibrary.Entities.Communications
{
    public class MailContact
    {
        public string Address { get; set; }
    }
}

namespace Fenlalio.CommonLibrary.Services.Contracts.Communications
{
    /// <summary>
    /// Writes each mail and SMS it is asked to send to the outbox.
    /// </summary>
    public class CommunicationsServiceClient : ServiceClient
    {
        public void SendMail(string p_subject, string p_body, EntityList<MailContact> p_to)
        {
            ServicesData.WriteOutbox("mail", string.Format("To: {0}\nSubject: {1}\n\n{2}\n", string.Join("; ", p_to.Select(p_contact => p_contact.Address)), p_subject, p_body));
        }

        public void SendSMS(string p_text, List<string> p_numbers)
        {
            ServicesData.WriteOutbox("sms", string.Format("To: {0}\n\n{1}\n", string.Join("; ", p_numbers), p_text));
        }
    }
}

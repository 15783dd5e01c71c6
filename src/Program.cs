/*
 * Sets a process-wide certificate validation rule, registers the assembly holding BusinessEvent
 * with BaseEntityDeserializer, then runs one MarketplaceEventDispatcherService under the Windows
 * service controller.
 */
using AlneDex.CommonBusiness.Entities.Events;
using System.ServiceProcess;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Fenlalio.CommonLibrary.Entities;

namespace AlneDex.WindowsServices.EventDispatcher
{
	static class EventDispatcherProgram
	{
		/// <summary>
		/// Provides entry point to the application.
		/// </summary>
		static void Main()
		{
            // Runs first, so connections made through ServicePointManager afterwards use this
            // rule.
            InitiateSSLTrust();

            BaseEntityDeserializer.AddAssemblyTypes(typeof(BusinessEvent).Assembly);
            
            // Creates and runs services
			ServiceBase[] ServicesToRun = new ServiceBase[] 
			{ 
				new MarketplaceEventDispatcherService() 
			};
			// Blocks until the services stop.
			ServiceBase.Run(ServicesToRun);
		}

        public static void InitiateSSLTrust()
        {
            //Accept only certificates that pass the standard SSL checks
            ServicePointManager.ServerCertificateValidationCallback =
            new RemoteCertificateValidationCallback(
                delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                {
                    // Any policy error, such as a name mismatch or an untrusted chain, rejects the
                    // certificate.
                    return sslPolicyErrors == SslPolicyErrors.None;
                }
            );
        }
    }
}

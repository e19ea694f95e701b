/*
 * Acts as a WCF client proxy for the IServiceGGServer contract: each constructor hands endpoint
 * configuration, or a binding and address, to ClientBase, and both request methods pass their four
 * strings unchanged to the base channel and return the service's string reply.
 */
namespace ZenviNia.MellaVex {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    public class ServiceGGServerClient : global::System.ServiceModel.ClientBase<ZenviNia.MellaVex.IServiceGGServer>, ZenviNia.MellaVex.IServiceGGServer {
        
        /// <summary>
        /// Uses the contract's endpoint from the application configuration.
        /// </summary>
        public ServiceGGServerClient() {
        }
        
        public ServiceGGServerClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public ServiceGGServerClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ServiceGGServerClient(string endpointConfigurationName, global::System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        /// <summary>
        /// Binding and address come from code, so no configuration entry is needed.
        /// </summary>
        public ServiceGGServerClient(global::System.ServiceModel.Channels.Binding binding, global::System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public string LicenseRequest(string client, string xmlString, string appName, string userName) {
            // Blocks until the service replies.
            return base.Channel.LicenseRequest(client, xmlString, appName, userName);
        }
        
        public global::System.Threading.Tasks.Task<string> LicenseRequestAsync(string client, string xmlString, string appName, string userName) {
            // The returned task completes with the same reply.
            return base.Channel.LicenseRequestAsync(client, xmlString, appName, userName);
        }
    }
}

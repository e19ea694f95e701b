/*
 * A WCF service contract with one request operation offered in two forms, blocking and
 * task-returning; each takes four strings and answers with a string.
 */
using System.ServiceModel;
using System.Threading.Tasks;

namespace ZenviNia.MellaVex
{
    [ServiceContract]
    public interface IServiceGGServer
    {
        [OperationContract]
        string LicenseRequest(string client, string xmlString, string appName, string userName);
        [OperationContract]
        Task<string> LicenseRequestAsync(string client, string xmlString, string appName, string userName);
    }
}

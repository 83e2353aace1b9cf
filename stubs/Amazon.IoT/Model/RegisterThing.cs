// Stand-in for the AWS IoT RegisterThing request and response shapes.
using System.Collections.Generic;

namespace Amazon.IoT.Model
{
    public class RegisterThingRequest
    {
        public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
        public string TemplateBody { get; set; }
    }

    public class RegisterThingResponse
    {
        public string CertificatePem { get; set; }
        public Dictionary<string, string> ResourceArns { get; set; } = new Dictionary<string, string>();
    }
}

// Stand-in for the AWS IoT service (a cloud service, not served here): registers things in
// memory from the request's parameters and template, and deletes them again.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Amazon.IoT.Model;

namespace Amazon.IoT
{
    public class AmazonIoTConfig
    {
    }

    public class AmazonIoTClient
    {
        private static readonly ConcurrentDictionary<string, string> Things = new ConcurrentDictionary<string, string>();
        private readonly RegionEndpoint _region;

        public AmazonIoTClient(RegionEndpoint region)
        {
            _region = region;
        }

        public Task<RegisterThingResponse> RegisterThingAsync(RegisterThingRequest request)
        {
            if (string.IsNullOrEmpty(request.TemplateBody))
                throw new InvalidOperationException("TemplateBody is required.");
            string thingName;
            if (!request.Parameters.TryGetValue("ThingName", out thingName) || string.IsNullOrEmpty(thingName))
                throw new InvalidOperationException("The ThingName parameter is required.");

            var certificateId = Guid.NewGuid().ToString("N");
            Things[thingName] = certificateId;
            var arn = "arn:aws:iot:" + _region.SystemName + ":";
            // Unlike AWS IoT, which provisions from the template and issues a real certificate,
            // this stub ignores the template's content, wraps a GUID's bytes as the PEM and leaves
            // the ARN's account field empty.
            return Task.FromResult(new RegisterThingResponse
            {
                CertificatePem = "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(Guid.Parse(certificateId).ToByteArray()) + "\n-----END CERTIFICATE-----",
                ResourceArns = new Dictionary<string, string>
                {
                    { "certificate", arn + "cert/" + certificateId },
                    { "thing", arn + "thing/" + thingName }
                }
            });
        }

        public void DeleteThing(string thingName)
        {
            string removed;
            if (!Things.TryRemove(thingName, out removed))
                throw new KeyNotFoundException("No thing named " + thingName);
        }
    }
}

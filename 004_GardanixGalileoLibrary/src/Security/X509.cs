/*
 * Decides whether this computer counts as valid by scanning the local machine certificate store.
 * The constructor reads the computer's DNS domain name and prepares the store.
 * IsValidGardanixComputer opens the store and sets the flag when any certificate meets all of its
 * conditions.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Net.NetworkInformation;

namespace Gardanix.Galileo.Library.Security
{
    public class X509
    {
        private X509Store certStore;
        private string localDomain;
        private bool isValidGardanixCertificate;

        public X509()
        {
            localDomain = IPGlobalProperties.GetIPGlobalProperties().DomainName.ToLower();
            certStore = new X509Store(StoreLocation.LocalMachine);
        }

        public bool IsValidGardanixComputer()
        {
            //Accessing the LocalMachine's Certificate Store
            certStore.Open(OpenFlags.OpenExistingOnly);

            //Gets a collection of certificates for the opened certificate store.
            X509Certificate2Enumerator certEnumerator = certStore.Certificates.GetEnumerator();

            while (certEnumerator.MoveNext())
            {
                //Gets the certificate of the user object.
                X509Certificate2 currentCert = certEnumerator.Current;

                string expDate = currentCert.GetExpirationDateString();
                var subName = currentCert.Subject.ToLower();

                // A certificate qualifies when three things hold: the domain contains the fixed
                // domain string, the subject contains Environment.MachineName, and the expiration
                // date, parsed back from its local-format string, is not yet past.
                if (localDomain.ToLower().Contains("corp.domain.example") && currentCert.Subject.Contains(Environment.MachineName) && DateTime.Parse(expDate) >= DateTime.Now)
                {
                    isValidGardanixCertificate = true;
                }
            }

            return isValidGardanixCertificate;
        }

    }
}

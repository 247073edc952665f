using System;
using System.Collections;
using System.Net;
using DnsClient;
using DnsClient.Protocol;

namespace NorraTix.Net.Mail
{
    /// <summary>Looks up the mail exchanges of a domain (DNS MX records) through one DNS server.</summary>
    internal static class DomainMxResolver
    {
        /// <summary>
        /// The exchange host names of <paramref name="domain"/>, lowest preference first; empty if the
        /// domain has none or the server does not answer in time.
        /// </summary>
        public static string[] Resolve(IPAddress dnsServer, string domain, int timeout)
        {
            LookupClientOptions options = new LookupClientOptions(new NameServer(dnsServer));
            options.Timeout = TimeSpan.FromMilliseconds(timeout);
            options.UseCache = false;
            options.Retries = 0;
            LookupClient client = new LookupClient(options);

            IDnsQueryResponse response;
            try
            {
                response = client.Query(domain, QueryType.MX);
            }
            catch (DnsResponseException)
            {
                return new string[0];
            }
            ArrayList records = new ArrayList();
            foreach (DnsResourceRecord record in response.Answers)
            {
                MxRecord mx = record as MxRecord;
                if (mx != null)
                {
                    records.Add(new DomainMxRecord(mx.Preference, mx.Exchange.Value.TrimEnd('.')));
                }
            }
            records.Sort();

            string[] exchanges = new string[records.Count];
            for (int i = 0; i < records.Count; i++)
            {
                exchanges[i] = ((DomainMxRecord)records[i]).Exchange;
            }
            return exchanges;
        }
    }
}

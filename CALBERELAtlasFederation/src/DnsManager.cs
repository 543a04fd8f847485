using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using CALBEREL.Atlas.Config;
using CALBEREL.Atlas.ExtensionMethods;
using CALBEREL.Atlas.Federation.Extensions;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Visualization.Config;

using Heijden.DNS;

using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

namespace CALBEREL.Atlas.Federation
{
   internal class DnsManager
   {
      private readonly Dictionary<string, Tuple<string, IPAddress, int>> m_staticRoutes = new Dictionary<string, Tuple<string, IPAddress, int>>();
      private Dictionary<string, List<IPAddress>> m_hostDataFileDomains = new Dictionary<string, List<IPAddress>>();
      private readonly FileSystemWatcher m_hostsDataFileWatcher = new FileSystemWatcher();
      private readonly ReaderWriterLockSlim m_syncDomains = new ReaderWriterLockSlim();

      private const int DNS_LOOKUP_TIMEOUT          = 5;
      private const int DNS_A_RECORD_LOOKUP_TIMEOUT = 15;

      public DnsManager(List<CFGEndPoint> a_routes)
      {
         foreach (CFGEndPoint route in a_routes)
         {
            if (route.IsActive)
            {
               //parse endpoint
               Tuple<string, IPAddress, int> routeEndPoint;
               if (IPAddress.TryParse(route.RemoteHostAddress, out IPAddress address))
               {
                  routeEndPoint = new Tuple<string, IPAddress, int>(null, address, route.RemoteHostPort);
               }
               else
               {
                  routeEndPoint = new Tuple<string, IPAddress, int>(route.RemoteHostAddress.Trim().ToLowerInvariant(), null, route.RemoteHostPort);
                  // Remember to lookup the address in the background.
                  DNSManager.Lookup(routeEndPoint.Item1, DNSQType.A, DNS_A_RECORD_LOOKUP_TIMEOUT, null, true, true);
               }
               // Keys are trimmed and lowercased to match the lowercased lookup at 210; two active
               // routes with the same remote host name make Add throw and stop construction.
               m_staticRoutes.Add(route.RemoteHostName.Trim().ToLowerInvariant(), routeEndPoint);
            }

         }

         //log
         var msg = new StringBuilder("Activated Static Routes:");
         msg.AppendLine();
         m_staticRoutes.ForEach(a_kvp =>
                                {
                                   msg.AppendFormat(string.Format("  {0} -> {1} Port {2}", a_kvp.Key,
                                                                  a_kvp.Value.Item1 ?? a_kvp.Value.Item2.ToString(), a_kvp.Value.Item3));
                                   msg.AppendLine();
                                });
         Log.Sip.TRACEHIGH(() => msg.ToString());

         // initialize hosts-data-file connections
         // Elsewhere than on Windows the system folder is empty (Mono) and the hosts file is /etc/hosts.
         string dir        = Environment.OSVersion.Platform == PlatformID.Win32NT
                           ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc") : "/etc";
         string hostsPath  = Path.Combine(dir, "hosts");
         UpdateLocalEndpointsFromHostDataFile(hostsPath);

         m_hostsDataFileWatcher.Path               = dir;
         m_hostsDataFileWatcher.NotifyFilter       = NotifyFilters.LastWrite;
         m_hostsDataFileWatcher.Filter             = "hosts";
         // A single save of the hosts file can raise several LastWrite events, so the file may be
         // reparsed more than once; each parse replaces the whole cache, so repeats give the same
         // result.
         m_hostsDataFileWatcher.Changed            += (a_sender, a_args) => UpdateLocalEndpointsFromHostDataFile(a_args.FullPath);
         m_hostsDataFileWatcher.EnableRaisingEvents = true;
      }

      /// <summary>
      /// Parse the local hosts datafile if any and cache all domains
      /// in m_hostDataFileDomains.
      /// </summary>
      /// <param name="a_hostsFilePath">Path to the local hosts file</param>
      private void UpdateLocalEndpointsFromHostDataFile(string a_hostsFilePath)
      {
         // All Lines not beginning with # are theoretically configurations
         //203.0.113.10	host.example
         var regex = new Regex(@"^\s*(?<ip>[0-9.]+?)\s+?(?<domain>\S+)");

         // Entries are gathered into a fresh dictionary and swapped in whole under the write lock,
         // so readers see either the old set or the new one and never a half-parsed file.
         var newHostDataFileDomains= new Dictionary<string, List<IPAddress>>();

         int tries = 4;
         // Opening the hosts file can fail while another process is still writing it; four
         // attempts are made 500 ms apart, and after the fourth failure the error is logged and
         // the previous cached domains stay in use.
         while (true) // Busy waiting for log writes (maximum 4 times multiple processes are possible)
         {
            try
            {
               using (var reader = new StreamReader(a_hostsFilePath))
               {
                  while (!reader.EndOfStream)
                  {
                     string line = reader.ReadLine();
                     if (!string.IsNullOrEmpty(line?.Trim()) && !line.Trim().StartsWith("#") && regex.IsMatch(line))
                     {
                        //the first group is IP address, the second hostname

                        string ip     = regex.Match(line).Groups["ip"].Value;
                        string domain = regex.Match(line).Groups["domain"].Value;
                        if (!newHostDataFileDomains.ContainsKey(domain))
                        {
                           newHostDataFileDomains[domain] = new List<IPAddress>();
                        }

                        if (IPAddress.TryParse(ip, out IPAddress IP))
                        {
                           newHostDataFileDomains[domain].Add(IP);
                        }
                     }
                  }
                  break;
               }
            }
            catch (Exception e)
            {
               tries--;
               if (tries == 0)
               {
                  Log.Sip.ERROR(e);
                  return;
               }

               Thread.Sleep(500);
            }
         }

         //copy the list
         m_syncDomains.ProcessInWriteLock(() => m_hostDataFileDomains = newHostDataFileDomains);

         Log.Sip.TRACEHIGH(() => "Updating local host file domains.");
      }

      /// <summary>
      /// main method to resolve sip domains with static routes, hosts-file or sip URI dns resolution.
      /// </summary>
      public SIPDNSLookupResult ResolveSipService(SIPURI a_sipUri, bool a_async)
      {
         try
         {
            // Trace info.
            StringBuilder traceHighInfoBuilder = null;
            if (Log.Sip.IsActive(ATLogLevel.HIGH))
            {
               traceHighInfoBuilder = new StringBuilder();
            }

            if (a_sipUri == null)
            {
               throw new ArgumentNullException(nameof(a_sipUri), "Cannot resolve SIP service on a null URI.");
            }

            SIPURI federationUri = a_sipUri.CopyOf();
            // The lookup works on a copy forced to sips, so the scheme check at 194 always picks
            // 5061 as the default port, while a_sipUri itself is left unchanged for the result and
            // the traces.
            federationUri.Scheme = SIPSchemesEnum.sips;  //always use secure mode for xphone federation

            // construct result object

            var result = new SIPDNSLookupResult(a_sipUri);

            // check if host is an IP address

            if (TryParseIpAddress(federationUri.Host.Trim().ToLowerInvariant(), out IPAddress address, out int port))
            {
               //host is already an IP, no more lookup or srv resolution necessary
               if (port == 0)
               {
                  port = 5061; // use sip tls port by default
               }
               var ep = new SIPDNSLookupEndPoint(new SIPEndPoint(SIPProtocolsEnum.tls, new IPEndPoint(address, port)));
               result.AddLookupResult(ep);
            }
            else
            {
               //host is a domain, check of it is already resolved

               //start with the domain in the SIPURI
               string domain = federationUri.Host;

               port = federationUri.Scheme == SIPSchemesEnum.sip ? 5060 : 5061;

               bool portChange = false;
               bool uriResolved  = false;

               //check for port after host--> if yes, ignore sipSrv and static route

               if (federationUri.Host.IndexOf(':') != -1)
               {
                  domain = federationUri.Host.Split(':')[0];
                  int.TryParse(federationUri.Host.Split(':')[1], out port);
                  portChange = true;
               }

               //check for static route
               if (!portChange && m_staticRoutes.TryGetValue(domain.ToLowerInvariant(), out Tuple<string, IPAddress, int> routeEndPoint))
               {
                  uriResolved = true;
                  if (routeEndPoint.Item2 != null)
                  {
                     //active route is an IP address
                     var ep = new SIPDNSLookupEndPoint(new SIPEndPoint(SIPProtocolsEnum.tls,
                                                                       new IPEndPoint((IPAddress)routeEndPoint.Item2,
                                                                                      routeEndPoint.Item3)));
                     result.AddLookupResult(ep);

                     traceHighInfoBuilder?.Append($"use static route to '{routeEndPoint.Item2}:{routeEndPoint.Item3}';");
                  }
                  else
                  {
                     traceHighInfoBuilder?.Append($"use static route to '{routeEndPoint.Item1}:{routeEndPoint.Item3}';");

                     // routeEndPoint1 is string and needs DNS resolution

                     // Check if entry can be found in local dns
                     var localDnsEndPoints = LookupEndPointsInLocalDns(routeEndPoint.Item1, routeEndPoint.Item3);

                     if (localDnsEndPoints != null)
                     {
                        traceHighInfoBuilder?.Append("maching entry in hosts;");

                        foreach (SIPDNSLookupEndPoint localDnsEndPoint in localDnsEndPoints)
                        {
                           result.AddLookupResult(localDnsEndPoint);
                        }

                        // Hosts-file entries are added one by one, so the result is pending only
                        // if nothing at all was added.
                        result.Pending = result.EndPointResults == null;
                     }
                     else
                     {
                        // routeEndPoint1 DNS needs resolution
                        result = SIPDNSManager.DNSARecordLookup(routeEndPoint.Item1, routeEndPoint.Item3, a_async, federationUri);
                        traceHighInfoBuilder?.Append("dns A lookup;");
                     }
                  }
               }

               if (!uriResolved)
               {
                  //domain is not a static route

                  if (portChange)
                  {
                     // Check if entry can be found in local dns
                     var localDnsEndPoints = LookupEndPointsInLocalDns(domain, port);

                     if (localDnsEndPoints != null)
                     {
                        traceHighInfoBuilder?.Append("maching entry in hosts;");

                        foreach (SIPDNSLookupEndPoint localDnsEndPoint in localDnsEndPoints)
                        {
                           result.AddLookupResult(localDnsEndPoint);
                        }

                        result.Pending = result.EndPointResults == null;
                     }
                     else
                     {
                        //port specified in domain string overrides srv records

                        result = SIPDNSManager.DNSARecordLookup(domain, port, a_async, federationUri);
                        traceHighInfoBuilder?.Append("dns A lookup;");
                     }
                  }
                  else
                  {
                     // first lookup XPhone Domain Extension  _sipfederationtls._tcp.domain.com
                     //  _sipfederationtls._tcp.domain.com. 10800 IN SRV 1 0 5061 atreg.domain.com.
                     //  _sipfederationtls._tcp.domain.com. 10800 IN SRV 2 0 5071 atreg-2.domain.com.
                     //  _sipfederationtls._tcp.domain.com. 10800 IN SRV 2 0 5081 atreg-3.domain.com.

                     // lookup Sip Service

                     DNSResponse srvRecordReader = DNSManager.Lookup("_sipfederationtls._tcp." + domain, DNSQType.SRV, DNS_LOOKUP_TIMEOUT,
                                                                     null, true, a_async);
                     traceHighInfoBuilder?.Append("resolve via '_sipfederationtls._tcp." + domain + "';");

                     // When a_async is set, a null response means the SRV query is still running
                     // in the background, so the result is marked pending and the caller asks
                     // again later. When a_async is not set, a null response is reported as an
                     // error.
                     if (srvRecordReader == null && a_async)
                     {
                        result.Pending = true;
                     }
                     else if (srvRecordReader == null)
                     {
                        result.LookupError = "DNSManager.Lookup returned <null>";
                     }
                     else if (srvRecordReader.Timedout)
                     {
                        result.SRVTimedoutAt = DateTime.Now;
                     }
                     else if (srvRecordReader.Error != null)
                     {
                        result.LookupError = srvRecordReader.Error;
                     }
                     else if (srvRecordReader.Error == null)
                     {
                        if (srvRecordReader.RecordSRV != null && srvRecordReader.RecordSRV.Length > 0)
                        {
                           // We got a SIP SRV record, store the results in the result object

                           foreach (RecordSRV srvRecord in srvRecordReader.RecordSRV)
                           {
                              var sipServiceResult = new SIPDNSServiceResult(SIPServicesEnum.none,
                                                                             srvRecord.Priority,
                                                                             srvRecord.Weight,
                                                                             srvRecord.RR.TTL,
                                                                             srvRecord.Target,
                                                                             srvRecord.Port,
                                                                             DateTime.Now);

                              result.AddSRVResult(sipServiceResult);
                           }

                           //next in line: _sips._tcp.sip.example.com
                           var service = result.GetNextUnusedSRV();
                           port = service?.Port ?? port;
                           string resolvedDomain = service?.Data ?? domain;

                           traceHighInfoBuilder?.Append($"srv result '{resolvedDomain}:{port}';");

                           // check if the SRV service record ep can be resolved as a domain entry in local dns

                           var localDnsEndPoints = LookupEndPointsInLocalDns(resolvedDomain, port);

                           if (localDnsEndPoints != null)
                           {
                              traceHighInfoBuilder?.Append("maching entry in hosts;");

                              foreach (SIPDNSLookupEndPoint localDnsEndPoint in localDnsEndPoints)
                              {
                                 result.AddLookupResult(localDnsEndPoint);
                              }

                              result.Pending = result.EndPointResults == null;
                           }
                           else
                           {
                              // lookup SRV A record

                              result = SIPDNSManager.DNSARecordLookup(resolvedDomain, port, a_async, federationUri);
                              traceHighInfoBuilder?.Append("dns A lookup;");
                           }
                        }
                     }
                  }
               }
            }

            if (!result.Pending)
            {
               if (result.LookupError != null)
               {
                  TraceHigh(() =>
                               $"Failed to resolve SIPURI '{a_sipUri}' with message '{result.LookupError}'\n{traceHighInfoBuilder}");
               }
               else if (result.EndPointResults == null || result.EndPointResults.Count == 0)
               {
                  TraceHigh(() => $"Failed to resolve SIPURI '{a_sipUri}' no results found\n{traceHighInfoBuilder}");
               }
               else
               {
                  TraceHigh(() =>
                            {
                               StringBuilder sb = new StringBuilder();
                               result.EndPointResults.ForEach(a_r =>
                                                              {
                                                                 sb.AppendFormat("'{0}',", a_r.LookupEndPoint);
                                                              });

                               return
                                  $"Successfull resolved SIPURI '{a_sipUri}' to EndPoints '{sb}'\n{traceHighInfoBuilder}";
                            });
               }
            }
            else
            {
               TraceHigh(() => $"Resolve SIPURI '{a_sipUri}' pending\n{traceHighInfoBuilder}");
            }

            return result;
         }
         catch (Exception exc)
         {
            Log.Sip.ERROR(() => exc);
            // Any exception, including a null URI, is logged and returned as a failed lookup
            // result instead of being thrown.
            return new SIPDNSLookupResult(a_sipUri, exc.Message);
         }
      }

      /// <summary>
      /// Parses an input string, supported variations include:
      ///  - IP address with port.
      ///  - IP address without port.
      ///  - IP address within square brackets with port.
      /// 
      /// Additionally, colons are forbidden in IPv6 addresses without square brackets and port.
      /// </summary>
      /// <param name="a_inputString">The string containing the IP address and optionally port to parse.</param>
      /// <param name="a_address">If successful the parsed IP address.</param>
      /// <param name="a_port">If successful the parsed port, otherwise 0.</param>
      /// <returns>True if the input could be successfully parsed, false otherwise.</returns>
      private bool TryParseIpAddress(string a_inputString, out IPAddress a_address, out int a_port)
      {
         a_address = null;
         a_port    = 0;

         if (TryParseIpv4Address(a_inputString, out a_address, out a_port))
         {
            return true;
         }

         return TryParseIpv6Address(a_inputString, out a_address, out a_port);
      }

      /// <summary>
      /// Parses an input string, supported variations are:
      ///  - IPv4 address with port.
      ///  - IPv4 without port.
      /// </summary>
      /// <param name="a_inputString">The string containing the IPv4 address and optionally port to parse.</param>
      /// <param name="a_address">If successful the parsed IP address.</param>
      /// <param name="a_port">If successful the parsed port, otherwise 0.</param>
      /// <returns>True if the input could be successfully parsed, false otherwise.</returns>
      private bool TryParseIpv4Address(string a_inputString, out IPAddress a_address, out int a_port)
      {
         a_address = null;
         a_port    = 0;

         try
         {
            if (String.IsNullOrWhiteSpace(a_inputString))
            {
               return false;
            }

            // We should only have a maximum of 1 colon for specifying a port.
            int colonIndex = a_inputString.IndexOf(':');
            if (colonIndex != a_inputString.LastIndexOf(':'))
            {
               return false;
            }

            string ipAddressString;
            if (colonIndex != -1)
            {
               // If a colon, specifying a port, is detected there should be a port after it.
               if (!Int32.TryParse(a_inputString.Substring(colonIndex + 1), NumberStyles.None,
                                   CultureInfo.InvariantCulture, out a_port))
               {
                  return false;
               }


               if (a_port < 0 || a_port > 65535)
               {
                  return false;
               }

               ipAddressString = a_inputString.Substring(0, colonIndex);
            }
            else
            {
               ipAddressString = a_inputString;
            }

            string[] octets = ipAddressString.Split('.');
            if (octets.Length != 4)
            {
               return false;
            }

            byte[] ipv4Bytes = new byte[4];
            if (!Byte.TryParse(octets[0], NumberStyles.None, CultureInfo.InvariantCulture, out ipv4Bytes[0]))
            {
               return false;
            }

            if (!Byte.TryParse(octets[1], NumberStyles.None, CultureInfo.InvariantCulture, out ipv4Bytes[1]))
            {
               return false;
            }

            if (!Byte.TryParse(octets[2], NumberStyles.None, CultureInfo.InvariantCulture, out ipv4Bytes[2]))
            {
               return false;
            }

            if (!Byte.TryParse(octets[3], NumberStyles.None, CultureInfo.InvariantCulture, out ipv4Bytes[3]))
            {
               return false;
            }

            a_address = new IPAddress(ipv4Bytes);

            return true;
         }
         catch
         {
            return false;
         }
      }

      /// <summary>
      /// Parses an input string, supported variations are:
      ///  - IPv6 address with port within '[' ']'.
      ///  - IPv6 without port.
      /// </summary>
      /// <param name="a_inputString">The string containing the IPv6 address and optionally port to parse.</param>
      /// <param name="a_address">If successful the parsed IP address.</param>
      /// <param name="a_port">If successful the parsed port, otherwise 0.</param>
      /// <returns>True if the input could be successfully parsed, false otherwise.</returns>
      private bool TryParseIpv6Address(string a_inputString, out IPAddress a_address, out int a_port)
      {
         a_address = null;
         a_port    = 0;
         try
         {
            if (String.IsNullOrWhiteSpace(a_inputString))
            {
               return false;
            }

            // We should only have a maximum of 1 occurance of "[" and "]:" for specifying a port.
            int bracketStartIndex = a_inputString.IndexOf('[');
            if (bracketStartIndex != a_inputString.LastIndexOf('['))
            {
               return false;
            }

            // A port is only recognized in the form "[addr]:port", for example
            // "[2001:db8::1]:5071". A bare IPv6 address keeps port 0, and brackets without a port
            // fail.
            int bracketEndIndex = a_inputString.IndexOf("]:", StringComparison.InvariantCulture);
            if (bracketEndIndex != a_inputString.LastIndexOf("]:", StringComparison.InvariantCulture))
            {
               return false;
            }

            if ((bracketStartIndex != -1 && bracketEndIndex == -1) || (bracketStartIndex == -1 && bracketEndIndex != -1))
            {
               return false;
            }

            if (bracketEndIndex < bracketStartIndex)
            {
               return false;
            }

            string ipAddressString;
            if (bracketEndIndex != -1)
            {
               // If a port is specified there should be a port after it.
               if (!Int32.TryParse(a_inputString.Substring(bracketEndIndex + 2), NumberStyles.None,
                                   CultureInfo.InvariantCulture, out a_port))
               {
                  return false;
               }


               if (a_port < 0 || a_port > 65535)
               {
                  return false;
               }

               ipAddressString = a_inputString.Substring(bracketStartIndex + 1, bracketEndIndex - bracketStartIndex - 1);
            }
            else
            {
               ipAddressString = a_inputString;
            }

            // Let .NET parse the IPv6 address and check to see if it is an IPv6 address.
            if (!IPAddress.TryParse(ipAddressString, out a_address) ||
                a_address.AddressFamily != AddressFamily.InterNetworkV6)
            {
               return false;
            }

            return true;
         }
         catch
         {
            return false;
         }
      }

      /// <summary>
      /// Lookup the endpoints with a_domain in m_hostDataFileDomains (entries in the hosts-file).
      /// </summary>
      /// <param name="a_domain">Domain name</param>
      /// <param name="a_port">SIP port</param>
      /// <returns>IEnumerable with findings or null if no entries found.</returns>
      private IEnumerable<SIPDNSLookupEndPoint> LookupEndPointsInLocalDns(string a_domain, int a_port)
      {
         try
         {
            // Only the reference lookup happens under the read lock; the list itself is never
            // changed after the swap, so it can be read outside the lock.
            List<IPAddress> ips = m_syncDomains.ProcessInReadLock(() =>
                                                                  {
                                                                     if (string.IsNullOrEmpty(a_domain) || a_port < 1
                                                                         || !m_hostDataFileDomains.ContainsKey(a_domain))
                                                                     {
                                                                        return null;
                                                                     }

                                                                     return m_hostDataFileDomains[a_domain];
                                                                  });

            if (ips == null)
            {
               return null;
            }

            if (ips.Count == 0)
            {
               return null;
            }

            TraceHigh(() => $"Lookup Domain:{a_domain} in Local Host File. Resoled mit {ips.Count} entry");

            return ips.Select(ip => new SIPDNSLookupEndPoint(
                                 new SIPEndPoint(SIPProtocolsEnum.tls, new IPEndPoint(ip, a_port), a_domain))).ToList();
         }
         catch (Exception e)
         {
            Log.Sip.ERROR(() => e);
            return null;
         }
      }

      private void TraceHigh(Func<object> a_messageFunc)
      {
         if (Log.Sip.IsActive(ATLogLevel.HIGH))
         {
            string filter = ATConfigFile.FederationTraceUriFilter;
            object msgObj;
            // When a filter is set, a message is logged only if its lowercased text contains the
            // lowercased filter. The message is still built, so filtering does not save the
            // formatting work.
            if (!string.IsNullOrWhiteSpace(filter))
            {
               msgObj = a_messageFunc();

               var msg = msgObj?.ToString().ToLowerInvariant();
               if (msg == null || !msg.Contains(filter.ToLowerInvariant()))
               {
                  return;
               }
            }
            else
            {
               msgObj = a_messageFunc();
            }

            Log.Sip.TRACEHIGH(msgObj);
         }
      }
   }
}

using System.Reflection;
using System.Runtime.InteropServices;

// General Information about an assembly is controlled through the following 
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
[assembly: AssemblyTitle("UltimateMail.NET 2.0")]
[assembly: AssemblyDescription("Fast and flexible library for POP3, SMTP and IMAP mail clientsExchange Servers.")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("NorraTix.Net")]
[assembly: AssemblyProduct("UltimateMail.NET 2.0")]
[assembly: AssemblyCopyright("Copyright (c) NorraTix.Net 2004-2008")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]
[assembly: AssemblyDefaultAlias("UltimateMail.NET")]
[assembly: AssemblyDelaySign(false)]

// Setting ComVisible to false makes the types in this assembly not visible 
// to COM components.  If you need to access a type in this assembly from 
// COM, set the ComVisible attribute to true on that type.
[assembly: ComVisible(false)]

// Version information for an assembly consists of the following four values:
//
//      Major Version
//      Minor Version 
//      Build Number
//      Revision
//

// Informational application version.
#if FW2
[assembly: System.Reflection.AssemblyInformationalVersion("2.2.1208.0100 - .NET Framework 2.0")]
#else
[assembly: AssemblyInformationalVersion("2.2.1208.0100 - .NET Framework 1.1")]
#endif

// Example: dotnet run --project examples/Search -- BASE_URL CQL_QUERY [SCHEMA]
// Prints the hit count, each title and the main entries of one SRU search.
using System;
using Sru;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: Search BASE_URL CQL_QUERY [marcxml|dc|mods]");
    return 2;
}

var client = new SruClient { baseURL = args[0] };
if (!client.sruQuery(Uri.EscapeDataString(args[1]), 1, 10, args.Length > 2 ? args[2] : "marcxml"))
{
    Console.Error.WriteLine(client.ErrorMessage);
    return 1;
}

Console.WriteLine("Hits: " + client.RetrievedRecords);
foreach (string title in client.title) Console.WriteLine("Title: " + title);
foreach (string name in client.MainEntry) Console.WriteLine("Main entry: " + name);
return 0;

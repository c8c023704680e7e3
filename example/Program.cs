// The host's part: loads an organization, runs a FetchXML query through the plug-in pipeline
// and prints each returned record. Usage: <organization file> <FetchXML file> [licensing server]
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Stubs;

public static class Program
{
    public static int Main(string[] args)
    {
        Organization organization = Organization.Load(args[0]);
        EntityCollection records;
        try
        {
            records = Pipeline.RetrieveMultiple(organization, new FetchExpression(File.ReadAllText(args[1])), args.Length > 2 ? args[2] : null);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            return 1;
        }
        foreach (Entity record in records.Entities)
        {
            foreach (KeyValuePair<string, object> column in record.Attributes)
                Console.WriteLine(column.Key + ": " + column.Value);
            Console.WriteLine();
        }
        return 0;
    }
}

/*
 * Calls each OutlookHelper check and action once and prints every result. It checks whether
 * Outlook runs, stops it, and reads the address stored under the profile key given as the first
 * argument. It then runs the two directory lookups, starts Outlook again and checks once more.
 */
using System;
using BulkSignature;

namespace BulkSignature.Example
{
    // OutlookHelper's calls in the order a signature update makes them; the argument is an Outlook profile key.
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var helper = new OutlookHelper();
            Console.WriteLine("IsOutlookRunning123: " + helper.IsOutlookRunning123());
            Console.WriteLine("StopOutlook123: " + helper.StopOutlook123());
            Console.WriteLine("IsOutlookRunning123: " + helper.IsOutlookRunning123());
            // With no argument, args[0] throws IndexOutOfRangeException here, after Outlook has
            // been stopped and before it is started again.
            Console.WriteLine("GetEmailFromOutlook: " + helper.GetEmailFromOutlook(args[0]));
            Console.WriteLine("GetCurrentUserEmail123: " + helper.GetCurrentUserEmail123());
            Console.WriteLine("GetAzureAdSSOAccount123: " + helper.GetAzureAdSSOAccount123());
            Console.WriteLine("StartOutlook123: " + helper.StartOutlook123());
            Console.WriteLine("IsOutlookRunning123: " + helper.IsOutlookRunning123());
        }
    }
}

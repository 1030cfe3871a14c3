// Stand-in for WMI (System.Management), whose Mono build throws NotImplementedException: answers the Win32_Process
// query OutlookHelper sends from /proc, and GetOwner from the user database that Mono's WindowsIdentity reads.
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Unix;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var match = Regex.Match(query, @"^Select \* From Win32_Process Where ProcessID = (\d+)$", RegexOptions.IgnoreCase);
            if (!match.Success) throw new NotSupportedException("Only a Win32_Process query by ProcessID is answered: " + query);
            var processDirectory = "/proc/" + match.Groups[1].Value;
            return new ManagementObjectCollection(Directory.Exists(processDirectory)
                ? new[] { new ManagementObject(processDirectory) }
                : new ManagementObject[0]);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly ManagementObject[] objects;

        internal ManagementObjectCollection(ManagementObject[] objects)
        {
            this.objects = objects;
        }

        public int Count => objects.Length;

        public IEnumerator GetEnumerator() => objects.GetEnumerator();
    }

    public class ManagementObject
    {
        private const uint UnknownFailure = 8;
        private readonly string processDirectory;

        internal ManagementObject(string processDirectory)
        {
            this.processDirectory = processDirectory;
        }

        // Win32_Process.GetOwner: args[0] gets the user, args[1] the domain; a name without a DOMAIN\ part is a
        // local account, whose domain is the machine name.
        public object InvokeMethod(string methodName, object[] args)
        {
            if (methodName != "GetOwner") throw new NotSupportedException("Only GetOwner is answered: " + methodName);
            string owner;
            try
            {
                owner = new UnixDirectoryInfo(processDirectory).OwnerUser.UserName;
            }
            catch (Exception)
            {
                return UnknownFailure;
            }
            var slash = owner.IndexOf('\\');
            args[0] = owner.Substring(slash + 1);
            args[1] = slash < 0 ? Environment.MachineName : owner.Substring(0, slash);
            return 0u;
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using BulkSignature;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BulkSignature.Tests
{
    public class ProfileAndDirectoryTests
    {
        private const string ProfileKey = @"Software\OutlookHelperTestProfile";

        /// <summary>
        /// The value may be a string or a byte array, so both string and binary registry values get
        /// written; the key is deleted even when the read throws.
        /// </summary>
        private static string EmailFromProfileValue(string name, object value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(ProfileKey))
            {
                key.SetValue(name, value);
            }
            try
            {
                return new OutlookHelper().GetEmailFromOutlook(ProfileKey);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(ProfileKey);
            }
        }

        private static T WithDirectory<T>(string ldif, Func<OutlookHelper, T> job)
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, ldif ?? string.Empty);
            Environment.SetEnvironmentVariable("AD_LDIF", ldif == null ? null : file);
            try
            {
                return job(new OutlookHelper());
            }
            finally
            {
                Environment.SetEnvironmentVariable("AD_LDIF", null);
                File.Delete(file);
            }
        }

        [Fact]
        public void GetEmailFromOutlook_ReadsTheAddressOfTheProfileKey()
        {
            Assert.Equal("ann@corp.example", EmailFromProfileValue("Account Name", "ann@corp.example"));
            // Encoding.Unicode gives UTF-16 little-endian bytes, stored as a binary value.
            Assert.Equal("bob@corp.example", EmailFromProfileValue("Email", Encoding.Unicode.GetBytes("bob@corp.example")));
            Assert.Equal("cy@corp.example",
                EmailFromProfileValue("Identity Eid", Encoding.Unicode.GetBytes("\u0001EX:/o=Corp/cn=cySMTPcy@corp.example")));
            // A value that is not an address and a key that does not exist both give an empty
            // string rather than null.
            Assert.Equal(string.Empty, EmailFromProfileValue("Account Name", "Outlook profile"));
            Assert.Equal(string.Empty, new OutlookHelper().GetEmailFromOutlook(@"Software\OutlookHelperTestMissing"));
        }

        [Fact]
        public void GetCurrentUserEmail123_ReadsTheAccountsDirectoryEntry()
        {
            var account = WindowsIdentity.GetCurrent().Name.Split('\\').Last();
            // Matched through sAMAccountName, which the stub compares with the account name
            // without its DOMAIN\ part.
            var entry = "objectClass: user\ncn: Current User\nsAMAccountName: " + account + "\nuserPrincipalName: upn@corp.example\n";

            Assert.Equal("mail@corp.example", WithDirectory(entry + "mail: mail@corp.example\n", helper => helper.GetCurrentUserEmail123()));
            // Without a mail attribute, the user principal name is returned instead.
            Assert.Equal("upn@corp.example", WithDirectory(entry, helper => helper.GetCurrentUserEmail123()));
            // A directory with no entry for this account gives an empty string.
            Assert.Equal(string.Empty, WithDirectory("objectClass: user\nsAMAccountName: someone-else\nmail: else@corp.example\n",
                helper => helper.GetCurrentUserEmail123()));
            // No directory at all gives null rather than an exception.
            Assert.Null(WithDirectory(null, helper => helper.GetCurrentUserEmail123()));
        }

        [Fact]
        public void GetAzureAdSSOAccount123_FindsTheSsoComputerAccount()
        {
            const string other = "objectClass: computer\ncn: WS01\n";

            // A blank line separates the two entries; the second is the computer whose cn is
            // AZUREADSSOACC.
            Assert.True(WithDirectory(other + "\nobjectClass: computer\ncn: AZUREADSSOACC\n", helper => helper.GetAzureAdSSOAccount123()));
            Assert.False(WithDirectory(other, helper => helper.GetAzureAdSSOAccount123()));
            // A missing directory gives false rather than an exception.
            Assert.False(WithDirectory(null, helper => helper.GetAzureAdSSOAccount123()));
        }
    }
}

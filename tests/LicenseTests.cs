/*
 * Checks that a license request decodes from base64 ASCII into a JSON map of "Win32_" fingerprints
 * with non-blank values, and that its hash is stable uppercase MD5 hex. Also checks that a missing
 * file loads as null and that a license this machine did not issue is never accepted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using com.torroria;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    public class LicenseTests
    {
        [Fact]
        public void MakesLicenseRequestFromThisMachine()
        {
            var request = LicenseManager.GetLicenseRequest();

            var json = Encoding.ASCII.GetString(Convert.FromBase64String(request));
            var fingerprints = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
            // A newline in the JSON means the request is serialized across more than one line, not
            // packed onto a single line.
            Assert.Contains("\n", json);
            Assert.NotEmpty(fingerprints);
            Assert.All(fingerprints, f => Assert.False(string.IsNullOrWhiteSpace(f.Value)));
            Assert.All(fingerprints.Keys, k => Assert.StartsWith("Win32_", k));
            // The request hash must be the MD5 of the base64 text itself, not of the decoded JSON.
            Assert.Equal(LicenseManager.CalculateMD5Hash(request), LicenseManager.GetLicenseRequestHash());
            Assert.Equal(LicenseManager.GetLicenseRequestHash(), LicenseManager.GetLicenseRequestHash());
            Assert.Matches("^[0-9A-F]{32}$", LicenseManager.GetLicenseRequestHash());
        }

        [Fact]
        public void RefusesMissingOrForeignLicence()
        {
            Assert.Null(LicenseManager.LoadLicense(Path.Combine(Path.GetTempPath(), "no-such.lic")));

            var file = Path.Combine(Path.GetTempPath(), "foreign.lic");
            var key = Convert.ToBase64String(Enumerable.Repeat((byte)1, 256).ToArray());
            File.WriteAllText(file, JsonConvert.SerializeObject(new { key, license = key }));
            Dictionary<string, object> license = null;
            var error = Record.Exception(() => license = LicenseManager.LoadLicense(file));
            // Either refusal passes, a thrown exception or a null result; only a returned license
            // fails the test.
            Assert.True(error != null || license == null);
        }
    }
}

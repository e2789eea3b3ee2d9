/*
 * Checks that each key the flyout source looks up with a literal GetString call has non-blank text
 * in the neutral resources of the DLL packed in a zip package, with both file paths taken from the
 * test assembly's metadata attributes.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using Xunit;

namespace SearchOptionsFlyoutLoc.Tests
{
    public class StringPackageTest
    {
        private static string Metadata(string key)
        {
            // Single throws if the key is absent or repeated, which fails the test.
            return typeof(StringPackageTest).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;
        }

        [Fact]
        public void EveryKeyThatFlyoutLocalizesHasTextInThePackage()
        {
            // As Flyout.Load does: the dll from the zip's root, then the neutral resources.
            Assembly assembly;
            using (ZipArchive xap = ZipFile.OpenRead(Metadata("Xap")))
            using (Stream dll = xap.GetEntry("SearchOptionsFlyoutLoc.dll")!.Open())
            using (MemoryStream bytes = new MemoryStream())
            {
                dll.CopyTo(bytes);
                // Loading from a byte array lets the zip and streams be disposed straight away.
                assembly = Assembly.Load(bytes.ToArray());
            }
            ResourceManager resourceManager = new ResourceManager("SearchOptionsFlyoutLoc.Resources.SearchOptionsFlyoutLocalizedStrings", assembly);

            // Only word-character literals match, so GetString("Title") yields Title, while calls
            // taking a variable are not checked.
            string[] keys = Regex.Matches(File.ReadAllText(Metadata("FlyoutSource")), "GetString\\(\"(\\w+)\"\\)")
                .Select(m => m.Groups[1].Value).ToArray();
            // Without this, a pattern matching nothing would pass vacuously.
            Assert.NotEmpty(keys);
            foreach (string key in keys)
            {
                // A missing key returns null and fails like blank text, and the key is the failure
                // message.
                Assert.False(string.IsNullOrWhiteSpace(resourceManager.GetString(key)), key);
            }
        }
    }
}

/*
 * End-to-end tests that start the built IISautomat.dll through dotnet, one process per Run call.
 * Each test gets its own temporary working directory, so template.xml and applicationHost.config
 * never leak between tests. The program's answers go in on standard input, its console text comes
 * back as a string, and the written configuration is queried with XPath. The three tests cover
 * expanding a two-site template, running several times over an existing configuration, and
 * rejecting bad templates.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;
using Xunit;

namespace IISautomat.Tests
{
    // Starts the built program as its users do, in a fresh working directory, answers its prompts,
    // and reads what it printed and the applicationHost.config it wrote.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The field initializer runs for every instance, and xUnit creates one instance per test,
        /// so each test starts from an empty directory that Dispose removes recursively.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("iisautomat").FullName;

        private string ConfigPath => Path.Combine(_dir, "applicationHost.config");

        public void Dispose() => Directory.Delete(_dir, true);

        // Writes the template's sites into template.xml, unless null, and runs the program on it.
        private string Run(string sites, string prefix)
        {
            // A null sites argument writes no template.xml, so the program meets a missing file.
            if (sites != null) File.WriteAllText(Path.Combine(_dir, "template.xml"), "<Sites>" + sites + "</Sites>");
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "IISautomat.dll"))
            { WorkingDirectory = _dir, RedirectStandardInput = true, RedirectStandardOutput = true };
            using Process process = Process.Start(start);
            // The answers are the template path, the prefix and an empty line; an empty prefix
            // sends two empty lines in a row. Closing input afterwards makes any further read get
            // end of input instead of waiting.
            process.StandardInput.Write("template.xml\n" + prefix + "\n\n");
            process.StandardInput.Close();
            // Output is read to the end before WaitForExit, so a full output pipe cannot stall the
            // child while the test waits.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        private void Folders(params string[] paths)
        {
            foreach (string path in paths) Directory.CreateDirectory(Path.Combine(_dir, path));
        }

        /// <summary>
        /// Reloads the file on each call, so it sees the latest run. string() and concat() give a
        /// string and count() gives a double, hence the 1.0 below.
        /// </summary>
        private object Eval(string xpath) => XDocument.Load(ConfigPath).XPathEvaluate(xpath);

        private object Pool(string name)
        {
            string pool = $"//applicationPools/add[@name='{name}']";
            // Missing attributes join as empty text. For example, a pool with only
            // managedRuntimeVersion v4.0 and identity NetworkService gives
            // "|v4.0|NetworkService||".
            return Eval($"concat({pool}/@managedPipelineMode,'|',{pool}/@managedRuntimeVersion,'|',{pool}/processModel/@identityType,"
                + $"'|',{pool}/processModel/@userName,'|',{pool}/processModel/@password)");
        }

        [Fact]
        public void CreatesSitesFromTemplate()
        {
            // Only the two site folders exist, yet /api and /media are still expected in the
            // output.
            Folders("sites/feature4site", "sites/feature4admin");
            string output = Run(@"
<Site name='[sitePrefix]site' path='sites/[sitePrefix]site' port='80'>
  <Application alias='/api' path='sites/[sitePrefix]api' />
  <VirtualDirectory alias='/media' path='sites/[sitePrefix]media' />
  <ApplicationPool name='[sitePrefix]pool' framework='' IdentityUserName='deploy' IdentityPassword='secret' />
</Site>
<Site name='[sitePrefix]admin' path='sites/[sitePrefix]admin' port='8080'>
  <ApplicationPool name='[sitePrefix]adminpool' framework='v4.0' IdentityUserName='deploy' />
</Site>", "feature4");

            Assert.Contains("Site created: feature4site", output);
            Assert.Contains("Application created: /api", output);
            Assert.Contains("Virtual directory created: /media", output);
            Assert.Contains("Application pool added: feature4pool", output);
            const string site = "//sites/site[@name='feature4site']";
            Assert.Equal("true", Eval($"string({site}/@serverAutoStart)"));
            Assert.Equal(1.0, Eval($"count({site}/bindings/binding)"));
            // Exactly one binding, with the site name as host, so the host-less "*:80:" binding
            // the stub adds is replaced rather than kept beside it.
            Assert.Equal("http *:80:feature4site", Eval($"concat({site}/bindings/binding/@protocol,' ',{site}/bindings/binding/@bindingInformation)"));
            Assert.Equal("feature4pool", Eval($"string({site}/applicationDefaults/@applicationPool)"));
            Assert.Equal("sites/feature4site", Eval($"string({site}/application[@path='/']/virtualDirectory[@path='/']/@physicalPath)"));
            Assert.Equal("sites/feature4media", Eval($"string({site}/application[@path='/']/virtualDirectory[@path='/media']/@physicalPath)"));
            Assert.Equal("sites/feature4api", Eval($"string({site}/application[@path='/api']/virtualDirectory[@path='/']/@physicalPath)"));
            Assert.Equal("feature4pool", Eval($"string({site}/application[@path='/']/@applicationPool)"));
            // An empty framework gives v2.0. A user with a password gives SpecificUser and stores
            // both.
            Assert.Equal("Integrated|v2.0|SpecificUser|deploy|secret", Pool("feature4pool"));
            Assert.Equal("feature4adminpool", Eval("string(//site[@name='feature4admin']/application[@path='/']/@applicationPool)"));
            // This pool names a user but no password, and it ends with ApplicationPoolIdentity and
            // no credentials stored.
            Assert.Equal("Integrated|v4.0|ApplicationPoolIdentity||", Pool("feature4adminpool"));
        }

        [Fact]
        public void KeepsWhatTheConfigurationHeld()
        {
            File.WriteAllText(ConfigPath, "<configuration><system.applicationHost><applicationPools><add name='pool' managedRuntimeVersion='v4.0'>"
                + "<processModel identityType='NetworkService' /></add></applicationPools></system.applicationHost></configuration>");
            Folders("sites/feature4site", "sites/[sitePrefix]site");
            const string sites = "<Site name='[sitePrefix]site' path='sites/[sitePrefix]site' port='80'>"
                + "<ApplicationPool name='pool[sitePrefix]' framework='' IdentityUserName='deploy' IdentityPassword='secret' /></Site>";
            Run(sites, "feature4");
            // With an empty prefix, the site name and path keep the literal [sitePrefix]. The pool
            // name loses it, becoming "pool", which already exists.
            string output = Run(sites, "");
            Assert.Contains("'feature4site' already exists", Run(sites, "feature4"));

            Assert.Contains("Site created: [sitePrefix]site", output);
            Assert.Equal("poolfeature4", Eval("string(//site[@name='feature4site']/application/@applicationPool)"));
            Assert.Equal("pool", Eval("string(//site[@name='[sitePrefix]site']/application/@applicationPool)"));
            // The existing pool keeps its own values: no pipeline mode is added, NetworkService
            // stays, and the template's credentials are not applied.
            Assert.Equal("|v4.0|NetworkService||", Pool("pool"));
            // The repeated feature4 run added nothing: the sites are feature4site and
            // [sitePrefix]site, and the pools are pool and poolfeature4.
            Assert.Equal("2 2", Eval("concat(count(//site),' ',count(//applicationPools/add))"));
        }

        [Fact]
        public void ReportsTemplateErrors()
        {
            Assert.Contains("No template file: template.xml", Run(null, "feature4"));
            // A missing template leaves no configuration written.
            Assert.False(File.Exists(ConfigPath));

            Folders("sites/goodsite");
            const string good = "<Site name='goodsite' path='sites/goodsite' port='80' />";
            string output = Run(good + "<Site name='lostsite' path='sites/lostsite' port='81' /><Site name='' path='sites/goodsite' port='82' />", "");
            Assert.Contains("Path not exist: sites/lostsite", output);
            Assert.DoesNotContain("Site created: lostsite", output);
            Assert.Contains("template wrong!", output);
            // A site whose path is missing and one with an empty name are both skipped, while
            // goodsite is kept. With no ApplicationPool element, no pool is assigned anywhere.
            Assert.Equal("1 goodsite 0", Eval("concat(count(//site),' ',//site/@name,' ',count(//@applicationPool))"));

            // The file is deleted so the next check covers only the following run.
            File.Delete(ConfigPath);
            output = Run(good + "<Site name='badsite' path='sites/goodsite' port='eighty' />", "");
            Assert.Contains("'eighty'", output);
            Assert.Contains("Finished!", output);
            // One unparsable port drops the whole run: even goodsite, listed first, is not saved,
            // though the program still reaches "Finished!".
            Assert.False(File.Exists(ConfigPath));
        }
    }
}

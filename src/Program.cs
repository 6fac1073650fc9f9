/*
 * Reads an XML template whose path is typed at the console and creates IIS sites from it through
 * one shared ServerManager. Main stores the template path and an optional prefix in static fields,
 * then Create parses the file and passes each Site element to CreateSite. CreateSite adds the site
 * with one http binding and hands its Application, VirtualDirectory and ApplicationPool children
 * to the matching helpers, which replace the [sitePrefix] placeholder and append lines to a shared
 * message buffer. Nothing reaches the IIS configuration until Create calls CommitChanges after all
 * Site elements are processed.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;
using Microsoft.Web.Administration;



namespace IISautomat
{
    class Program
    {
        /// <summary>
        /// Sites, applications and pools added through this instance exist only in memory until
        /// Create calls CommitChanges.
        /// </summary>
        private static ServerManager _serverManager = new ServerManager();
        /// <summary>
        /// Filled by the Create* helpers and printed by Main only after Create returns without an
        /// exception.
        /// </summary>
        private static StringBuilder _userMsg = new StringBuilder(); // Holds info for user

        // Path templates that need to be replaced with site name
        private const string _sitePrefix = "[sitePrefix]";
        /// <summary>
        /// When null or empty, CreateSite, CreateApplication and CreateVirtualDirectory leave the
        /// placeholder unchanged.
        /// </summary>
        private static string _sitePrefixValue;
        private static string _templateFile;


        static void Main(string[] args)
        {
            Console.Write("Enter template name like Template_staging.xml: ");
            _templateFile = Console.ReadLine();

            Console.Write("\nEnter site prefix like feature4. This is optional: ");
            _sitePrefixValue = Console.ReadLine();

            try
            {
                Create();
                Console.WriteLine("\n");
                Console.WriteLine(_userMsg.ToString());
            }
            catch (Exception e)
            {
                // Missing attributes or a non-numeric port end up here, and only the message is
                // shown; since CommitChanges was not reached, the IIS configuration is unchanged.
                Console.WriteLine(e.Message);
                Console.WriteLine("\n Finished!");
            }
            finally
            {
                // Waits for Enter so the console stays open after both success and failure.
                Console.ReadLine();
            }
        }

        private static void Create()
        {
            XmlTextReader reader;
            XmlDocument xmlDoc;
            XmlNodeList xnList;

            if (!File.Exists(_templateFile))
            {
                Console.WriteLine("\nNo template file: {0}", _templateFile);
                return;
            }

            // Parse XML
            reader = new XmlTextReader(_templateFile);
            // Stops the reader from fetching external resources such as a DTD referenced by the
            // template.
            reader.XmlResolver = null;
            xmlDoc = new XmlDocument();
            xmlDoc.Load(reader);
            reader.Close();

            // Site
            xnList = xmlDoc.GetElementsByTagName("Site");
            if (xnList.Count > 0)
            {
                foreach (XmlNode siteNode in xnList)
                {
                    CreateSite(siteNode);
                }
            }

            // One commit for the whole template, reached only if no Site element threw.
            _serverManager.CommitChanges();
        }

        private static void CreateSite(XmlNode siteNode)
        {
            string name = siteNode.Attributes["name"].Value;
            string path = siteNode.Attributes["path"].Value;
            // Missing name, path or port attributes throw here, and a non-numeric port throws
            // FormatException, before the empty-value check below runs.
            int port = Convert.ToInt32(siteNode.Attributes["port"].Value);

            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(path))
            {
                _userMsg.AppendLine("template wrong!");
                return;
            }

            // Example: name "[sitePrefix].local" with prefix "feature4" becomes "feature4.local".
            if (!string.IsNullOrEmpty(_sitePrefixValue))
            {
                name = name.Replace(_sitePrefix, _sitePrefixValue);
                path = path.Replace(_sitePrefix, _sitePrefixValue);
            }

            // Checked after substitution, so the prefixed folder must already exist; otherwise the
            // site is skipped with a console message and no buffer line.
            if (!Directory.Exists(path))
            {
                Console.WriteLine("Path not exist: {0}", path);
                return;
            }

            // Create site
            Site site = _serverManager.Sites.Add(name, path, port);
            // Create binding information
            Binding b = site.Bindings.CreateElement();
            b.Protocol = "http";
            // Listens on all IP addresses at the template port with the site name as host header,
            // e.g. port 80 and name "feature4.local" give "*:80:feature4.local"; the Clear below
            // drops any binding Sites.Add already created so this is the only one.
            b.BindingInformation = string.Format("*:{0}:{1}", port, name);
            site.Bindings.Clear();
            site.Bindings.Add(b);
            site.ServerAutoStart = true;
            _userMsg.AppendLine("Site created: " + name);

            // Create applications
            if (siteNode.HasChildNodes)
            {
                // Get all siteApplications and add them to the site.
                XmlNodeList nl = siteNode.SelectNodes("./Application");
                foreach (XmlNode app in nl)
                {
                    CreateApplication(app, site);
                }

                // Creates virtual directory
                nl = siteNode.SelectNodes("./VirtualDirectory");
                foreach (XmlNode virtualDirectory in nl)
                {
                    CreateVirtualDirectory(virtualDirectory, site);
                }

                // Creates app pool
                XmlNode n = siteNode.SelectSingleNode("./ApplicationPool");
                // The ApplicationPool element is optional. Without it, the site and its applications
                // use the server's default pool.
                if (n != null)
                {
                    CreateApplicationPool(n, site);
                }
            }
        }

        private static void CreateApplication(XmlNode app, Site site)
        {
            var alias = app.Attributes["alias"].Value;
            var path = app.Attributes["path"].Value;

            if (!string.IsNullOrEmpty(_sitePrefixValue))
            {
                alias = alias.Replace(_sitePrefix, _sitePrefixValue);
                path = path.Replace(_sitePrefix, _sitePrefixValue);
            }

            // The alias and path get the same prefix substitution as the site before the
            // application is added.
            site.Applications.Add(alias, path);
            _userMsg.AppendLine(string.Format(" > Application created: {0}", alias));
        }

        private static void CreateVirtualDirectory(XmlNode virtualDirectory, Site site)
        {
            var alias = virtualDirectory.Attributes["alias"].Value;
            var path = virtualDirectory.Attributes["path"].Value;

            if (!string.IsNullOrEmpty(_sitePrefixValue))
            {
                alias = alias.Replace(_sitePrefix, _sitePrefixValue);
                path = path.Replace(_sitePrefix, _sitePrefixValue);
            }

            // Index 0 is the root application created by Sites.Add, so virtual directories attach
            // to the site root, not to applications added from the template.
            site.Applications[0].VirtualDirectories.Add(alias, path);
            _userMsg.AppendLine(string.Format(" > Virtual directory created: {0}", alias));
        }

        private static ApplicationPool CreateApplicationPool(XmlNode poolNode, Site site)
        {
            var name = poolNode.Attributes["name"].Value;
            var framework = poolNode.Attributes["framework"].Value;
            var identityUserName = poolNode.Attributes["IdentityUserName"]?.Value;
            var identityPassword = poolNode.Attributes["IdentityPassword"]?.Value;

            // An empty name returns before anything is assigned. The name and framework attributes
            // must exist; the identity attributes may be absent.
            if (string.IsNullOrEmpty(name)) return null;
            // Unlike the other helpers, this runs without a prefix too, so an empty or missing
            // prefix removes the placeholder from the pool name.
            name = name.Replace(_sitePrefix, _sitePrefixValue);

            if (string.IsNullOrEmpty(framework))
            {
                // A present but empty framework attribute yields runtime "v2.0".
                framework = "v2.0";
            }

            // An existing pool with this name is reused unchanged; only the assignment below
            // applies to it.
            ApplicationPool appPool = _serverManager.ApplicationPools[name];
            if (appPool == null)
            {
                _serverManager.ApplicationPools.Add(name);
                appPool = _serverManager.ApplicationPools[name];
                appPool.Name = name;
                appPool.ManagedPipelineMode = ManagedPipelineMode.Integrated;
                appPool.ManagedRuntimeVersion = framework;

                // A specific user is set only when both name and password are non-empty; otherwise
                // the pool uses its own pool identity.
                if (!string.IsNullOrEmpty(identityUserName) && !string.IsNullOrEmpty(identityPassword))
                {
                    appPool.ProcessModel.IdentityType = ProcessModelIdentityType.SpecificUser;
                    appPool.ProcessModel.UserName = identityUserName;
                    appPool.ProcessModel.Password = identityPassword;
                }
                else
                {
                    appPool.ProcessModel.IdentityType = ProcessModelIdentityType.ApplicationPoolIdentity;
                }
            }

            // Assign pool to site and, as their default, to its applications
            site.ApplicationDefaults.ApplicationPoolName = name;
            // ApplicationDefaults covers applications without their own pool setting, and the root
            // application is set explicitly.
            site.Applications[0].ApplicationPoolName = name;
            _userMsg.AppendLine(string.Format(" > Application pool added: {0}", name));
            return appPool;
        }
    }
}

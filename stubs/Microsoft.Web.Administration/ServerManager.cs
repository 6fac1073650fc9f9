// Stand-in for IIS's configuration API (Microsoft.Web.Administration), which is not on these
// machines. It keeps the configuration in applicationHost.config in the working directory, in
// IIS's own layout, and holds only the members that IISautomat calls.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// Only Integrated is defined in this stub; the library's enum also has Classic.
    /// </summary>
    public enum ManagedPipelineMode { Integrated }

    /// <summary>
    /// Only two identity types are defined in this stub; the library's enum also has LocalSystem,
    /// LocalService and NetworkService.
    /// </summary>
    public enum ProcessModelIdentityType { SpecificUser, ApplicationPoolIdentity }

    public class ServerManager
    {
        private const string ConfigFile = "applicationHost.config";
        private readonly XDocument _document;

        // Loads the configuration file when it exists. Nothing is written before CommitChanges.
        public ServerManager()
        {
            _document = File.Exists(ConfigFile) ? XDocument.Load(ConfigFile) : new XDocument(new XElement("configuration"));
            XElement host = ConfigurationElement.Child(_document.Root, "system.applicationHost");
            ApplicationPools = new ApplicationPoolCollection(ConfigurationElement.Child(host, "applicationPools"));
            Sites = new SiteCollection(ConfigurationElement.Child(host, "sites"));
        }

        public SiteCollection Sites { get; }

        public ApplicationPoolCollection ApplicationPools { get; }

        public void CommitChanges()
        {
            _document.Save(ConfigFile);
        }
    }

    // Each class wraps its element of the one configuration document.
    public class ConfigurationElement
    {
        internal ConfigurationElement(XElement element)
        {
            Element = element;
        }

        internal XElement Element { get; }

        // The child element of that name, added when it is not there yet.
        internal static XElement Child(XElement parent, string name)
        {
            XElement child = parent.Element(name);
            if (child == null)
            {
                child = new XElement(name);
                parent.Add(child);
            }
            return child;
        }
    }

    public class SiteCollection : ConfigurationElement
    {
        internal SiteCollection(XElement element) : base(element) { }

        // A new site has a root application "/" on physicalPath and one http binding on the port
        // with no host name. A site name is used once.
        public Site Add(string name, string physicalPath, int port)
        {
            // The site added here gets no id attribute, unlike the library, which gives each added
            // site an id.
            if (Element.Elements("site").Any(e => (string)e.Attribute("name") == name))
                throw new InvalidOperationException(string.Format("A site named '{0}' already exists.", name));
            var site = new XElement("site", new XAttribute("name", name));
            Element.Add(site);
            new ApplicationCollection(site).Add("/", physicalPath);
            Child(site, "bindings").Add(new XElement("binding",
                new XAttribute("protocol", "http"), new XAttribute("bindingInformation", string.Format("*:{0}:", port))));
            return new Site(site);
        }
    }

    public class Site : ConfigurationElement
    {
        internal Site(XElement element) : base(element) { }

        public ApplicationDefaults ApplicationDefaults => new ApplicationDefaults(Child(Element, "applicationDefaults"));

        public BindingCollection Bindings => new BindingCollection(Child(Element, "bindings"));

        public bool ServerAutoStart { set => Element.SetAttributeValue("serverAutoStart", value); }

        public ApplicationCollection Applications => new ApplicationCollection(Element);
    }

    public class ApplicationDefaults : ConfigurationElement
    {
        internal ApplicationDefaults(XElement element) : base(element) { }

        public string ApplicationPoolName { set => Element.SetAttributeValue("applicationPool", value); }
    }

    public class BindingCollection : ConfigurationElement
    {
        internal BindingCollection(XElement element) : base(element) { }

        // The binding is not in the list until it is added.
        public Binding CreateElement() => new Binding(new XElement("binding"));

        public void Clear() => Element.Elements("binding").Remove();

        public void Add(Binding binding) => Element.Add(binding.Element);
    }

    public class Binding : ConfigurationElement
    {
        internal Binding(XElement element) : base(element) { }

        public string Protocol { set => Element.SetAttributeValue("protocol", value); }

        public string BindingInformation { set => Element.SetAttributeValue("bindingInformation", value); }
    }

    public class ApplicationCollection : ConfigurationElement
    {
        internal ApplicationCollection(XElement site) : base(site) { }

        public Application this[int index] => new Application(Element.Elements("application").ElementAt(index));

        // A new application has a root virtual directory "/" on physicalPath.
        public void Add(string path, string physicalPath)
        {
            // Returns nothing in this stub, unlike the library, whose Add returns the new
            // Application.
            var application = new XElement("application", new XAttribute("path", path));
            XElement last = Element.Elements("application").LastOrDefault();
            if (last == null) Element.Add(application); else last.AddAfterSelf(application);
            new VirtualDirectoryCollection(application).Add("/", physicalPath);
        }
    }

    public class Application : ConfigurationElement
    {
        internal Application(XElement element) : base(element) { }

        public VirtualDirectoryCollection VirtualDirectories => new VirtualDirectoryCollection(Element);

        public string ApplicationPoolName { set => Element.SetAttributeValue("applicationPool", value); }
    }

    public class VirtualDirectoryCollection : ConfigurationElement
    {
        internal VirtualDirectoryCollection(XElement application) : base(application) { }

        public void Add(string path, string physicalPath)
        {
            Element.Add(new XElement("virtualDirectory", new XAttribute("path", path), new XAttribute("physicalPath", physicalPath)));
        }
    }

    public class ApplicationPoolCollection : ConfigurationElement
    {
        internal ApplicationPoolCollection(XElement element) : base(element) { }

        // The pool of that name, or null.
        public ApplicationPool this[string name]
        {
            get
            {
                XElement pool = Element.Elements("add").FirstOrDefault(e => (string)e.Attribute("name") == name);
                return pool == null ? null : new ApplicationPool(pool);
            }
        }

        /// <summary>
        /// Returns nothing in this stub, unlike the library, whose Add returns the new
        /// ApplicationPool.
        /// </summary>
        public void Add(string name) => Element.Add(new XElement("add", new XAttribute("name", name)));
    }

    public class ApplicationPool : ConfigurationElement
    {
        internal ApplicationPool(XElement element) : base(element) { }

        public string Name { set => Element.SetAttributeValue("name", value); }

        public ManagedPipelineMode ManagedPipelineMode { set => Element.SetAttributeValue("managedPipelineMode", value); }

        public string ManagedRuntimeVersion { set => Element.SetAttributeValue("managedRuntimeVersion", value); }

        public ApplicationPoolProcessModel ProcessModel => new ApplicationPoolProcessModel(Child(Element, "processModel"));
    }

    public class ApplicationPoolProcessModel : ConfigurationElement
    {
        internal ApplicationPoolProcessModel(XElement element) : base(element) { }

        public ProcessModelIdentityType IdentityType { set => Element.SetAttributeValue("identityType", value); }

        public string UserName { set => Element.SetAttributeValue("userName", value); }

        public string Password { set => Element.SetAttributeValue("password", value); }
    }
}

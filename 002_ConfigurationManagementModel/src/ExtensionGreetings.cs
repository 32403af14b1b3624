/*
 * Keeps one greeting file name per profile in memory and stores the list as greetings.xml in a
 * given folder. Setting a name replaces any existing entry for that profile, and an empty name
 * removes it. Save writes an overrides root with one element per greeting. Load replaces the list
 * from that file, or empties it when the folder is missing.
 */
namespace ConfigurationManagementModel
{
    using GenericUtilsNet;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using SOLLAVEX.Configuration;

    public class ExtensionGreetings : IExtensionGreetings
    {
        string folder;

        public ExtensionGreetings(string folder)
        {
            this.folder = folder;
            this.Greetings = new List<Greeting>();
        }

        public List<Greeting> Greetings { get; set; }

        public string GetGreetingFileName(ProfileType profile)
        {
            var greeting = Greetings.FirstOrDefault(x => x.Type == profile);
            // A profile with no entry gives an empty string, not null.
            if (greeting == null)
                return "";

            return greeting.FileName;
        }

        public void SetGreetingFileName(ProfileType profile, string fileName)
        {
            var greeting = Greetings.FirstOrDefault(x => x.Type == profile);
            if (greeting != null)
                Greetings.Remove(greeting);

            // Passing "" clears the profile's override. Only the first matching entry was removed
            // above, so the list stays at one entry per profile only if it is changed solely
            // through this method.
            if (fileName != "")
            {
                Greetings.Add(new Greeting()
                {
                    Type = profile,
                    FileName = fileName
                });
            }
        }

        public void Save()
        {
            var grElem = new XElement("overrides");
            Greetings
                .Select(x => x.ToXml())
                .ForEach(x => grElem.Add(x));

            if (!Directory.Exists(this.folder))
            {
                // Creating the folder first lets the FileStream below open a path inside it.
                Directory.CreateDirectory(this.folder);
            }

            // FileMode.Create truncates any existing file, so each save replaces the whole
            // document.
            using var fs = new FileStream(XmlFile, FileMode.Create);
            new XDocument(
                new XDeclaration("1.0", "UTF-8", "yes"),
                grElem
            ).Save(fs);
        }

        public void Load()
        {
            try
            {
                if (Directory.Exists(folder))
                {
                    // A missing file, malformed XML or a missing overrides root throws here; the
                    // empty catch then leaves Greetings unchanged, because it is assigned only
                    // after the whole query succeeds.
                    var document = XDocument.Load(this.XmlFile);
                    Greetings = document.Element("overrides")
                                        .Elements("greeting")
                                        .Select(x => Greeting.FromXML(x))
                                        .ToList();
                }
                else
                {
                    // A missing folder means there are no overrides, so the list in memory is
                    // emptied.
                    Greetings.Clear();
                }
            }
            catch
            {

            }
        }

        private string XmlFile => Path.Combine(folder, "greetings.xml");
    }
}

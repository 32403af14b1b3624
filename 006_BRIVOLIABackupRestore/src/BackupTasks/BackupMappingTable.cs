/*
 * Writes an XML table that pairs each DN number and each extension group name with an ID taken
 * from the object's GetHashCode, and stores it in the archive as OtherSettings/MappingTable.xml.
 * It runs only for normal phone-system backups, never for support copies.
 */
using System.Xml;
using _BRIVOLIA.Tasks;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.BackupRestore.BackupTasks
{
    class BackupMappingTable : BaseTask
    {
        readonly _brivoliaBackup _owner;

        public BackupMappingTable(_brivoliaBackup owner)
        {
            _owner = owner;
            Name = "Creating Mapping Table...";
            Description = "Creating Mapping Table...";
            HasProgress = true;
            CurrentProgressValue = 0;
            // 3 is a placeholder until BackupTable knows the DN and group counts.
            MaxProgressValue = 3;
            MaxProgressFixed = false;
            _action = BackupTable;
            SkipTask = () => !owner.Options.IncludePhoneSystem || owner.GenerateSupportInfo;
        }

        private void BackupTable(BaseTask task)
        {
            if (!CanContinue)
                return;

            var xmlWriterSettings = new XmlWriterSettings
            {
                Encoding = System.Text.Encoding.UTF8,
                Indent = true,
                IndentChars = "    "
            };

            using (var memStream = new MemoryStream())
            using (var xmlWriter = XmlWriter.Create(memStream, xmlWriterSettings))
            {
                xmlWriter.WriteStartDocument();
                xmlWriter.WriteStartElement("Mappings");
                xmlWriter.WriteStartElement("DNMappings");

                // Progress advances once per DN and once per group, so the maximum set below is
                // reached exactly when both loops finish.
                using (var dnColl = _owner.PhoneSystemRoot.GetDN().GetDisposer())
                using (var groups = _owner.PhoneSystemRoot.GetExtensionGroups().GetDisposer())
                {
                    MaxProgressValue = dnColl.Length + groups.Length;
                    MaxProgressFixed = true;

                    foreach (var dn in dnColl)
                    {
                        xmlWriter.WriteStartElement("DN");
                        xmlWriter.WriteAttributeString("No", dn.Number);
                        // The ID is the snapshot's GetHashCode written as a decimal string.
                        xmlWriter.WriteAttributeString("ID", ((IOMSnapshot)dn).GetHashCode().ToString());
                        xmlWriter.WriteEndElement();
                        CurrentProgressValue++;
                        FireProgressChanged();
                    }

                    xmlWriter.WriteEndElement();
                    // Returning here or further down abandons the stream, so a cancelled run
                    // archives no mapping table.
                    if (!CanContinue)
                        return;

                    xmlWriter.WriteStartElement("GroupMappings");
                    foreach (var group in groups)
                    {
                        xmlWriter.WriteStartElement("Group");
                        xmlWriter.WriteAttributeString("Name", group.Name);
                        xmlWriter.WriteAttributeString("ID", ((IOMSnapshot)group).GetHashCode().ToString());
                        xmlWriter.WriteEndElement();
                        CurrentProgressValue++;
                        FireProgressChanged();//group items
                    }

                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndDocument();
                    xmlWriter.Flush();
                    if (!CanContinue)
                        return;

                    // Rewind after the flush so ZipFile reads the whole document from the start.
                    // Path.Combine puts the platform's directory separator into the entry name.
                    memStream.Seek(0, SeekOrigin.Begin);
                    _owner.ZipFile(Path.Combine("OtherSettings", "MappingTable.xml"), memStream);
                }
            }
        }
    }
}

/*
 * Rebuilds directory files in the provisioning folder on a debounced timer, and tracks extensions
 * to keep quick web meetings current. Configuration events and StartAsync call TriggerGenerate,
 * which pushes a single one-shot timer 3 seconds out. When the timer fires, PhBookGenerator builds
 * the shared company files through GenerateCompanyPhonebook and hands the sorted list to
 * SavePersPhoneBook for the per-device files. Every file is written to memory, copied to a
 * temporary file and swapped into place by CreateBookFile. While multi-company mode is on,
 * generation is skipped, and DeleteAllPbFiles replaces the shared files with empty placeholders
 * and removes the per-device ones.
 */
using System.Text;
using System.Xml;
using ExtensionUtils;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;
using _torreLin.ObjectModelManager;
using _torreLin.Webmeeting;
using LoggerNet;

namespace _torreLin.Phonebook
{
    internal class PBExtensionMonitor : IHostedService
    {
        /// <summary>
        /// False while multi-company mode is on; PhBookGenerator checks it when the timer fires, so
        /// a run queued before the mode switched does nothing.
        /// </summary>
        internal bool IsEnabled { get; set; } = true;
        /// <summary>
        /// Last seen state of each known extension, keyed by the extension object's GetHashCode;
        /// Update compares against these values to decide whether the quick meeting needs
        /// refreshing, and removes the entry on delete.
        /// </summary>
        private readonly Dictionary<int, PBExtension> _extList = new();
        private readonly System.Threading.Timer _tmPhBookGenerator;
        private readonly IObjectModelManager objectModelManager;
        private readonly IPhoneSystem phoneSystem;
        private readonly ILogger<PBExtensionMonitor> logger;
        public PBExtensionMonitor(IObjectModelManager objectModelManager, IPhoneSystem phoneSystem, ILogger<PBExtensionMonitor> logger)
        {
            this.objectModelManager = objectModelManager;
            this.phoneSystem = phoneSystem;
            this.logger = logger;
            // Created with both due time and period infinite, so it never fires until
            // TriggerGenerate sets a due time, and each run fires once rather than periodically.
            _tmPhBookGenerator = new(PhBookGenerator, null, Timeout.Infinite, Timeout.Infinite);
        }

        #region Private methods

        /// <summary>
        /// Timer callback. Any exception during generation is logged and generation is queued again
        /// 3 seconds later, so a failure that persists is retried about every 3 seconds until a run
        /// succeeds or the service stops.
        /// </summary>
        private void PhBookGenerator(object state)
        {
            if (!IsEnabled)
                return;
            try
            {
                logger.LogInformation("Phonebook files will be regenerated");
                GeneratePhonebook();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                logger.LogInformation("Reschedulling phonebook generation..");
                TriggerGenerate();
            }
        }

        private void GeneratePhonebook()
        {
            string provisioningPath = phoneSystem.GetProvisioningPath();
            // Any value other than "1", including a missing parameter, keeps first-name-first
            // order. A value of "1" swaps the name arguments given to every PhoneBookObj, so FName
            // holds the last name and sorting follows the last name.
            bool firstNameFormat = phoneSystem.GetParameterValue("PHONEBOOK_LAST_FIRST") != "1";
            // Company and personal files are built under one lock on the shared Type object, so
            // this run is serialized with any other code that locks the same object.
            lock (typeof(ObjectModelUtilities))
            {
                var companyPhonebook = GenerateCompanyPhonebook(provisioningPath, firstNameFormat);
                // Runs after the company files because the personal files start from the returned
                // company list.
                SavePersPhoneBook(provisioningPath, companyPhonebook, firstNameFormat);
            }
        }

        /// <summary>
        /// Removes the per-device files, named by the device MAC in lower case plus -directory.xml,
        /// for every device whose template file name contains the matched text; failures to delete
        /// are ignored.
        /// </summary>
        private void DeletePersPhoneBook()
        {
            string provisioningPath = phoneSystem.GetProvisioningPath();
            using (var exts = phoneSystem.GetExtensions().GetDisposer())
            {
                foreach (Extension ext in exts)
                {
                    foreach (var dev in ext.PhoneDevices.Where(x => x.TemplateFilename.Contains("polycom", StringComparison.OrdinalIgnoreCase)))
                    {
                        string notebookFile = Path.Combine(provisioningPath, $"{dev.MAC.ToLowerInvariant()}-directory.xml");
                        try
                        {
                            File.Delete(notebookFile);
                        }
                        catch
                        {
                            //Can block on netinstall
                        }
                    }
                }
            }
        }

        private void SavePersPhoneBook(string provisioningPath, IEnumerable<PhoneBookObj> companyList, bool firstNameFormat)
        {
            // The parameterless UTF8Encoding emits no byte-order mark, so each file starts
            // directly with the XML declaration.
            Encoding utf8WithoutBOM = new UTF8Encoding();
            using (var exts = phoneSystem.GetExtensions().GetDisposer())
            {
                foreach (Extension ext in exts)
                {
                    // Built once per extension, on its first matching device, and reused for that
                    // extension's other devices, each of which still gets its own MAC-named file.
                    List<PhoneBookObj> phBook = null;
                    foreach (var dev in ext.PhoneDevices.Where(x => x.TemplateFilename.Contains("polycom", StringComparison.OrdinalIgnoreCase)))
                    {
                        string notebookFile = Path.Combine(provisioningPath, $"{dev.MAC.ToLowerInvariant()}-directory.xml");
                        if (phBook == null)
                        {
                            // With PERS_PHBK_ONLY set to "1" the file holds only the extension's
                            // own entries. Otherwise those entries are added to a copy of the
                            // company list, so the list passed in is not modified.
                            if (phoneSystem.GetParameterValue("PERS_PHBK_ONLY") == "1")
                            {
                                phBook = new();
                            }
                            else
                            {
                                phBook = new List<PhoneBookObj>(companyList);
                            }
                            using (var phBookEntres = ext.GetPhoneBookEntries().GetDisposer())
                            {
                                // Uses the same first/last swap as the company list, so personal
                                // and company entries sort together by one key.
                                if (firstNameFormat)
                                {
                                    foreach (PhoneBookEntry pbEntry in phBookEntres)
                                    {
                                        phBook.Add(new PhoneBookObj(pbEntry.FirstName, pbEntry.LastName, pbEntry.PhoneNumber.Trim(),
                                            pbEntry.AddressNumberOrData5));
                                    }
                                }
                                else
                                {
                                    foreach (PhoneBookEntry pbEntry in phBookEntres)
                                    {
                                        phBook.Add(new PhoneBookObj(pbEntry.LastName, pbEntry.FirstName, pbEntry.PhoneNumber.Trim(),
                                            pbEntry.AddressNumberOrData5));
                                    }
                                }
                            }
                            // Sorted by FullName after merging, so personal entries fall among the
                            // company entries alphabetically; e.g. a personal "Anna Berg" lands
                            // before a company "Bob Lee".
                            phBook = phBook.OrderBy(x => x.FullName).ToList();
                        }
                        // A book with no entries is removed instead of written, and the device
                        // is skipped whether or not the deletion succeeds.
                        if (phBook.Count == 0)
                        {
                            try
                            {
                                File.Delete(notebookFile);
                                continue;
                            }
                            catch
                            {
                                continue;
                            }
                        }
                        // With CheckCharacters off, names containing characters that XML forbids
                        // are written without throwing.
                        XmlWriterSettings settings = new XmlWriterSettings() { Encoding = utf8WithoutBOM, Indent = true, CheckCharacters = false };
                        using var mStream = new MemoryStream();
                        XmlWriter writer = XmlWriter.Create(mStream, settings);
                        writer.WriteStartDocument();
                        writer.WriteComment("$RCSfile: 000000000000-directory~.xml,v $  $Revision: 1.3 $ ");
                        writer.WriteStartElement("directory");
                        writer.WriteStartElement("item_list");
                        int cntContacts = 0;
                        foreach (var pbEntry in phBook)
                        {
                            cntContacts++;
                            writer.WriteStartElement("item");
                            writer.WriteElementString("ln", pbEntry.LName);
                            writer.WriteElementString("fn", pbEntry.FName);
                            writer.WriteElementString("ct", pbEntry.PhoneNo);
                            writer.WriteElementString("rt", "0");
                            // A null value still writes an empty dc element, so every item carries
                            // the same child elements as in the company directory file.
                            writer.WriteElementString("dc", null);
                            writer.WriteElementString("ad", "0");
                            writer.WriteElementString("ar", "0");
                            writer.WriteElementString("bw", "1");
                            writer.WriteElementString("bb", "0");
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                        writer.Flush();
                        // The writer is flushed first so the memory stream holds the whole
                        // document before CreateBookFile copies it from the start.
                        string tempFile = CreateBookFile(notebookFile, mStream);
                        writer.Dispose();
                        // A non-null result is the previous file that could not be removed during
                        // the swap; one more delete is attempted, and a second failure is ignored.
                        if (tempFile != null && File.Exists(tempFile))
                        {
                            try
                            {
                                File.Delete(tempFile);
                                continue;
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Clears the shared files while generation is disabled. Each file is removed or, if
        /// locked, renamed, and most are recreated holding an empty root element, so a device that
        /// fetches them receives an empty directory rather than a missing file.
        /// </summary>
        private void DeleteAllPbFiles()
        {
            var provisioningPath = phoneSystem.GetProvisioningPath();
            List<string> filePaths = new();
            filePaths.Add(SafeDelete(Path.Combine(provisioningPath, "gs_phonebook.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<AddressBook/>"));
            filePaths.Add(SafeDelete(Path.Combine(provisioningPath, "phonebook.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<AddressBook/>"));
            filePaths.Add(SafeDelete(Path.Combine(provisioningPath, "snom_phonebook.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<tbook complete=\"true\"/>"));
            filePaths.Add(SafeDelete(Path.Combine(provisioningPath, "000000000000-directory.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<directory/>"));
            filePaths.Add(SafeDelete(Path.Combine(provisioningPath, "yealink_phonebook.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<XXXIPPhoneDirectory/>"));
            filePaths.Add(SafeDelete(Path.Combine(provisioningPath, "cisco_phonebook.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<CiscoIPPhoneDirectory/>"));
            // A null content leaves no file behind, while the "" passed for the CSV recreates it
            // as an empty file.
            filePaths.Add(SafeDelete(Path.Combine(provisioningPath, "BRIVOLIAPhone-directory.xml"), null));
            filePaths.Add(SafeDelete(Path.Combine(provisioningPath, "fanvil_phonebook.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<PhoneBook/>"));
            filePaths.Add(SafeDelete(Path.Combine(provisioningPath, "gigaset_phonebook.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<list/>"));
            filePaths.Add(SafeDelete(Path.Combine(provisioningPath, "aastra_phonebook.csv"), ""));

            // Only files that could not be deleted were renamed to .tmp and returned here; each
            // gets one more attempt after a 100 ms pause, and remaining failures are ignored.
            foreach (var f in filePaths.Where(x => x != null))
            {
                System.Threading.Thread.Sleep(100);
                try
                {
                    if (File.Exists(f))
                    {
                        File.Delete(f);
                    }
                }
                catch
                {
                }
            }
            // Per-device files are removed as well, since they also carry company entries.
            DeletePersPhoneBook();
        }


        /// <summary>
        /// Returns null when the file was deleted or was absent. If the delete throws, the file is
        /// moved to file.tmp, replacing an older .tmp, and that path is returned so the caller can
        /// retry. When emptyContent is non-null, a file holding that text is then created at the
        /// original path.
        /// </summary>
        private static string SafeDelete(string file, string emptyContent)
        {
            string tempFile = null;
            try
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
            catch
            {
                tempFile = file + ".tmp";
                try
                {
                    if (File.Exists(tempFile))
                    {
                        File.Delete(tempFile);
                    }
                    File.Move(file, tempFile);
                }
                catch
                {
                }
            }
            if (emptyContent != null)
            {
                using (StreamWriter sw = File.CreateText(file))
                {
                    sw.Write(emptyContent);
                }
            }
            return tempFile;
        }


        /// <summary>
        /// Builds every shared directory at once: one MemoryStream and XmlWriter per target, keyed
        /// by the same key as its path in files, plus a StreamWriter for the CSV. All roots are
        /// opened, the sorted entries are written to each document in one pass, and then each
        /// document is closed and swapped into place. Returns the sorted list so SavePersPhoneBook
        /// can start from it.
        /// </summary>
        public List<PhoneBookObj> GenerateCompanyPhonebook(string provisioningPath, bool firstNameFormat)
        {
            Encoding utf8WithoutBOM = new UTF8Encoding();
            StreamWriter dbookAstra = new StreamWriter(new MemoryStream());
            Dictionary<string, XmlWriter> streamDict = new();
            Dictionary<string, string> files = new();
            Dictionary<string, MemoryStream> memStreamDict = new();
            files["grandStreamXml"] = Path.Combine(provisioningPath, "gs_phonebook.xml");
            files["grandStreamXml2"] = Path.Combine(provisioningPath, "phonebook.xml");
            files["snomXml"] = Path.Combine(provisioningPath, "snom_phonebook.xml");
            files["polycomXml"] = Path.Combine(provisioningPath, "000000000000-directory.xml");
            files["yealinkXml"] = Path.Combine(provisioningPath, "yealink_phonebook.xml");
            files["ciscoXml"] = Path.Combine(provisioningPath, "cisco_phonebook.xml");
            files["fanvil"] = Path.Combine(provisioningPath, "fanvil_phonebook.xml");
            files["gigaset"] = Path.Combine(provisioningPath, "gigaset_phonebook.xml");

            XmlWriterSettings settings = new XmlWriterSettings() { Encoding = utf8WithoutBOM, Indent = true, CheckCharacters = false };
            // streamDict and memStreamDict share the keys of files; the closing loop relies on
            // this to pair each writer with its stream and target path.
            foreach (var f in files)
            {
                var ms = memStreamDict[f.Key] = new MemoryStream();
                streamDict[f.Key] = XmlWriter.Create(ms, settings);
            }
            XmlWriter polycomWriter = streamDict["polycomXml"];
            polycomWriter.WriteStartDocument();
            polycomWriter.WriteComment("$RCSfile: 000000000000-directory~.xml,v $  $Revision: 1.3 $ ");
            polycomWriter.WriteStartElement("directory");
            polycomWriter.WriteStartElement("item_list");

            XmlWriter grandStreamWriter = streamDict["grandStreamXml"];
            grandStreamWriter.WriteStartDocument();
            grandStreamWriter.WriteStartElement("AddressBook");

            XmlWriter grandStream2Writer = streamDict["grandStreamXml2"];
            grandStream2Writer.WriteStartDocument();
            grandStream2Writer.WriteStartElement("AddressBook");

            XmlWriter snomWriter = streamDict["snomXml"];
            snomWriter.WriteStartDocument();
            snomWriter.WriteStartElement("tbook");
            // When this parameter is missing, the complete attribute is left off the tbook root.
            var complete = phoneSystem.GetParameterValue("SNOM_TBOOK");
            if (complete != null)
            {
                snomWriter.WriteAttributeString("complete", complete);
            }

            XmlWriter yealinkWriter = streamDict["yealinkXml"];
            yealinkWriter.WriteStartDocument();
            yealinkWriter.WriteStartElement("XXXIPPhoneDirectory");
            // Title and Prompt are written once here, before any DirectoryEntry, as fixed header
            // elements of this root.
            yealinkWriter.WriteAttributeString("clearlight", "true");
            yealinkWriter.WriteElementString("Title", "Phonelist");
            yealinkWriter.WriteElementString("Prompt", "Prompt");

            XmlWriter ciscoWriter = streamDict["ciscoXml"];
            ciscoWriter.WriteStartDocument();
            ciscoWriter.WriteStartElement("CiscoIPPhoneDirectory");

            XmlWriter fanvilWriter = streamDict["fanvil"];
            fanvilWriter.WriteStartDocument();
            fanvilWriter.WriteStartElement("PhoneBook");

            XmlWriter gigasetWriter = streamDict["gigaset"];
            gigasetWriter.WriteStartDocument();
            gigasetWriter.WriteStartElement("list");

            var companyList = new List<PhoneBookObj>();

            // Hot-desking extensions are filtered out before enumeration, so they never appear in
            // the company directory.
            using (var exts = phoneSystem.GetExtensions().GetDisposer(x => !x.IsHotdesking()))
            {
                foreach (Extension ext in exts)
                {
                    // Extensions with neither a first nor a last name, and those with
                    // DONT_SHOW_EXT_IN_PHBK set to "1", are left out.
                    if (string.IsNullOrWhiteSpace(ext.FirstName + ext.LastName))
                        continue;

                    if (ext.GetPropertyValue("DONT_SHOW_EXT_IN_PHBK") == "1")
                        continue;

                    // With first-name order, "John" "Smith" gives FullName "John Smith". With
                    // last-name order the arguments swap, giving FName "Smith", LName "John" and
                    // FullName "Smith John".
                    if (firstNameFormat)
                        companyList.Add(new PhoneBookObj(ext.FirstName, ext.LastName, ext.Number, ext.EmailAddress));
                    else
                        companyList.Add(new PhoneBookObj(ext.LastName, ext.FirstName, ext.Number, ext.EmailAddress));
                }
            }

            // Shared tenant entries are appended after the extensions; their phone numbers are
            // trimmed, while extension numbers are used as they are.
            using (Tenant phs = phoneSystem.GetTenant())
            {
                using var phBookEntries = phs.GetPhoneBookEntries().GetDisposer();
                if (firstNameFormat)
                    companyList.AddRange(phBookEntries.Select(x => new PhoneBookObj(x.FirstName, x.LastName, x.PhoneNumber.Trim(), x.AddressNumberOrData5)));
                else
                    companyList.AddRange(phBookEntries.Select(x => new PhoneBookObj(x.LastName, x.FirstName, x.PhoneNumber.Trim(), x.AddressNumberOrData5)));
            }

            // One sort covers extensions and shared entries together, so the output is ordered by
            // FullName regardless of source.
            companyList = companyList.OrderBy(x => x.FullName).ToList();

            foreach (var phEntry in companyList)
            {
                SavePhoneBookEntry(streamDict, dbookAstra, phEntry);
            }

            // The item_list writer has two open elements, so its inner one is closed here; the
            // loop below closes one root element per writer.
            polycomWriter.WriteEndElement();

            List<string> dispose = new();
            foreach (var w in streamDict)
            {
                w.Value.WriteEndElement();
                w.Value.Flush();

                // Each writer is flushed before its stream is copied. Any old file that could not
                // be removed is collected and retried once all files are written.
                string temp = CreateBookFile(files[w.Key], memStreamDict[w.Key]);
                if (temp != null)
                    dispose.Add(temp);
                w.Value.Dispose();
            }
            dbookAstra.Flush();
            // The CSV has no header or root; the StreamWriter's memory stream is copied as it is
            // after Flush.
            string astraFile = CreateBookFile(Path.Combine(provisioningPath, "aastra_phonebook.csv"), dbookAstra.BaseStream);
            dbookAstra.Dispose();
            if (astraFile != null)
                dispose.Add(astraFile);

            // Cleanup failures are ignored; a leftover _old file is removed by CreateBookFile on
            // the next run before it renames the current file.
            foreach (var f in dispose)
            {
                if (File.Exists(f))
                {
                    try
                    {
                        File.Delete(f);
                    }
                    catch
                    {
                    }
                }
            }
            return companyList;
        }

        /// <summary>
        /// Writes src to a fresh temporary file, then replaces file by renaming: a stale _old copy
        /// is removed, the current file is renamed to _old, the temporary file is moved to the
        /// target name, and _old is deleted. Returns null on success, or the _old path when it
        /// could not be deleted. Exceptions from the copy, the first delete or the moves reach the
        /// caller, and from there PhBookGenerator's retry.
        /// </summary>
        private static string CreateBookFile(string file, Stream src)
        {
            string temp = Path.GetTempFileName();
            try
            {
                // The writer leaves the position at the end, so the stream is rewound before copying.
                src.Seek(0, SeekOrigin.Begin);
                using (var fStream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    src.CopyTo(fStream);
                }
                if (File.Exists(file + "_old"))
                {
                    File.Delete(file + "_old");
                }
                if (File.Exists(file))
                {
                    File.Move(file, file + "_old");
                }
                File.Move(temp, file);
            }
            catch
            {
                try
                {
                    File.Delete(temp);
                }
                catch
                {
                }
                throw;
            }
            if (File.Exists(file + "_old"))
            {
                try
                {
                    File.Delete(file + "_old");
                }
                catch
                {
                    return (file + "_old");
                }
            }
            return null;
        }

        /// <summary>
        /// Appends one contact to every open document and one line to the CSV. The caller opens
        /// each root beforehand and closes it afterwards, so this only writes whole child elements.
        /// The CSV line is "FName LName,PhoneNo", e.g. "John Smith,101".
        /// </summary>
        private static void SavePhoneBookEntry(Dictionary<string, XmlWriter> streamDict, StreamWriter astraStream, PhoneBookObj phObj)
        {
            astraStream.WriteLine(phObj.FName + " " + phObj.LName + "," + phObj.PhoneNo);
            var grandStreamWriter = streamDict["grandStreamXml"];
            grandStreamWriter.WriteStartElement("Contact");
            grandStreamWriter.WriteElementString("LastName", phObj.LName);
            grandStreamWriter.WriteElementString("FirstName", phObj.FName);
            grandStreamWriter.WriteStartElement("Phone");
            grandStreamWriter.WriteElementString("phonenumber", phObj.PhoneNo);
            grandStreamWriter.WriteElementString("accountindex", "0");
            grandStreamWriter.WriteEndElement();
            grandStreamWriter.WriteEndElement();


            var grandStream2Writer = streamDict["grandStreamXml2"];
            grandStream2Writer.WriteStartElement("Contact");
            grandStream2Writer.WriteElementString("LastName", phObj.LName);
            grandStream2Writer.WriteElementString("FirstName", phObj.FName);
            grandStream2Writer.WriteStartElement("Phone");
            grandStream2Writer.WriteElementString("phonenumber", phObj.PhoneNo);
            grandStream2Writer.WriteElementString("accountindex", "0");
            grandStream2Writer.WriteEndElement();
            grandStream2Writer.WriteEndElement();

            var gigasetWriter = streamDict["gigaset"];
            gigasetWriter.WriteStartElement("entry");
            gigasetWriter.WriteAttributeString("surname", phObj.LName);
            gigasetWriter.WriteAttributeString("name", phObj.FName);
            gigasetWriter.WriteAttributeString("office1", phObj.PhoneNo);
            gigasetWriter.WriteAttributeString("office2", "");
            gigasetWriter.WriteAttributeString("home1", "");
            gigasetWriter.WriteAttributeString("home2", "");
            gigasetWriter.WriteAttributeString("mobile1", "");
            gigasetWriter.WriteAttributeString("mobile2", "");
            gigasetWriter.WriteEndElement();

            var snomWriter = streamDict["snomXml"];
            snomWriter.WriteStartElement("item");
            snomWriter.WriteAttributeString("context", "active");
            snomWriter.WriteAttributeString("type", "colleagues");
            // A space joins the names only when both are non-empty, so "Reception" with an empty
            // last name is written as "Reception", without a trailing space.
            if (phObj.LName != string.Empty && phObj.FName != string.Empty)
            {
                snomWriter.WriteElementString("name", phObj.FName + " " + phObj.LName);
            }
            else
            {
                snomWriter.WriteElementString("name", phObj.FName + phObj.LName);
            }
            snomWriter.WriteElementString("number", phObj.PhoneNo);
            snomWriter.WriteEndElement();

            var polycomWriter = streamDict["polycomXml"];
            polycomWriter.WriteStartElement("item");
            polycomWriter.WriteElementString("ln", phObj.LName);
            polycomWriter.WriteElementString("fn", phObj.FName);
            polycomWriter.WriteElementString("ct", phObj.PhoneNo);
            polycomWriter.WriteElementString("rt", "0");
            polycomWriter.WriteElementString("dc", null);
            polycomWriter.WriteElementString("ad", "0");
            polycomWriter.WriteElementString("ar", "0");
            polycomWriter.WriteElementString("bw", "1");
            polycomWriter.WriteElementString("bb", "0");
            polycomWriter.WriteEndElement();

            var ciscoWriter = streamDict["ciscoXml"];
            var fanvilWriter = streamDict["fanvil"];
            // The three DirectoryEntry elements are opened together so that one name decision
            // below fills all of them; each is closed after its Telephone element.
            ciscoWriter.WriteStartElement("DirectoryEntry");
            fanvilWriter.WriteStartElement("DirectoryEntry");

            var yealinkWriter = streamDict["yealinkXml"];
            yealinkWriter.WriteStartElement("DirectoryEntry");

            if (phObj.LName != string.Empty && phObj.FName != string.Empty)
            {
                yealinkWriter.WriteElementString("Name", phObj.FName + " " + phObj.LName);
                ciscoWriter.WriteElementString("Name", phObj.FName + " " + phObj.LName);
                fanvilWriter.WriteElementString("Name", phObj.FName + " " + phObj.LName);
            }
            else
            {
                yealinkWriter.WriteElementString("Name", phObj.FName + phObj.LName);
                ciscoWriter.WriteElementString("Name", phObj.FName + phObj.LName);
                fanvilWriter.WriteElementString("Name", phObj.FName + phObj.LName);
            }

            yealinkWriter.WriteElementString("Telephone", phObj.PhoneNo);
            yealinkWriter.WriteEndElement();

            ciscoWriter.WriteElementString("Telephone", phObj.PhoneNo);
            ciscoWriter.WriteEndElement();

            fanvilWriter.WriteElementString("Telephone", phObj.PhoneNo);
            fanvilWriter.WriteEndElement();
        }

        #endregion

        #region IHostedService
        /// <summary>
        /// Every extension, including hot-desking ones, is registered before the change events are
        /// subscribed, so Update finds them already tracked. When enabled, generation is only
        /// queued, while the deletion of files when disabled runs here synchronously.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            IsEnabled = !phoneSystem.IsMultiCompanyMode();
            if (IsEnabled)
            {
                TriggerGenerate();
            }
            else
            {
                DeleteAllPbFiles();
            }
            using (var exts = phoneSystem.GetExtensions().GetDisposer())
                foreach (Extension ext in exts)
                {
                    // Each tracked extension is given TriggerGenerate as a callback.
                    _extList[ext.GetHashCode()] = new PBExtension(ext, TriggerGenerate);
                }
            objectModelManager.ParameterChanged += Instance_ParameterChanged;
            objectModelManager.PhoneBookEntryChanged += Instance_PhoneBookEntryCahnged;
            objectModelManager.ExtensionChanged += Instance_ExtensionChanged;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only DN notifications are passed on; other entity types are ignored.
        /// </summary>
        private void Instance_ExtensionChanged(NotificationEventArgs args, UpdateOperation op)
        {
            if (args.EntityName != "DN")
                return;
            Update(args.ConfObject as DN, op);
        }
        /// <summary>
        /// Any change to a shared or personal entry queues a full rebuild; the 3-second delay in
        /// TriggerGenerate merges a burst of edits into one run.
        /// </summary>
        private void Instance_PhoneBookEntryCahnged(NotificationEventArgs args, UpdateOperation op)
        {
            TriggerGenerate();
        }

        /// <summary>
        /// Handlers are detached before the timer is disposed, so no event can reschedule it
        /// afterwards; a TriggerGenerate call that still reaches the disposed timer throws inside
        /// its try and is only logged.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            objectModelManager.ParameterChanged -= Instance_ParameterChanged;
            objectModelManager.PhoneBookEntryChanged -= Instance_PhoneBookEntryCahnged;
            objectModelManager.ExtensionChanged -= Instance_ExtensionChanged;
            _tmPhBookGenerator.Change(Timeout.Infinite, Timeout.Infinite);
            _tmPhBookGenerator.Dispose();
            _extList.Clear();
            return Task.CompletedTask;
        }

        private void Instance_ParameterChanged(NotificationEventArgs args, UpdateOperation op)
        {
            // This is a direct cast, so the handler expects every ParameterChanged notification to
            // carry a Parameter.
            var parameter = (Parameter)args.ConfObject;
            if (parameter.Name == "MULTICOMPANYMODE")
            {
                // ik is true when generation should run, meaning the parameter was deleted or its
                // value is not "1". E.g. setting the value to "1" while enabled gives false, which
                // removes all files and disables generation; nothing happens when the state does
                // not change.
                var ik = op == UpdateOperation.eUpdateDelete || parameter.Value != "1";
                if (IsEnabled != ik)
                {
                    if (ik)
                    {
                        TriggerGenerate();
                    }
                    else
                    {
                        DeleteAllPbFiles();
                    }
                    // Set after TriggerGenerate; the timer fires 3 seconds later and by then sees
                    // the new value.
                    IsEnabled = ik;
                }
            }
            // Name order changes every entry and the sort key, so all files are rebuilt.
            if (parameter.Name.Equals("PHONEBOOK_LAST_FIRST"))
            {
                TriggerGenerate();
            }
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Each call pushes the one-shot timer's due time to 3 seconds from now, so repeated calls
        /// postpone a single run: calls at 0, 1 and 2 seconds produce one generation at about 5
        /// seconds.
        /// </summary>
        public void TriggerGenerate()
        {
            try
            {
                _tmPhBookGenerator.Change(3000, Timeout.Infinite);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        /// <summary>
        /// A deletion drops the tracked entry by hash. Other updates touch only non-hot-desking
        /// extensions, refreshing the quick meeting only when a field it uses has changed, and then
        /// storing the new values.
        /// </summary>
        public void Update(DN dn, UpdateOperation evType)
        {
            if (evType == UpdateOperation.eUpdateDelete)
            {
                // Only a DN that was tracked triggers regeneration and quick-meeting deletion, so
                // a delete for an unknown DN has no effect.
                if (_extList.Remove(dn.GetHashCode()))
                {
                    TriggerGenerate();
                    WebMeetingScheduler.DeleteQuickMeeting(dn.Number);
                }
                return;
            }

            if (dn is Extension ext && !ext.IsHotdesking())
            {
                if (_extList.TryGetValue(ext.GetHashCode(), out var extmmd))
                {
                    // A missing property counts as an empty name or a false flag, so an absent
                    // property compares equal to one stored as "" or "0".
                    string friendlyName = ext.GetPropertyValue("WM_FRIENDLYNAME") ?? "";
                    bool moderator = (ext.GetPropertyValue("WM_MODERATEPARTICIPANTS") ?? "0") == "1";
                    bool clickToCall = (ext.GetPropertyValue("WEBMEETING_CLICK_TO_CALL") ?? "0") == "1";

                    // check whether we need to update quick meeting:
                    if (extmmd.FirstName != ext.FirstName
                        || extmmd.LastName != ext.LastName
                        || extmmd.Email != ext.EmailAddress
                        || extmmd.WmFriendlyName != friendlyName
                        || extmmd.WmClickToCall != clickToCall
                        || extmmd.WmModerateParticipants != moderator
                        )
                    {
                        WebMeetingScheduler.UpdateQuickMeetingFor(ext);
                    }

                    // Number and Hide are cached but are not part of the comparison above, so
                    // changing only them does not refresh the quick meeting.
                    extmmd.Number = ext.Number;
                    extmmd.FirstName = ext.FirstName;
                    extmmd.LastName = ext.LastName;
                    extmmd.Email = ext.EmailAddress;
                    extmmd.Hide = ext.GetPropertyValue("DONT_SHOW_EXT_IN_PHBK") == "1";
                    extmmd.WmFriendlyName = friendlyName;
                    extmmd.WmModerateParticipants = moderator;
                    extmmd.WmClickToCall = clickToCall;
                }
                else
                {
                    // An extension not yet tracked is added, and its quick meeting is created or
                    // refreshed at once.
                    _extList[ext.GetHashCode()] = new PBExtension(ext, TriggerGenerate);
                    WebMeetingScheduler.UpdateQuickMeetingFor(ext);
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Name order is fixed at construction: FName and LName hold the names in display order, not
    /// necessarily first and last.
    /// </summary>
    internal class PhoneBookObj
    {
        public string FName;
        public string LName;
        public String PhoneNo;
        public string FullName;
        public string Email;

        public PhoneBookObj(String fName, String lName, String phoneNo, String eMail)
        {
            FName = fName;
            LName = lName;
            PhoneNo = phoneNo;
            Email = eMail.Trim();
            // This is the sort key for all directories. Trim drops the joining space when one part
            // is empty, e.g. "Reception" and "" give "Reception".
            FullName = $"{FName} {LName}".Trim();
        }
    }
}

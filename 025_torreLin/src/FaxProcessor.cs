/*
 * Turns fax records dropped into a ToSend folder into emails: each XML record names a TIFF image,
 * which is converted to PDF and mailed with a template to an address resolved from the record or
 * the phone system. A folder watcher and a 30 minute one-shot timer both signal one event, and a
 * single background loop wakes on it and rescans the whole folder, so any number of signals costs
 * one pass. Each record ends in one of three ways. A send or delivery failure writes an attempt
 * count into the XML and leaves the files in ToSend for a later pass. Reaching the attempt limit,
 * or a record that cannot be parsed or resolved, moves the files to Failed. A successful send
 * moves the image, PDF and record to Sent.
 */
using BitMiracle.LibTiff.Classic;
using GenericUtilsNet;
using LoggerNet;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using SOLLAVEX.Configuration;
using ExtensionUtils;
using _torreLin.TifToPDF;
using _BRIVOLIA.Mail;
using QRCoder;

namespace _torreLin
{
    internal class FaxProcessor : IHostedService
    {
        /// <summary>
        /// Absolute folder paths, built once in the constructor; every file move and scan in the
        /// class is relative to these three.
        /// </summary>
        private readonly string sSent;
        private readonly string sToSend;
        private readonly string sFailed;
        private FileSystemWatcher _fileWatcher;
        /// <summary>
        /// Records whose XML failed to load on one pass; a second load failure for the same path
        /// sends it to Failed instead of skipping it again.
        /// </summary>
        private readonly List<string> brokenXml = new List<string>();
        /// <summary>
        /// Signalled by the watcher handlers and the restart timer and awaited by the processing
        /// loop; because Run rescans the whole folder, coalesced signals lose no files.
        /// </summary>
        private readonly AsyncAutoResetEvent _fileEvent = new AsyncAutoResetEvent(true);
        /// <summary>
        /// One-shot 30 minute timer, re-armed after every pass and every restart, so it fires only
        /// after 30 quiet minutes; it is what drives retries of failed sends.
        /// </summary>
        private readonly Timer _tmRestart;
        private readonly Task _processingThread;
        private readonly CancellationToken _stopping;
        private readonly IPhoneSystem _phoneSystem;
        private readonly IMailSenderService _mailSenderService;
        /// <summary>
        /// Records whose last send failed and were rewritten in place; their Changed events are
        /// ignored so the rewrite does not immediately trigger another attempt.
        /// </summary>
        private readonly List<string> _failedXml = new List<string>();
        private readonly ILogger<FaxProcessor> logger;
        
        public FaxProcessor(IPhoneSystem phoneSystem, IMailSenderService mailSenderService, ILogger<FaxProcessor> logger,
            IHostApplicationLifetime hostApplicationLifetime)
        {
            _stopping = hostApplicationLifetime.ApplicationStopping;
            _mailSenderService = mailSenderService;
            this.logger = logger;
            _phoneSystem = phoneSystem;
            // All three folders are created up front so later moves and the watcher never hit a
            // missing directory.
            var faxesPath = Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Fax", "Faxes");
            sSent = Path.Combine(faxesPath, "Sent");
            if (!Directory.Exists(sSent))
            {
                Directory.CreateDirectory(sSent);
            }

            sToSend = Path.Combine(faxesPath, "ToSend");
            if (!Directory.Exists(sToSend))
            {
                Directory.CreateDirectory(sToSend);
            }

            sFailed = Path.Combine(faxesPath, "Failed");
            if (!Directory.Exists(sFailed))
            {
                Directory.CreateDirectory(sFailed);
            }
            
            // Due time 30 minutes with period Infinite, so the timer fires once; RestartMonitor
            // and the processing loop re-arm it with Change.
            _tmRestart = new Timer(RestartMonitor, null, (int)TimeSpan.FromMinutes(30).TotalMilliseconds,
                Timeout.Infinite);
            // The loop starts here, before StartAsync, and runs until ApplicationStopping is
            // cancelled; StopAsync hands back this task.
            _processingThread = ProcessingThread();
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            logger.LogInformation("FaxProcessor.Start() called");
            if (!Directory.Exists(sToSend))
            {
                return Task.CompletedTask;
            }

            try
            {
                // Only .xml records are watched; image and PDF files appear and move without
                // waking the loop.
                _fileWatcher = new FileSystemWatcher(sToSend, "*.xml");
                _fileWatcher.Changed += _fileWatcher_Changed;
                _fileWatcher.Created += _fileWatcher_Created;
                _fileWatcher.Renamed += _fileWatcher_Renamed;
                // FileName covers creates and renames, and LastWrite covers edits, matching the
                // three handlers attached above.
                _fileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
                _fileWatcher.IncludeSubdirectories = false;
                _fileWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                // With no watcher, processing still happens, but only when the restart timer fires
                // and signals the event.
                _fileWatcher = null;
            }

            return Task.CompletedTask;
        }

        private void _fileWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            logger.LogInformation("_fileWatcher_Renamed() triggered, file={Filename}", e.Name);
            _fileEvent.Set();
        }

        private void DoStop()
        {
            logger.LogInformation("FaxProcessor.DoStop() called");
            // Stops the restart timer (-1 is Timeout.Infinite) so it cannot recreate the watcher
            // while it is being torn down.
            _tmRestart.Change(Timeout.Infinite, Timeout.Infinite);

            if (_fileWatcher != null)
            {
                // Handlers are detached before Dispose so a late event cannot signal after the
                // watcher is gone.
                _fileWatcher.Created -= _fileWatcher_Created;
                _fileWatcher.Changed -= _fileWatcher_Changed;
                _fileWatcher.Renamed -= _fileWatcher_Renamed;
                _fileWatcher.Dispose();
                _fileWatcher = null;
            }
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            logger.LogInformation("Stopping");
            DoStop();
            // Completes only once the loop sees ApplicationStopping; DoStop itself does not end
            // the loop.
            return _processingThread;
        }

        private void _fileWatcher_Created(object sender, FileSystemEventArgs e)
        {
            logger.LogInformation("_fileWatcher_Created() triggered, file={Filename}", e.Name);
            _fileEvent.Set();
        }

        private void _fileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            logger.LogInformation("_fileWatcher_Changed triggered, file={Filename}", e.Name);
            // The onError callback in Run rewrites the record inside ToSend, which raises Changed;
            // skipping known-failed paths keeps that save from causing an instant retry, leaving
            // retries to the timer.
            bool known;
            lock (_failedXml)
            {
                known = _failedXml.Contains(e.FullPath, StringComparer.OrdinalIgnoreCase);
            }

            if (!known)
            {
                _fileEvent.Set();
            }
        }

        /// <summary>
        /// Runs on a timer thread: rebuilds the watcher, forces a full rescan, and re-arms itself,
        /// so a watcher that stopped reporting is replaced and failed sends are retried about every
        /// 30 minutes.
        /// </summary>
        private void RestartMonitor(object args)
        {
            if (_stopping.IsCancellationRequested)
            {
                return;
            }

            DoStop();
            StartAsync(CancellationToken.None).Wait();
            _fileEvent.Set();
            _tmRestart.Change((int)TimeSpan.FromMinutes(30).TotalMilliseconds, Timeout.Infinite);
        }

        private async Task ProcessingThread()
        {
            while (!_stopping.IsCancellationRequested)
            {
                try
                {
                    // Cancellation of ApplicationStopping makes this wait throw, and the catch
                    // turns that into a clean exit from the loop.
                    await _fileEvent.WaitAsync(_stopping);
                }
                catch
                {
                    break;
                }

                try
                {
                    // Exceptions escaping Run are logged and the loop continues, so one bad pass
                    // does not stop later ones.
                    await Run();
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                finally
                {
                    // Pushes the restart timer back by 30 minutes after each pass, so it fires
                    // only after 30 minutes with no pass.
                    _tmRestart.Change((int)TimeSpan.FromMinutes(30).TotalMilliseconds, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Read from the phone system on each access; a missing parameter, a lookup error or a
        /// non-integer value all fall back to 20.
        /// </summary>
        private int MaximumSendAttempts
        {
            get
            {
                try
                {
                    var param = _phoneSystem.GetParameterValue("FAXTOEMAIL_MAX_SEND_ATTEMPTS");
                    if (param != null)
                    {
                        return int.Parse(param);
                    }
                }
                catch
                {
                }

                return 20;
            }
        }

        private int SendAttemptDelay
        {
            get
            {
                try
                {
                    var param = _phoneSystem.GetParameterValue("FAXTOEMAIL_SEND_ATTEMPT_DELAY");
                    if (param != null)
                    {
                        return int.Parse(param);
                    }
                }
                catch
                {
                }

                return 900;
            }
        }

        /// <summary>
        /// Processes every record in ToSend in directory order; each file is parsed, checked
        /// against the attempt limit, then sent, with PrepareAndSend's callbacks and return value
        /// deciding where its files end up.
        /// </summary>
        private async Task Run()
        {
            logger.LogInformation("FaxProcessor.Run() called");
            string[] Filenames = Directory.GetFiles(sToSend, "*.xml");
            foreach (string sXml in Filenames)
            {
                logger.LogInformation("Processing {Filename}", sXml);
                XDocument doc = null;

                try
                {
                    doc = XDocument.Load(sXml);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    // First load failure: remember the path and skip it, since the file may still
                    // be being written; it is retried on the next pass.
                    if (!brokenXml.Contains(sXml))
                    {
                        brokenXml.Add(sXml);
                        continue;
                    }
                    else
                    {
                        // Second consecutive load failure: doc stays null, the IMGFILE lookup
                        // below throws into its empty catch, and the doc == null branch moves both
                        // files to Failed.
                        doc = null;
                    }
                }

                // A successful load, or the move to Failed, clears the path so a later failure
                // starts counting again.
                brokenXml.Remove(sXml);
                // Default image name is the record's base name, e.g. 123.xml gives 123.tif, used
                // when the record has no IMGFILE element.
                string tifName = Path.GetFileNameWithoutExtension(sXml) + ".tif";

                try
                {
                    tifName = doc.Element("FAX").Element("INFO").Element("IMGFILE").Value;
                }
                catch
                {
                }

                // Path.Combine returns tifName unchanged when IMGFILE holds an absolute path, so
                // both relative and absolute image names work.
                string tif = Path.Combine(sToSend, tifName);
                string xml = Path.GetFileName(sXml);

                if (doc == null)
                {
                    Log.Error("Broken xml/tif files are detected: " + xml + ", " + tifName +
                              ". They will be moved to Failed.");
                    SafeFileMoveRewrite(sXml, Path.Combine(sFailed, xml));
                    SafeFileMoveRewrite(tif, Path.Combine(sFailed, tifName));
                    continue;
                }

                // NOTIFICATION holds the retry bookkeeping (ATTEMPTS, ERROR, LASTATTEMPT) written
                // by the onError callback below.
                if (doc.Element("FAX").Element("NOTIFICATION") == null)
                {
                    doc.Element("FAX").Add(new XElement("NOTIFICATION"));
                }

                // Example: with the default limit of 20, a record at ATTEMPTS 19 gets one more
                // try; if it fails, onError writes 20 and the next pass moves it to Failed here.
                if (doc.Element("FAX").Element("NOTIFICATION").Attribute("ATTEMPTS") != null
                    && int.Parse(doc.Element("FAX").Element("NOTIFICATION").Attribute("ATTEMPTS").Value) >=
                    MaximumSendAttempts)
                {
                    Log.Error("Maximum sending attempts reached.");
                    Log.Error("Not processed files will be moved to 'Failed' folder.");
                    // The PDF is moved only when the record names one, since it may have been
                    // created by an earlier failed attempt.
                    if (doc.Element("FAX").Element("INFO").Element("PDFFILE") != null)
                    {
                        var pdf = doc.Element("FAX").Element("INFO").Element("PDFFILE").Value;
                        SafeFileMoveRewrite(pdf, Path.Combine(sFailed, Path.GetFileName(pdf)));
                    }

                    SafeFileMoveRewrite(sXml, Path.Combine(sFailed, xml));
                    SafeFileMoveRewrite(tif, Path.Combine(sFailed, tifName));
                    continue;
                }

                // The success callback runs only after the mail service accepted the message; it
                // moves the image, the PDF path passed back, and the record to Sent.
                var res = await PrepareAndSend(doc, tif, x =>
                    {
                        logger.LogInformation(
                            "Email was successfully sent. Processed files will be moved to 'Sent' folder.");
                        SafeFileMoveRewrite(tif, Path.Combine(sSent, tifName));
                        SafeFileMoveRewrite(x, Path.Combine(sSent, Path.GetFileName(x)));
                        // The record is moved last, so if an earlier move fails the record still
                        // sits in ToSend alongside what was left.
                        SafeFileMoveRewrite(sXml, Path.Combine(sSent, xml));
                        lock (_failedXml)
                        {
                            _failedXml.Remove(sXml);
                        }
                    },
                    y =>
                    {
                        Log.Error("Email was not send, cause: " + y.ToString());
                        if (doc.Element("FAX").Element("NOTIFICATION").Attribute("ATTEMPTS") != null)
                        {
                            // Increments the stored count, e.g. 3 becomes 4; the first failure
                            // creates the attribute with 1.
                            int val = int.Parse(doc.Element("FAX").Element("NOTIFICATION").Attribute("ATTEMPTS").Value);
                            doc.Element("FAX").Element("NOTIFICATION").Attribute("ATTEMPTS").Value =
                                (val + 1).ToString();
                        }
                        else
                        {
                            doc.Element("FAX").Element("NOTIFICATION").SetAttributeValue("ATTEMPTS", 1);
                        }

                        if (doc.Element("FAX").Element("NOTIFICATION").Element("ERROR") == null)
                        {
                            doc.Element("FAX").Element("NOTIFICATION").Add(new XElement("ERROR", y.Message));
                        }
                        else
                        {
                            doc.Element("FAX").Element("NOTIFICATION").Element("ERROR").Value = y.Message;
                        }

                        if (doc.Element("FAX").Element("NOTIFICATION").Element("LASTATTEMPT") == null)
                        {
                            // LASTATTEMPT is written in UTC as yyyyMMddHHmmss.fff so it is
                            // comparable across time zones.
                            doc.Element("FAX").Element("NOTIFICATION")
                                .Add(new XElement("LASTATTEMPT", DateTime.UtcNow.ToString("yyyyMMddHHmmss.fff")));
                        }
                        else
                        {
                            doc.Element("FAX").Element("NOTIFICATION").Element("LASTATTEMPT").Value =
                                DateTime.UtcNow.ToString("yyyyMMddHHmmss.fff");
                        }

                        lock (_failedXml)
                        {
                            if (!_failedXml.Contains(sXml, StringComparer.OrdinalIgnoreCase))
                            {
                                _failedXml.Add(sXml);
                            }
                        }

                        // FileMode.Create truncates the record before saving, so the file holds
                        // only the updated document; this write raises the Changed event filtered
                        // above.
                        using (FileStream fs = new FileStream(sXml, FileMode.Create, FileAccess.Write))
                        {
                            doc.Save(fs);
                        }
                    });
                // false means the record could not be read, resolved or converted; retrying would
                // not help, so the files go straight to Failed without using up attempts.
                if (!res)
                {
                    Log.Error("Not processed files will be moved to 'Failed' folder.");
                    SafeFileMoveRewrite(sXml, Path.Combine(sFailed, xml));
                    SafeFileMoveRewrite(tif, Path.Combine(sFailed, tifName));
                    lock (_failedXml)
                    {
                        _failedXml.Remove(sXml);
                    }
                }
            }
        }

        /// <summary>
        /// Moves src to dst, replacing any existing dst; a missing src is a silent no-op, and any
        /// IO error is logged and swallowed so one bad file never aborts a pass.
        /// </summary>
        private static void SafeFileMoveRewrite(string src, string dst)
        {
            try
            {
                if (File.Exists(src))
                {
                    if (File.Exists(dst))
                    {
                        File.Delete(dst);
                    }

                    File.Move(src, dst);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Cannot move file from {0} to {1}", src, dst);
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Looks up the FAX mail template text for the given DN and parses it into an XDocument for
        /// MailTemplateSender.
        /// </summary>
        private static XDocument LoadTemplate(DN dn)
        {
            string file = MailTemplateFuncs.GetMailTemplate(dn, "FAX");
            return SafeXDocument.Parse(file);
        }

        /// <summary>
        /// Converts a TIFF to an uncompressed PDF with the T2P converter; it returns false, after
        /// logging, if the input cannot be opened, the output cannot be set up, or the converter
        /// reports an error.
        /// </summary>
        private bool TifToPdf(string inputFileName, string pdf)
        {
            T2P myT2P = new T2P();
            myT2P.m_testFriendly = false;
            myT2P.m_pdf_defaultcompression = t2p_compress_t.T2P_COMPRESS_NONE;
            myT2P.m_outputdisable = false;

            // The FileStream is both handed to T2P as its output and owned by this using block, so
            // it is closed on every return path.
            using (var outputStream = myT2P.m_outputfile = new FileStream(pdf, FileMode.Create, FileAccess.Write))
            {
                using (Tiff input = Tiff.Open(inputFileName, "r"))
                {
                    if (input == null)
                    {
                        Log.Error(string.Format("Can't open input file {0} for reading", inputFileName));
                        return false;
                    }

                    // ClientOpen writes through T2P's stream wrapper, not directly to the file, so
                    // T2P controls the PDF bytes written.
                    using (Tiff out_ = Tiff.ClientOpen(pdf, "w", myT2P, myT2P.m_stream))
                    {
                        if (out_ == null)
                        {
                            Log.Error(string.Format("Can't initialize output descriptor"));
                            return false;
                        }

                        // validate must run on the input before write_pdf so the converter has the
                        // settings it needs.
                        myT2P.validate(input);
                        object fd = out_.Clientdata();
                        TiffStream stream = out_.GetStream();
                        try
                        {
                            // Rewinds the output to offset 0 before writing; a failed seek is
                            // ignored and conversion still proceeds.
                            stream.Seek(fd, 0, SeekOrigin.Begin);
                        }
                        catch
                        {
                        }

                        myT2P.write_pdf(input, out_);
                        if (myT2P.m_error)
                        {
                            Log.Error(string.Format("An error occurred creating output PDF file"));
                            return false;
                        }
                    }
                }
            }

            logger.LogInformation("pdf was created successfully");

            return true;
        }

        /// <summary>
        /// Returns false only for failures before sending, where the record is unusable; failures
        /// while sending go to onError and still return true, so the caller keeps the files for
        /// retry.
        /// </summary>
        private async Task<bool> PrepareAndSend(XDocument xml, string tifFile, Action<string> onSuccess,
            Action<Exception> onError)
        {
            string pages;
            string faxId;
            string callee;
            string caller;
            DateTime sta;
            DateTime sto;
            string email;
            string pdfName = null;
            bool needToConvert = false;

            try
            {
                // A missing INFO attribute or element throws a NullReferenceException here, and a
                // badly formed time throws from ParseExact; both reach the outer catch and return
                // false.
                pages = xml.Element("FAX").Element("INFO").Attribute("PAGES").Value.Trim();
                faxId = xml.Element("FAX").Element("INFO").Attribute("FAX_ID").Value.Trim();
                callee = xml.Element("FAX").Element("INFO").Attribute("CALLEE_ID").Value.Trim();
                caller = xml.Element("FAX").Element("INFO").Attribute("CALLER_ID").Value.Trim();
                // FFF makes the fractional digits optional. AssumeUniversal treats the stamp as
                // UTC, and ParseExact returns it as local time, which ToUniversalTime reverses
                // below.
                sta = DateTime.ParseExact(xml.Element("FAX").Element("INFO").Element("STARTTIME").Value.Trim(),
                    "yyyyMMddHHmmss.FFF", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
                sto = DateTime.ParseExact(xml.Element("FAX").Element("INFO").Element("STOPTIME").Value.Trim(),
                    "yyyyMMddHHmmss.FFF", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);

                // An address already stored in PROCDATA wins; it was either supplied with the fax
                // or cached by an earlier attempt.
                if (xml.Element("FAX").Element("PROCDATA") != null &&
                    xml.Element("FAX").Element("PROCDATA").Attribute("EMAIL") != null)
                {
                    email = xml.Element("FAX").Element("PROCDATA").Attribute("EMAIL").Value.Trim();
                }
                else
                {
                    using (var calleeDn = _phoneSystem.GetDNByNumber(callee))
                    {
                        if (calleeDn == null)
                        {
                            Log.Error("dn " + callee + " is not found");
                            return false;
                        }

                        // Only Extension and FaxExtension DNs carry an address; any other DN type
                        // yields null and is rejected just below.
                        email = calleeDn is Extension ext ? ext.EmailAddress : (calleeDn as FaxExtension)?.FaxEmailAddress;

                        if (string.IsNullOrEmpty(email))
                        {
                            Log.Error("email address is not specified for " + callee);
                            return false;
                        }

                        if (xml.Element("FAX").Element("PROCDATA") == null)
                        {
                            xml.Element("FAX").Add(new XElement("PROCDATA"));
                        }

                        // Caches the resolved address in the record; it only reaches disk if
                        // onError saves the document, so retries skip the lookup.
                        if (xml.Element("FAX").Element("PROCDATA").Attribute("EMAIL") == null)
                        {
                            xml.Element("FAX").Element("PROCDATA").SetAttributeValue("EMAIL", email);
                        }
                    }
                }

                try
                {
                    if (xml.Element("FAX").Element("INFO").Element("PDFFILE") != null)
                    {
                        pdfName = xml.Element("FAX").Element("INFO").Element("PDFFILE").Value;
                    }

                    // An existing PDF from an earlier attempt is reused; otherwise the PDF goes
                    // next to the image in ToSend, e.g. 123.tif gives ToSend/123.pdf.
                    if (string.IsNullOrEmpty(pdfName) || !File.Exists(pdfName))
                    {
                        pdfName = Path.Combine(sToSend, Path.GetFileNameWithoutExtension(tifFile) + ".pdf");
                        xml.Element("FAX").Element("INFO").SetElementValue("PDFFILE", pdfName);
                        needToConvert = true;
                        logger.LogInformation("Fax {TifFilename} will be converted to {PdfFilename}", tifFile, pdfName);
                    }

                    if (needToConvert && !TifToPdf(tifFile, pdfName))
                    {
                        Log.Error("Cannot convert tif to pdf");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }

            try
            {
                logger.LogInformation("Fax {Filename} will be sent to {Email}", pdfName, email);

                // The callee DN is looked up again for language, time zone and template; it may be
                // null here, which the null-conditional handles for the language.
                using (var callee_dn = _phoneSystem.GetDNByNumber(callee))
                {
                    var lang = callee_dn?.GetPropertyValue("LANGUAGE_OVERRIDE");
                    DateTime sta_ = sta;
                    DateTime sto_ = sto;

                    string groupNumber = null;

                    if (callee_dn is Extension ext && ext.GetPrimaryGroup() is Group group)
                    {
                        if (group.GetTimeZoneInfo() is TimeZoneInfo tz)
                        {
                            // Shows times in the group's zone, e.g. 10:00 UTC becomes 11:00 for a
                            // zone one hour ahead; without a primary group or zone the times stay
                            // as parsed.
                            sta_ = TimeZoneInfo.ConvertTime(sta.ToUniversalTime(), TimeZoneInfo.Utc, tz);
                            sto_ = TimeZoneInfo.ConvertTime(sto.ToUniversalTime(), TimeZoneInfo.Utc, tz);
                        }

                        groupNumber = group.Number;
                    }

                    string body = null;
                    // Resolves the template's placeholder tokens. Unknown tokens become empty
                    // text. Times use the full date/time pattern "F" in the culture chosen by the
                    // LANGUAGE_OVERRIDE value.
                    Func<string, string> cb = x =>
                    {
                        switch (x)
                        {
                            case "%%STARTTIME%%":
                                return sta_.ToString("F", MailTemplateFuncs.GetMyCulture(lang));
                            case "%%STOPTIME%%":
                                return sto_.ToString("F", MailTemplateFuncs.GetMyCulture(lang));
                            case "%%IMGFILE%%":
                                return tifFile;
                            case "%%PDFFILE%%":
                                return pdfName;
                            case "%%PAGES%%":
                                return pages;
                            case "%%FAX_ID%%":
                                return faxId;
                            case "%%CALLER_ID%%":
                                return caller;
                            case "%%CALLEE_ID%%":
                                return callee;
                            default:
                                return "";
                        }
                    };

                    XDocument template = LoadTemplate(callee_dn);

                    List<Attachment> att = new List<Attachment>
                    {
                        new Attachment(pdfName)
                    };
                    // body is passed by ref to PrepareMessage, and the PDF is the only attachment.
                    var msg = MailTemplateSender.PrepareMessage(template, cb, email, out body, att);
                    msg.GroupNumber = groupNumber;
                    await _mailSenderService.SendMailAsync(msg);

                    // Reached only when the await completed without throwing, so files are moved
                    // to Sent only after a successful send.
                    onSuccess.Invoke(pdfName);
                }
            }
            catch (Exception ex)
            {
                onError.Invoke(ex);
            }
            return true;
        }
    }
}

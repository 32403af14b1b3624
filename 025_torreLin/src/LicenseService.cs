/*
 * Holds the currently loaded licence and answers licence queries from it. The constructor starts a
 * background loop that loads a fresh License, swaps it in and then waits until a LICENSE_NOTIFY
 * update or deletion sets the event. The loop repeats until the application begins stopping. Every
 * reader and the swap itself take the same lock, so a query always sees one complete License
 * object. Until the first load finishes, queries see the unloaded instance created in the
 * constructor.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GenericUtilsNet;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;
using QuareZa;

namespace _torreLin
{
    /// <inheritdoc />
    internal class LicenseService : ILicenseService, IDisposable
    {
        private License _license;
        private readonly ILogger<LicenseService> _logger;
        private readonly IPhoneSystem _phoneSystem;
        private readonly Task loadTask;
        private readonly object _sync = new object();
        /// <summary>
        /// Set by OnParameterChanged and awaited by Load between reloads.
        /// </summary>
        private readonly AsyncAutoResetEvent refreshLicenseEvent = new AsyncAutoResetEvent(false);

        /// <summary>
        /// It is a service which gives access to the loaded License and reloads it on license notification.
        /// </summary>
        /// <param name="phoneSystem">BRIVOLIA Phonesystem interface.</param>
        /// <param name="logger">Logger.</param>
        /// <param name="hostApplicationLifetime"></param>
        public LicenseService(IPhoneSystem phoneSystem, ILogger<LicenseService> logger, IHostApplicationLifetime hostApplicationLifetime)
        {
            _logger = logger;
            _phoneSystem = phoneSystem;
            _license = new License(_phoneSystem);
            // Load is not awaited here; it runs synchronously up to its first await, so the first
            // LoadLicense call happens inside this constructor.
            this.loadTask = Load(hostApplicationLifetime.ApplicationStopping);

            _phoneSystem.Updated += this.OnParameterChanged;
            _phoneSystem.Deleted += this.OnParameterChanged;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            _phoneSystem.Updated -= this.OnParameterChanged;
            _phoneSystem.Deleted -= this.OnParameterChanged;
            // Blocks until the Load loop has exited, so the licence swapped in last is the one
            // disposed below.
            this.loadTask.Wait();
            lock (_sync)
            {
                _license.Dispose();
            }
        }

        private void OnParameterChanged(object sender, NotificationEventArgs e)
        {
            var parameter = e.ConfObject as Parameter;
            // Only the LICENSE_NOTIFY parameter triggers a reload. The cast yields null for other
            // objects, and the null-conditional check skips them.
            if (parameter?.Name == "LICENSE_NOTIFY")
            {
                this.refreshLicenseEvent.Set();
            }
        }

        /// <inheritdoc />
        public bool IsLicenseExpired
        {
            get
            {
                lock (_sync)
                {
                    // A licence with no expiration date counts as expired.
                    return _license.Response.ExpirationDate is not { } date || DateTimeOffset.Now > date;
                }
            }
        }

        /// <inheritdoc />
        public bool IsProfessional
        {
            get
            {
                lock (_sync)
                {
                    return _license.IsProfessional();
                }
            }
        }

        /// <inheritdoc />
        public bool IsEnterprise
        {
            get
            {
                lock (_sync)
                {
                    return _license.IsEnterprise();
                }
            }
        }

        /// <inheritdoc />
        public string FacilityId
        {
            get
            {
                lock (_sync)
                {
                    return _license.Response.FacilityId;
                }
            }
        }

        /// <inheritdoc />
        public bool IsFunctionalityEnabled(Functionality feat)
        {
            lock (_sync)
            {
                return _license.IsFunctionalityEnabled(feat);
            }
        }

        /// <summary>
        /// It loads the license and loads it again each time the license notification parameter is updated.
        /// </summary>
        /// <returns>Awaitable task.</returns>
        private async Task Load(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    _logger.LogInformation("LicenseChecks.Load() called");
                    // The new object is built and loaded outside the lock, so queries keep using
                    // the old licence until the swap.
                    var newLicense = new License(_phoneSystem);

                    try
                    {
                        _logger.LogInformation("LoadLicense returns {Data}. LastError={Code}", newLicense.LoadLicense(), newLicense.LastError);
                        // For one specific product code the mail server type is forced to the
                        // value shown, and it is written only when it differs.
                        if (newLicense.Response.ProductCode == "3CXPSPBX" &&
                            _phoneSystem.GetParameterValue("MAIL_SERVER_TYPE") != "BRIVOLIA")
                        {
                            _phoneSystem.SetParameter("MAIL_SERVER_TYPE", "BRIVOLIA");
                        }
                    }
                    catch
                    {
                        // On a failed load the new object is disposed and the old licence stays in
                        // place.
                        newLicense.Dispose();
                        throw;
                    }

                    lock (_sync)
                    {
                        // The old licence is disposed inside the lock, so no reader can still be
                        // using it.
                        _license.Dispose();
                        _license = newLicense;
                    }
                    // Cancellation here throws OperationCanceledException, which the empty handler
                    // absorbs; the while condition then ends the loop.
                    await this.refreshLicenseEvent.WaitAsync(token);
                }
                catch (OperationCanceledException)
                {

                }
                catch (Exception e)
                {
                    // Other failures are logged, and the loop starts another load straight away
                    // without waiting for the event.
                    _logger.LogWarning("{ErrorMessage}", e.Message);
                }
            }
        }

        /// <inheritdoc />
        public ModuleInfo GetModuleInfo(ModuleId mod_id)
        {
            lock (_sync)
            {
                return _license.GetModuleInfo(mod_id);
            }
        }

        /// <inheritdoc />
        public int GetLicensedFeatureAmount(LicenseFeature licenseFeature)
        {
            lock (_sync)
            {
                return _license.GetLicensedFeatureAmount(licenseFeature);
            }
        }
    }
}

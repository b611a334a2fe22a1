/*
 * Hosts an embedded ASP.NET Core web server through one lazily created shared instance. StartAsync
 * builds an app on the setting's URL, optionally with a PFX certificate, applies a CORS policy
 * that accepts any origin, header and method, maps the bridge endpoints, and records the running
 * app, URL and a copy of the settings. StopAsync clears that state and shuts the app down. A
 * one-slot semaphore makes start and stop run one after the other, and timestamped messages go out
 * through LogReceived, which the endpoints also use as their logger.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using ObdeNix.AIBridge.Configurations;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ObdeNix.AIBridge.Services
{
    public sealed class WebServerHostService
    {
        private static WebServerHostService _instance;

        private WebApplication _app;
        private WebServerInfo _currentSetting;
        /// <summary>
        /// With a single slot, a start and a stop never overlap; a second caller waits until the
        /// first finishes.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        private WebServerHostService()
        {
        }

        public static WebServerHostService Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new WebServerHostService();

                return _instance;
            }
        }

        public event System.EventHandler<string> LogReceived;

        /// <summary>
        /// True from a successful start until a stop begins.
        /// </summary>
        public bool IsRunning => _app != null;

        public string CurrentUrl { get; private set; }

        /// <summary>
        /// Each read returns a fresh copy, so callers cannot change the stored settings.
        /// </summary>
        public WebServerInfo CurrentSetting => _currentSetting == null ? null : CloneWebServerInfo(_currentSetting);

        public async Task StartAsync(WebServerInfo setting)
        {
            await _gate.WaitAsync();

            try
            {
                // A second start only logs and returns, and its settings are ignored; a stop is
                // needed first to apply new ones.
                if (_app != null)
                {
                    WriteLog("Web server is already running.");
                    return;
                }

                string url = setting.Url;

                WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions
                {
                    ApplicationName = typeof(WebServerHostService).Assembly.FullName
                });

                // Removing the providers means the host writes no framework logs; only messages
                // sent through WriteLog are reported.
                builder.Logging.ClearProviders();

                // The certificate and URL must be set before Build, because Kestrel reads its
                // options from the builder.
                ConfigureHttpsCertificate(builder, setting);
                builder.WebHost.UseUrls(url);

                builder.Services.AddCors(options =>
                {
                    options.AddDefaultPolicy(policy =>
                    {
                        policy
                            .AllowAnyHeader()
                            .AllowAnyMethod()
                            .SetIsOriginAllowed(_ => true);
                    });
                });

                WebApplication app = builder.Build();

                // UseCors is added before the endpoints are mapped, so the default policy covers
                // every mapped endpoint.
                app.UseCors();

                ObdeNixAiBridgeEndpoints.MapObdeNixAiBridgeEndpoints(
                    app,
                    WriteLog);

                try
                {
                    // The listeners bind here, so a port already in use or a bad certificate fails
                    // at this step.
                    await app.StartAsync();
                }
                catch
                {
                    // A server that failed to start is released, listeners included.
                    await app.DisposeAsync();
                    // The outer catch logs and rethrows; no field has been set yet, so IsRunning
                    // stays false.
                    throw;
                }

                // State is recorded only after a successful start.
                _app = app;
                CurrentUrl = url;
                // Copied so later edits to the caller's object do not change CurrentSetting.
                _currentSetting = CloneWebServerInfo(setting);

                WriteLog("Web server started: " + url);
            }
            catch (System.Exception ex)
            {
                WriteLog("Failed to start web server: " + ex.Message);
                throw;
            }
            finally
            {
                // Released in finally even on the early return or an exception; otherwise every
                // later start or stop would wait forever.
                _gate.Release();
            }
        }

        public async Task StopAsync()
        {
            await _gate.WaitAsync();

            try
            {
                if (_app == null)
                {
                    WriteLog("Web server is not running.");
                    return;
                }

                WebApplication app = _app;
                // The fields are cleared before the awaits, so if stopping throws, the service
                // already reports that it is not running.
                _app = null;

                string url = CurrentUrl;
                CurrentUrl = null;
                _currentSetting = null;

                await app.StopAsync();
                // Disposing after the stop releases the host's services and listeners.
                await app.DisposeAsync();

                WriteLog("Web server stopped: " + url);
            }
            catch (System.Exception ex)
            {
                WriteLog("Failed to stop web server: " + ex.Message);
                throw;
            }
            finally
            {
                _gate.Release();
            }
        }

        private void WriteLog(string message)
        {
            // The message is stamped with local time in year-month-day hour:minute:second form and
            // is dropped when there are no subscribers.
            this.LogReceived?.Invoke(this, $"[{System.DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}");
        }

        private static void ConfigureHttpsCertificate(WebApplicationBuilder builder, WebServerInfo setting)
        {
            // A certificate is configured only when the protocol is HTTPS and the mode is "PFX
            // file", both compared without regard to case; otherwise this method changes nothing.
            if (!string.Equals(setting.Protocol, "HTTPS", System.StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(setting.CertificateMode, "PFX file", System.StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(setting.CertificatePath))
                return;

            // The PFX file is read only when Kestrel applies these options, so a wrong path or
            // password surfaces as a failed start.
            builder.WebHost.ConfigureKestrel(options =>
            {
                options.ConfigureHttpsDefaults(httpsOptions =>
                {
                    httpsOptions.ServerCertificate = new X509Certificate2(
                        setting.CertificatePath,
                        setting.CertificatePassword);
                });
            });
        }

        /// <summary>
        /// Copies the seven listed properties one by one; IsRunning is taken from the argument, not
        /// from the host's state.
        /// </summary>
        private static WebServerInfo CloneWebServerInfo(WebServerInfo setting)
        {
            return new WebServerInfo
            {
                Protocol = setting.Protocol,
                Host = setting.Host,
                Port = setting.Port,
                CertificateMode = setting.CertificateMode,
                CertificatePath = setting.CertificatePath,
                CertificatePassword = setting.CertificatePassword,
                IsRunning = setting.IsRunning
            };
        }
    }
}
